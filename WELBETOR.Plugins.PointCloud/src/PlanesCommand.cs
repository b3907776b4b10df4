/*
 * Runs an interactive command that picks planes from point clouds shown in 3D views and turns them
 * into document workplanes. In the default mode each left click asks a cloud render for a plane
 * under the cursor. In several-point mode clicks collect points, and a plane is fitted once there
 * are three or more. Picked planes and points live in two observable collections in user units.
 * Every change to them, to the mode or to the list form's selection goes through
 * UpdateHighlighting, which rebuilds all viewport decorations from scratch in meters. OK builds
 * one data page and a three-node workplane per plane inside a single document transaction, then
 * ends the command.
 */
using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Plugins.PointCloud;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Holds the picking state and the decorations drawn for it. The decoration fields are derived
    /// data that UpdateHighlighting discards and refills on every redraw.
    /// </summary>
    class PlanesCommand : PluginCommand
    {
        /// <summary>
        /// Blue markers for the collected points. The larger red marker for the point selected in
        /// the list is added to the manager but not kept here.
        /// </summary>
        readonly List<DecorationPoint> _severalModePointDecorations = new List<DecorationPoint>();
        DecorationManager _decorationManager;
        /// <summary>
        /// Outline polylines keyed by the plane they were drawn for, refilled on each redraw in
        /// plane mode only.
        /// </summary>
        Dictionary<SelectedPlane, List<DecorationPolyline>> _planeDecorations = new Dictionary<SelectedPlane, List<DecorationPolyline>>();
        /// <summary>
        /// Red outline of the plane selected in the list form, or null when nothing is selected.
        /// </summary>
        List<DecorationPolyline> _selectedPlaneDecorations = null;
        /// <summary>
        /// Dark cyan preview of the fitted plane. It stays null when fewer than three points exist
        /// or the fit fails.
        /// </summary>
        List<DecorationPolyline> _severalModePlanePreviewDecorations = null;
        /// <summary>
        /// Loaded from preferences only when the list form exists; otherwise it stays false and
        /// plane mode is used.
        /// </summary>
        bool _useSeveralPointsMode;
        /// <summary>
        /// Replaced by the stored preference in CreatePropertiesWindow, and by the form's choice
        /// afterwards.
        /// </summary>
        SeveralPointsPlaneFitMethod _severalPointsFitMethod = SeveralPointsPlaneFitMethod.CrossProductPairs;
        Document Document { get; set; }
        /// <summary>
        /// Planes picked by clicking, with origins in user units; AddPlane keeps near-duplicates
        /// out.
        /// </summary>
        internal ObservableCollection<SelectedPlane> SelectedPlanes { get; set; } = new ObservableCollection<SelectedPlane>();
        /// <summary>
        /// Collected points in user units. SeveralModePoints_CollectionChanged keeps a
        /// PropertyChanged handler on each item so that editing a point redraws it.
        /// </summary>
        internal ObservableCollection<SelectedPoint> SeveralModePoints { get; } = new ObservableCollection<SelectedPoint>();
        public PlanesCommand(Plugin plugin, Document document) : base(plugin) 
        {
            Document = document;
        }

        public override int ID => (int)Commands.CreatePlanes;

        /// <summary>
        /// The decoration manager must exist before CreatePropertiesWindow runs, because that ends
        /// with UpdateHighlighting, which does nothing while the manager is null.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            _decorationManager = DecorationManager.GetManager(Document);
            CreatePropertiesWindow();
        }

        /// <summary>
        /// Reports false for every select event; clicks are handled through OnKeyPressed instead.
        /// </summary>
        public override void OnSelect(SelectEventArgs e)
        {
            e.Result = false;
        }

        /// <summary>
        /// All form events, the point collection hook and the preference loading depend on the
        /// window exposing a PlaneListForm. Without it, clicks still fill the collections, but no
        /// list, preference or point-edit events reach the command.
        /// </summary>
        protected void CreatePropertiesWindow()
        {
            PropertiesWindow = new PlanesPropertiesWindow(this);
            PropertiesWindow.HeaderButtonPressed += PropertiesWindow_HeaderButtonPressed;

            if (PlanesWindow?.PlaneListForm != null)
            {
                PlanesWindow.PlaneListForm.SelectedPlaneChanged += Dialog_SelectedPlaneChanged;
                PlanesWindow.PlaneListForm.PlaneRemoved += Dialog_PlaneRemoved;
                PlanesWindow.PlaneListForm.SeveralPointsModeChanged += PlaneListForm_SeveralPointsModeChanged;
                PlanesWindow.PlaneListForm.SeveralPointsSelectionChanged += PlaneListForm_SeveralPointsSelectionChanged;
                PlanesWindow.PlaneListForm.SeveralPointRemoved += PlaneListForm_SeveralPointRemoved;
                PlanesWindow.PlaneListForm.SeveralPointsClearRequested += PlaneListForm_SeveralPointsClearRequested;
                PlanesWindow.PlaneListForm.SeveralPointsPlaneFitMethodChanged += PlaneListForm_SeveralPointsPlaneFitMethodChanged;
                SeveralModePoints.CollectionChanged += SeveralModePoints_CollectionChanged;

                // The WithoutNotify setters sync the form to saved preferences without raising the
                // change events, which would otherwise save the values back and clear both
                // collections.
                bool atSeveralPoints = CreatePlanesPreferences.LoadAtSeveralPointsMode();
                PlanesWindow.PlaneListForm.SetSeveralPointsModeWithoutNotify(atSeveralPoints);
                _useSeveralPointsMode = atSeveralPoints;
                _severalPointsFitMethod = CreatePlanesPreferences.LoadSeveralPointsPlaneFitMethod();
                PlanesWindow.PlaneListForm.SetSeveralPointsFitMethodWithoutNotify(_severalPointsFitMethod);
                UpdateHighlighting();
            }
        }

        /// <summary>
        /// Saves the method at once and redraws, so the preview shows the new fit straight away.
        /// </summary>
        private void PlaneListForm_SeveralPointsPlaneFitMethodChanged(object sender, SeveralPointsPlaneFitMethodEventArgs e)
        {
            _severalPointsFitMethod = e.Method;
            CreatePlanesPreferences.SaveSeveralPointsPlaneFitMethod(e.Method);
            UpdateHighlighting();
        }

        private void PlaneListForm_SeveralPointsClearRequested(object sender, EventArgs e)
        {
            ClearSeveralModePoints();
        }

        /// <summary>
        /// Unhooks each point before Clear. ObservableCollection.Clear raises a Reset whose
        /// OldItems is null, so the CollectionChanged handler cannot unhook the points itself.
        /// ToList takes a snapshot to loop over. The Reset still triggers a redraw.
        /// </summary>
        private void ClearSeveralModePoints()
        {
            foreach (var sp in SeveralModePoints.ToList())
            {
                if (sp != null) sp.PropertyChanged -= SeveralModePoint_PropertyChanged;
            }
            SeveralModePoints.Clear();
        }

        /// <summary>
        /// Both directions drop the collected points. Entering several-point mode also drops the
        /// picked planes, so only one kind of selection exists at a time. The final redraw also
        /// covers the case where both lists were already empty.
        /// </summary>
        private void PlaneListForm_SeveralPointsModeChanged(object sender, SeveralPointsModeChangedEventArgs e)
        {
            _useSeveralPointsMode = e.AtSeveralPoints;
            CreatePlanesPreferences.SaveAtSeveralPointsMode(e.AtSeveralPoints);
            if (e.AtSeveralPoints)
            {
                SelectedPlanes.Clear();
                ClearSeveralModePoints();
            }
            else
            {
                ClearSeveralModePoints();
            }
            UpdateHighlighting();
        }

        private void PlaneListForm_SeveralPointsSelectionChanged(object sender, SelectedPointEventArgs e)
        {
            UpdateHighlighting();
        }

        /// <summary>
        /// Removing through the collection lets CollectionChanged unhook the point and redraw.
        /// </summary>
        private void PlaneListForm_SeveralPointRemoved(object sender, SelectedPointEventArgs e)
        {
            if (e.Point != null && SeveralModePoints.Contains(e.Point))
                SeveralModePoints.Remove(e.Point);
        }

        /// <summary>
        /// Add, Remove and Replace bring their items in NewItems or OldItems, so handlers stay
        /// paired with membership. A Reset carries neither, which is why ClearSeveralModePoints
        /// unhooks the points first.
        /// </summary>
        private void SeveralModePoints_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (SelectedPoint sp in e.NewItems)
                {
                    if (sp != null) sp.PropertyChanged += SeveralModePoint_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (SelectedPoint sp in e.OldItems)
                {
                    if (sp != null) sp.PropertyChanged -= SeveralModePoint_PropertyChanged;
                }
            }
            UpdateHighlighting();
        }

        private void SeveralModePoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateHighlighting();
        }

        /// <summary>
        /// Only the OK and Cancel header buttons act; other buttons are ignored.
        /// </summary>
        private void PropertiesWindow_HeaderButtonPressed(object sender, PropetiesWindowHeaderButtonPressedEventArgs e)
        {
            switch (e.Button)
            {
                case PropertiesWindowHeaderButton.OK:
                    OnOk();
                    break;
                case PropertiesWindowHeaderButton.Cancel:
                    OnCancel();
                    break;
            }
        }

        /// <summary>
        /// Errors while removing decorations are swallowed so that base.OnExit still runs.
        /// </summary>
        public override void OnExit(ExitEventArgs e)
        {
            if (_decorationManager != null)
            {
                try
                {
                    _decorationManager.RemoveAllDecorations();
                }
                catch { }
                _planeDecorations.Clear();
                _selectedPlaneDecorations = null;
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Null when no properties window exists or it is of another type; callers use
        /// null-conditional access because of this.
        /// </summary>
        private PlanesPropertiesWindow PlanesWindow => PropertiesWindow as PlanesPropertiesWindow;

        /// <summary>
        /// Drops null or incomplete planes. A plane counts as a duplicate when every origin and
        /// normal component is within LinearTolerance of an existing one. The XAxis is not
        /// compared, so planes that differ only in XAxis count as duplicates. For example, an
        /// origin off by half the tolerance in X with an identical normal is rejected silently. An
        /// accepted plane becomes the list selection and is redrawn.
        /// </summary>
        private void AddPlane(SelectedPlane selectedPlane)
        {
            if (selectedPlane == null || selectedPlane.Origin == null || selectedPlane.Normal == null)
                return;

            foreach (var plane in SelectedPlanes)
            {
                if (plane?.Origin == null || plane?.Normal == null)
                    continue;

                if (Math.Abs(plane.Origin.X - selectedPlane.Origin.X) < Constants.LinearTolerance &&
                    Math.Abs(plane.Origin.Y - selectedPlane.Origin.Y) < Constants.LinearTolerance &&
                    Math.Abs(plane.Origin.Z - selectedPlane.Origin.Z) < Constants.LinearTolerance &&
                    Math.Abs(plane.Normal.X - selectedPlane.Normal.X) < Constants.LinearTolerance &&
                    Math.Abs(plane.Normal.Y - selectedPlane.Normal.Y) < Constants.LinearTolerance &&
                    Math.Abs(plane.Normal.Z - selectedPlane.Normal.Z) < Constants.LinearTolerance)
                {
                    return;
                }
            }

            SelectedPlanes.Add(selectedPlane);
            if (PlanesWindow?.PlaneListForm != null)
            {
                PlanesWindow.PlaneListForm.SetSelectedPlane(selectedPlane);
            }
            UpdateHighlighting();
        }

        private void Dialog_SelectedPlaneChanged(object sender, SelectedPlaneEventArgs e)
        {
            UpdateHighlighting();
        }

        /// <summary>
        /// Removal uses the list's equality, so it relies on the form passing back the same plane
        /// object.
        /// </summary>
        private void Dialog_PlaneRemoved(object sender, SelectedPlaneEventArgs e)
        {
            SelectedPlanes.Remove(e.Plane);
            UpdateHighlighting();
        }

        /// <summary>
        /// Rebuilds every decoration from current state instead of patching, so every caller can
        /// simply call it after any change. In several-point mode it draws the points, the selected
        /// point and an optional fit preview, then returns before any plane outlines. In plane mode
        /// it draws every plane in blue and draws the selected one again in red.
        /// </summary>
        private void UpdateHighlighting()
        {
            if (_decorationManager == null || Document == null)
                return;

            _decorationManager.RemoveAllDecorations();
            _planeDecorations.Clear();
            _selectedPlaneDecorations = null;
            _severalModePointDecorations.Clear();
            _severalModePlanePreviewDecorations = null;

            if (_useSeveralPointsMode)
            {
                foreach (var sp in SeveralModePoints)
                {
                    if (sp?.Point == null) continue;
                    // Points are stored in user units but decorations take meters, so each point
                    // is converted and narrowed to float.
                    var pointInMeters = ConvertPointFromUserUnitsToMeters(sp.Point);
                    var coords = new FloatVector((float)pointInMeters.X, (float)pointInMeters.Y, (float)pointInMeters.Z);
                    // A fresh GUID in each name keeps decoration names distinct across repeated
                    // redraws.
                    var pointDecoration = new DecorationPoint($"SeveralPt_{Guid.NewGuid():N}", coords, Constants.NodePointDecorationSize)
                    {
                        Color = Color.Blue
                    };
                    _decorationManager.AddDecoration(pointDecoration);
                    _severalModePointDecorations.Add(pointDecoration);
                }

                var selectedSeveral = PlanesWindow?.PlaneListForm?.SelectedSeveralPoint;
                if (selectedSeveral?.Point != null)
                {
                    var p = ConvertPointFromUserUnitsToMeters(selectedSeveral.Point);
                    var coords = new FloatVector((float)p.X, (float)p.Y, (float)p.Z);
                    // Two units larger so that the red marker shows over the blue one at the same
                    // spot.
                    var pointDecoration = new DecorationPoint($"SeveralPtSel_{Guid.NewGuid():N}", coords, Constants.NodePointDecorationSize + 2f)
                    {
                        Color = Color.Red
                    };
                    _decorationManager.AddDecoration(pointDecoration);
                }

                // Null points are skipped, so the three-point minimum counts only real points.
                var points = SeveralModePoints.Select(s => s?.Point).Where(p => p != null).ToList();
                if (points.Count >= 3)
                {
                    Point3D pointOnPlane;
                    Direction normal, xAxis;
                    Plane previewPlane;
                    if (SeveralPointsPlaneFitting.TryFitPlane(points, _severalPointsFitMethod, out pointOnPlane, out normal, out xAxis, out previewPlane) &&
                        previewPlane != null)
                    {
                        _severalModePlanePreviewDecorations = CreatePlaneDecorations(previewPlane, Color.DarkCyan);
                        foreach (var decoration in _severalModePlanePreviewDecorations)
                            _decorationManager.AddDecoration(decoration);
                    }
                }
                return;
            }

            // Entries without a Plane are skipped and get no key in _planeDecorations.
            foreach (var selectedPlane in SelectedPlanes)
            {
                if (selectedPlane?.Plane != null)
                {
                    var decorations = CreatePlaneDecorations(selectedPlane.Plane, Color.Blue);
                    foreach (var decoration in decorations)
                        _decorationManager.AddDecoration(decoration);
                    _planeDecorations[selectedPlane] = decorations;
                }
            }

            var selectedPlaneForPreview = PlanesWindow?.PlaneListForm?.SelectedPlane;
            if (selectedPlaneForPreview?.Plane != null)
            {
                _selectedPlaneDecorations = CreatePlaneDecorations(selectedPlaneForPreview.Plane, Color.Red);
                foreach (var decoration in _selectedPlaneDecorations)
                    _decorationManager.AddDecoration(decoration);
            }
        }

        /// <summary>
        /// Builds one closed rectangle centred on the plane origin, spanned by XAxis and the
        /// in-plane axis normal × XAxis, and sized from the document page. The list is empty for a
        /// null plane and holds one polyline otherwise.
        /// </summary>
        private List<DecorationPolyline> CreatePlaneDecorations(Plane plane, Color color)
        {
            var result = new List<DecorationPolyline>();
            if (plane == null)
                return result;

            BasePoint3D origin = plane.Origin;
            Direction normal = Utils.NormalizeDirection(new Direction(plane.Normal.X, plane.Normal.Y, plane.Normal.Z));
            Direction axis = Utils.NormalizeDirection(new Direction(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z));
            // This is the cross product normal × axis. With normal (0,0,1) and axis (1,0,0) it
            // gives (0·0−1·0, 1·1−0·0, 0·0−0·1) = (0,1,0), the in-plane direction perpendicular to
            // axis.
            Direction secondAxis = Utils.NormalizeDirection(new Direction(
                normal.Y * axis.Z - normal.Z * axis.Y,
                normal.Z * axis.X - normal.X * axis.Z,
                normal.X * axis.Y - normal.Y * axis.X));

            double halfX = Constants.DefaultPlaneHalfSize;
            double halfY = Constants.DefaultPlaneHalfSize;
            // The result is ignored. On failure the helper has already set both halves to
            // DefaultPlaneHalfSize, so the defaults still apply.
            TryGetDocumentPageHalfSizes(out halfX, out halfY);

            // Corners run −X−Y, +X−Y, +X+Y, −X+Y. With origin 0, axes x and y and half size 5,
            // they are (−5,−5), (5,−5), (5,5), (−5,5), and p0 is repeated to close the loop.
            var p0 = new Point3D(origin.X - axis.X * halfX - secondAxis.X * halfY,
                origin.Y - axis.Y * halfX - secondAxis.Y * halfY,
                origin.Z - axis.Z * halfX - secondAxis.Z * halfY);
            var p1 = new Point3D(origin.X + axis.X * halfX - secondAxis.X * halfY,
                origin.Y + axis.Y * halfX - secondAxis.Y * halfY,
                origin.Z + axis.Z * halfX - secondAxis.Z * halfY);
            var p2 = new Point3D(origin.X + axis.X * halfX + secondAxis.X * halfY,
                origin.Y + axis.Y * halfX + secondAxis.Y * halfY,
                origin.Z + axis.Z * halfX + secondAxis.Z * halfY);
            var p3 = new Point3D(origin.X - axis.X * halfX + secondAxis.X * halfY,
                origin.Y - axis.Y * halfX + secondAxis.Y * halfY,
                origin.Z - axis.Z * halfX + secondAxis.Z * halfY);

            result.Add(CreateDecorationPolyline(new[] { p0, p1, p2, p3, p0 }, color));
            return result;
        }
        /// <summary>
        /// Corner points are taken as user units and converted to meters like the point markers.
        /// </summary>
        private DecorationPolyline CreateDecorationPolyline(Point3D[] points, Color color)
        {
            var coords = points.Select(p =>
            {
                var p1 = ConvertPointFromUserUnitsToMeters(p);
                return new FloatVector((float)p1.X, (float)p1.Y, (float)p1.Z);
            }).ToArray();

            return new DecorationPolyline($"PlaneMarker_{Guid.NewGuid():N}", coords)
            {
                Color = color,
                LineWidth = Constants.PlaneDecorationLineWidth
            };
        }

        /// <summary>
        /// Uses the first Data page. If there is none, it uses the last non-null page it saw. For
        /// example, Left −10 and Right 30 give a width of 40 and halfX 20. A width or height under
        /// 1e-6 returns false and leaves the defaults.
        /// </summary>
        private bool TryGetDocumentPageHalfSizes(out double halfX, out double halfY)
        {
            halfX = Constants.DefaultPlaneHalfSize;
            halfY = Constants.DefaultPlaneHalfSize;
            if (Document == null)
                return false;

            Page page = null;
            ICollection<Page> pages = Document.GetPages();
            if (pages != null)
            {
                foreach (var p in pages)
                {
                    if (p == null)
                        continue;
                    page = p;
                    if (page.PageType == PageType.Data)
                        break;
                }
            }

            if (page == null)
                return false;

            double width = Math.Abs(page.Right.Value - page.Left.Value);
            double height = Math.Abs(page.Top.Value - page.Bottom.Value);
            if (width < 1e-6 || height < 1e-6)
                return false;

            halfX = width * 0.5;
            halfY = height * 0.5;
            return true;
        }

        /// <summary>
        /// Creates three coordinate nodes at the origin, origin+axis and origin+secondAxis, one
        /// unit apart. It then creates a Data page named with planeIndex and extents of ±half
        /// sizes, and a workplane through the three node points. When XAxis is perpendicular to
        /// Normal, axis × (normal × axis) equals normal, so the point order reproduces the plane's
        /// orientation. Callers wrap it in BeginChanges/EndChanges.
        /// </summary>
        private void CreateOneWorkplaneFromGeometry(Plane plane, int planeIndex)
        {
            if (plane == null)
                return;

            var origin = plane.Origin;
            var normal = Utils.NormalizeDirection(new Direction(plane.Normal.X, plane.Normal.Y, plane.Normal.Z));
            var axis = Utils.NormalizeDirection(new Direction(plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z));
            var secondAxis = Utils.NormalizeDirection(new Direction(
                normal.Y * axis.Z - normal.Z * axis.Y,
                normal.Z * axis.X - normal.X * axis.Z,
                normal.X * axis.Y - normal.Y * axis.X));

            var p0 = new Point3D(origin.X, origin.Y, origin.Z);
            var p1 = new Point3D(
                origin.X + axis.X,
                origin.Y + axis.Y,
                origin.Z + axis.Z);
            var p2 = new Point3D(
                origin.X + secondAxis.X,
                origin.Y + secondAxis.Y,
                origin.Z + secondAxis.Z);
            var node0 = new CoordinateNode3D(Document)
            {
                X = p0.X,
                Y = p0.Y,
                Z = p0.Z
            };
            var node1 = new CoordinateNode3D(Document)
            {
                X = p1.X,
                Y = p1.Y,
                Z = p1.Z
            };
            var node2 = new CoordinateNode3D(Document)
            {
                X = p2.X,
                Y = p2.Y,
                Z = p2.Z
            };
            var page = new Page(Document);
            page.Name = string.Format(Properties.Resources.IDS_Plane_PageNameFormat, planeIndex);
            page.PageType = PageType.Data;

            double halfX = Constants.DefaultPlaneHalfSize;
            double halfY = Constants.DefaultPlaneHalfSize;
            TryGetDocumentPageHalfSizes(out halfX, out halfY);
            page.Left = -halfX;
            page.Right = halfX;
            page.Bottom = -halfY;
            page.Top = halfY;

            var workplane = new OnPointsWorkplane(Document, page)
            {
                FirstPointOnWorkplane = node0.Geometry.Point,
                SecondPointOnWorkplane = node1.Geometry.Point,
                ThirdPointOnWorkplane = node2.Geometry.Point
            };
        }

        /// <summary>
        /// Several-point mode needs at least three non-null points and a successful fit. It creates
        /// a single workplane with index 1 and clears the points before the transaction. Plane mode
        /// numbers pages only for planes that have geometry, so planes A, empty, B become pages 1
        /// and 2.
        /// </summary>
        private void CreatePlanes()
        {
            if (_useSeveralPointsMode)
            {
                var points = SeveralModePoints.Select(sp => sp?.Point).Where(p => p != null).ToList();
                if (points.Count < 3)
                    return;

                Plane previewPlane;
                Point3D pointOnPlane;
                Direction normal, xAxis;
                if (!SeveralPointsPlaneFitting.TryFitPlane(points, _severalPointsFitMethod, out pointOnPlane, out normal, out xAxis, out previewPlane))
                    return;

                ClearSeveralModePoints();
                Document.BeginChanges(Properties.Resources.IDS_Plane_CreatePlanesTransaction);
                CreateOneWorkplaneFromGeometry(previewPlane, 1);
                Document.EndChanges();
                return;
            }

            if (SelectedPlanes.Count == 0)
                return;

            // Takes a copy first because SelectedPlanes is emptied before the loop runs.
            var planes = new ObservableCollection<SelectedPlane>(SelectedPlanes);
            SelectedPlanes.Clear();

            Document.BeginChanges(Properties.Resources.IDS_Plane_CreatePlanesTransaction);
            int planeIndex = 1;
            foreach (var nextPlane in planes)
            {
                var plane = nextPlane?.Plane;
                if (plane == null)
                    continue;

                CreateOneWorkplaneFromGeometry(plane, planeIndex);
                planeIndex++;
            }
            Document.EndChanges();
        }

        /// <summary>
        /// Creates the workplanes before Terminate, while the selections still exist.
        /// </summary>
        internal void OnOk()
        {
            CreatePlanes();
            this.Terminate();
        }

        internal void OnCancel()
        {
            this.Terminate();
        }

        /// <summary>
        /// Divides by the unit's coefficient to base, the inverse of
        /// ConvertPointFromUserUnitsToMeters. With a coefficient of 0.001, a coordinate of 2.0
        /// becomes 2000. Null input returns null.
        /// </summary>
        private Point3D ConvertPointFromMetersToUserUnits(Point3D pointInMeters)
        {
            if (pointInMeters == null)
                return null;

            var coefficient = Document.Properties.LinearUnit.CoefficientToBase;
            return new Point3D(pointInMeters.X / coefficient, pointInMeters.Y / coefficient, pointInMeters.Z / coefficient);
        }

        private Point3D ConvertPointFromUserUnitsToMeters(Point3D pointInUserUnits)
        {
            if (pointInUserUnits == null)
                return null;

            var coefficient = Document.Properties.LinearUnit.CoefficientToBase;
            return new Point3D(pointInUserUnits.X * coefficient, pointInUserUnits.Y * coefficient, pointInUserUnits.Z * coefficient);
        }

        /// <summary>
        /// Scales only the origin. Normal and XAxis are directions, so they are copied unchanged.
        /// </summary>
        private Plane ConvertPlaneFromMetersToUserUnits(Plane planeInMeters)
        {
            if (planeInMeters == null)
                return null;

            var originInUserUnits = ConvertPointFromMetersToUserUnits(
                new Point3D(planeInMeters.Origin.X, planeInMeters.Origin.Y, planeInMeters.Origin.Z));

            var normal = new Direction(planeInMeters.Normal.X, planeInMeters.Normal.Y, planeInMeters.Normal.Z);
            var xAxis = new Direction(planeInMeters.XAxis.X, planeInMeters.XAxis.Y, planeInMeters.XAxis.Z);

            return new Plane(originInUserUnits, normal, xAxis);
        }

        /// <summary>
        /// Checks each point-cloud operation that has a GL render for this view. Each render is
        /// tried at a 2-pixel tolerance, then at PickPointTolerance if that misses. A negative
        /// distance or null point counts as a miss. The hit with the smallest distance across all
        /// clouds wins, or null if none hit. Callers treat the result as meters.
        /// </summary>
        private Point3D PickNearestPointOnCloud(View3D view3D, object viewID, int x, int y)
        {
            Point3D nearestPoint = null;
            double minDistance = double.MaxValue;

            foreach (var operation in Document3D.GetExternalOperations(Document))
            {
                var pc = operation.ConstObject as PointCloudObject;
                if (pc == null)
                    continue;

                var render = pc.Renders.Find(r => object.Equals(r.ID, viewID));
                if (render == null || !Session.HasGLRender(view3D, render))
                    continue;

                Point3D hitPoint = null;
                double distance = render.PickPointWithDistance(x, y, 2, out hitPoint);
                if (hitPoint == null || distance < 0)
                    distance = render.PickPointWithDistance(x, y, Constants.PickPointTolerance, out hitPoint);

                if (hitPoint != null && distance >= 0 && distance < minDistance)
                {
                    nearestPoint = hitPoint;
                    minDistance = distance;
                }
            }

            return nearestPoint;
        }

        /// <summary>
        /// Ignores clicks outside a 3D view or off every cloud. The duplicate test compares in
        /// meters, per axis, within LinearTolerance. Adding to the collection triggers the redraw,
        /// and the new point then becomes the list selection.
        /// </summary>
        private void AppendSeveralModePoint(KeyEventArgs e)
        {
            var view3D = e.Window as View3D;
            if (view3D == null)
                return;

            var viewID = Session.GetViewID(view3D);
            int x = e.X.ToInt32();
            int y = e.Y.ToInt32();

            var hitPoint = PickNearestPointOnCloud(view3D, viewID, x, y);
            if (hitPoint == null)
                return;

            var pointInUserUnits = ConvertPointFromMetersToUserUnits(hitPoint);
            foreach (var existing in SeveralModePoints)
            {
                if (existing?.Point == null) continue;
                var ep = ConvertPointFromUserUnitsToMeters(existing.Point);
                var np = ConvertPointFromUserUnitsToMeters(pointInUserUnits);
                if (Math.Abs(ep.X - np.X) < Constants.LinearTolerance &&
                    Math.Abs(ep.Y - np.Y) < Constants.LinearTolerance &&
                    Math.Abs(ep.Z - np.Z) < Constants.LinearTolerance)
                    return;
            }

            var selectedPoint = new SelectedPoint { Point = pointInUserUnits };
            SeveralModePoints.Add(selectedPoint);
            if (PlanesWindow?.PlaneListForm != null)
                PlanesWindow.PlaneListForm.SetSelectedSeveralPoint(selectedPoint);
        }

        /// <summary>
        /// In several-point mode a click only collects a point. Otherwise the first cloud whose
        /// render returns a non-null plane supplies it, and the loop stops there even if that plane
        /// is then rejected for lack of a pick point.
        /// </summary>
        private void onLeftMouseClicked(KeyEventArgs e)
        {
            var view3D = e.Window as View3D;
            if (view3D == null)
                return;

            if (_useSeveralPointsMode)
            {
                AppendSeveralModePoint(e);
                return;
            }

            var viewID = Session.GetViewID(view3D);
            int x = e.X.ToInt32();
            int y = e.Y.ToInt32();

            SelectedPlane addedPlane = null;
            foreach (var operation in Document3D.GetExternalOperations(Document))
            {
                var pc = operation.ConstObject as PointCloudObject;
                if (pc == null)
                    continue;

                var render = pc.Renders.Find(r => object.Equals(r.ID, viewID));
                if (render == null || !Session.HasGLRender(view3D, render))
                    continue;

                var pickTol = 2;
                Point3D pickPoint = null;
                Plane plane = null;
                // Tries a tight 2-pixel pick first and retries with the wider tolerance before
                // moving on to the next cloud.
                if (!render.PickPlane(x, y, pickTol, out pickPoint, out plane))
                {
                    pickTol = Constants.PickPointTolerance;
                    if (!render.PickPlane(x, y, pickTol, out pickPoint, out plane))
                        continue;
                }

                if (plane != null)
                {
                    var origin = ConvertPointFromMetersToUserUnits(pickPoint);

                    Point3D point3D = null;
                    Point3D point3DFromDepthMargin = null;
                    try
                    {
                        // Prefers the depth-based pick and falls back to PickPoint on a null point
                        // or negative distance. Any exception leaves point3D null, and the
                        // render's own origin is used instead.
                        double distance = render.PickPointWithDistance(x, y, pickTol, out point3DFromDepthMargin);
                        if (point3DFromDepthMargin != null && distance >= 0)
                            point3D = point3DFromDepthMargin;
                        else
                            point3D = render.PickPoint(x, y, pickTol);
                    }
                    catch
                    {
                        point3D = null;
                    }

                    var pointInUserUnits = ConvertPointFromMetersToUserUnits(point3D);
                    var planeInUserUnits = ConvertPlaneFromMetersToUserUnits(plane);

                    // Moves the plane's origin to the clicked surface point while keeping its
                    // normal and XAxis, so the plane passes through where the user clicked.
                    if (planeInUserUnits != null && pointInUserUnits != null)
                    {
                        planeInUserUnits = new Plane(pointInUserUnits,
                            new Direction(planeInUserUnits.Normal.X, planeInUserUnits.Normal.Y, planeInUserUnits.Normal.Z),
                            new Direction(planeInUserUnits.XAxis.X, planeInUserUnits.XAxis.Y, planeInUserUnits.XAxis.Z));
                    }

                    if (origin != null && planeInUserUnits != null)
                    {
                        // Both fallbacks apply only when the extra pick failed; the stored pick
                        // point and origin then come from the plane pick.
                        var planeOrigin = pointInUserUnits ?? planeInUserUnits.Origin;
                        var planeOriginInUserUnits = new Point3D(planeOrigin.X, planeOrigin.Y, planeOrigin.Z);
                        var planePickPoint = pointInUserUnits ?? origin;
                        addedPlane = new SelectedPlane
                        {
                            Points = new List<Point3D>() { planePickPoint },
                            Plane = planeInUserUnits,
                            Origin = planeOriginInUserUnits,
                            Normal = new Direction(planeInUserUnits.Normal.X, planeInUserUnits.Normal.Y, planeInUserUnits.Normal.Z),
                            XAxis = new Direction(planeInUserUnits.XAxis.X, planeInUserUnits.XAxis.Y, planeInUserUnits.XAxis.Z)
                        };
                    }
                    break;
                }
            }

            if (addedPlane != null)
            {
                AddPlane(addedPlane);
            }
        }

        /// <summary>
        /// Events already handled elsewhere are skipped. Left and right clicks are marked handled;
        /// other keys pass through.
        /// </summary>
        public override void OnKeyPressed(KeyEventArgs e)
        {
            if (e.Handled)
                return;

            switch (e.Code)
            {
                case KeyCode.LeftMouse:
                    e.Handled = true;
                    onLeftMouseClicked(e);
                    break;
                case KeyCode.RightMouse:
                    e.Handled = true;
                    onRightMouseClicked(e);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acts as undo. In several-point mode it removes the last point, and CollectionChanged
        /// redraws. Otherwise, or when no points remain, it removes the last picked plane and
        /// redraws explicitly, since plane list changes have no collection hook.
        /// </summary>
        private void onRightMouseClicked(KeyEventArgs e)
        {
            if (_useSeveralPointsMode && SeveralModePoints.Count > 0)
            {
                SeveralModePoints.RemoveAt(SeveralModePoints.Count - 1);
                return;
            }

            if (SelectedPlanes.Count > 0)
            {
                var lastPlane = SelectedPlanes[SelectedPlanes.Count - 1];
                SelectedPlanes.Remove(lastPlane);
                UpdateHighlighting();
            }
        }
    }
}
