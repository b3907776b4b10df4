/*
 * Runs an interactive command that collects points picked on point clouds in a 3D view and, on OK,
 * turns each one into a coordinate node of the document. A left click finds the nearest hit across
 * all point-cloud operations rendered in the clicked view and adds it unless an existing point
 * lies within tolerance. A right click removes the last point. SelectedPoints is the collection
 * shared with the node list window, so edits made in either place show up in both. After each
 * change, UpdateHighlighting rebuilds every marker. Points are kept in the document's user units
 * and converted to meters for comparison, picking results and markers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.CoordinateSystem;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    internal class NodesCommand : PluginCommand
    {
        /// <summary>
        /// Obtained in OnInitialize, so it stays null until then and UpdateHighlighting does
        /// nothing before that point.
        /// </summary>
        private DecorationManager _decorationManager;
        private Document Document { get; set; }

        /// <summary>
        /// Holds each picked point in user units, in pick order; the last item is the one a right
        /// click removes.
        /// </summary>
        internal ObservableCollection<SelectedPoint> SelectedPoints { get; set; } = new ObservableCollection<SelectedPoint>();

        private Dictionary<SelectedPoint, DecorationPoint> _pointDecorations = new Dictionary<SelectedPoint, DecorationPoint>();
        private DecorationPoint _selectedPointDecoration = null;

        public NodesCommand(WelbeTor.Plugin plugin, Document document) : base(plugin)
        {
            Document = document;
        }

        public override int ID => (int)Commands.CreateNodes;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The decoration manager must exist before the window is created, because window
            // events can trigger UpdateHighlighting.
            _decorationManager = DecorationManager.GetManager(Document);
            CreatePropertiesWindow();
        }

        public override void OnSelect(SelectEventArgs e)
        {
            // Every selection request is answered with a false result.
            e.Result = false;
        }

        protected void CreatePropertiesWindow()
        {
            PropertiesWindow = new NodesPropertiesWindow(this);
			PropertiesWindow.HeaderButtonPressed += PropertiesWindow_HeaderButtonPressed;
            // The list events are wired only if the window already exposes its list form at this
            // point; otherwise list selection and removal do not refresh the markers.
            if (NodesWindow?.NodeListForm != null)
            {
                NodesWindow.NodeListForm.SelectedPointChanged += Dialog_SelectedPointChanged;
                NodesWindow.NodeListForm.PointRemoved += Dialog_PointRemoved;
            }
        }

        /// <summary>
        /// The header's Close button cancels and its OK button commits; other buttons are ignored.
        /// </summary>
        private void PropertiesWindow_HeaderButtonPressed(object sender, PropetiesWindowHeaderButtonPressedEventArgs e)
        {
            switch (e.Button)
            {
                case PropertiesWindowHeaderButton.Close:
                    OnCancel();
                    break;
                case PropertiesWindowHeaderButton.Ok:
                    OnOk();
                    break;
            }
        }

        public override void OnExit(ExitEventArgs e)
        {
            if (_decorationManager != null)
            {
                // Any error while removing markers is swallowed so that base.OnExit still runs and
                // the command can end.
                try
                {
                    _decorationManager.RemoveAllDecorations();
                }
                catch
                {
                }
                _pointDecorations.Clear();
                _selectedPointDecoration = null;
            }
            base.OnExit(e);
        }

        private void PickParams_MouseMove(object sender, PickPointEventArgs e)
        {
        }

        /// <summary>
        /// The bounds are inclusive on all three axes, so a point lying exactly on a face of the
        /// box counts as inside.
        /// </summary>
        private bool IsPointInBox(Point3D point, Box box)
        {
            BasePoint3D min = box.Minimum;
            BasePoint3D max = box.Maximum;
            return point.X >= min.X && point.X <= max.X &&
                   point.Y >= min.Y && point.Y <= max.Y &&
                   point.Z >= min.Z && point.Z <= max.Z;
        }

        private NodesPropertiesWindow NodesWindow => PropertiesWindow as NodesPropertiesWindow;

        private void AddPoint(Point3D point, View view)
        {
            if (point == null) return;
            // The duplicate test compares in meters, so the same Constants.LinearTolerance applies
            // whatever the document's unit; a new point is rejected when it is closer than the
            // tolerance on X, Y and Z to an existing point.
            Point3D pointInMeters = ConvertPointFromUserUnitsToMeters(point);
            foreach (SelectedPoint existingPoint in SelectedPoints)
            {
                Point3D existingPointInMeters = ConvertPointFromUserUnitsToMeters(existingPoint.Point);
                if (existingPoint.Point != null &&
                    Math.Abs(existingPointInMeters.X - pointInMeters.X) < Constants.LinearTolerance &&
                    Math.Abs(existingPointInMeters.Y - pointInMeters.Y) < Constants.LinearTolerance &&
                    Math.Abs(existingPointInMeters.Z - pointInMeters.Z) < Constants.LinearTolerance)
                {
                    return;
                }
            }

            SelectedPoint newPoint = new SelectedPoint { Point = point };
            SelectedPoints.Add(newPoint);

            if (NodesWindow?.NodeListForm != null)
            {
                // Selecting the new row in the list makes it the highlighted point, and it becomes
                // the red marker drawn below.
                NodesWindow.NodeListForm.SetSelectedPoint(newPoint);
            }

            UpdateHighlighting();
        }

        private void Dialog_SelectedPointChanged(object sender, SelectedPointEventArgs e)
        {
            UpdateHighlighting();
        }

        private void Dialog_PointRemoved(object sender, SelectedPointEventArgs e)
        {
            SelectedPoints.Remove(e.Point);
            UpdateHighlighting();
        }

        /// <summary>
        /// Every marker is removed and rebuilt on each call rather than updated, so the display
        /// always matches SelectedPoints and the list's current selection.
        /// </summary>
        private void UpdateHighlighting()
        {
            if (_decorationManager == null || Document == null) return;
            _decorationManager.RemoveAllDecorations();
            _pointDecorations.Clear();
            _selectedPointDecoration = null;
            
            int index = 1;
            foreach (SelectedPoint point in SelectedPoints)
            {
                if (point.Point != null)
                {
                    // A fresh GUID in each name keeps marker names unique across rebuilds.
                    string pointName = $"PointMarker_{Guid.NewGuid():N}";
                    Point3D pointInMeters = ConvertPointFromUserUnitsToMeters(point.Point);
                    FloatVector pointVector = new FloatVector((float)pointInMeters.X, (float)pointInMeters.Y, (float)pointInMeters.Z);
                    DecorationPoint decorationPoint = new DecorationPoint(pointName, pointVector, Constants.NodePointDecorationSize);
                    decorationPoint.Color = Color.Blue;
                    _decorationManager.AddDecoration(decorationPoint);
                    _pointDecorations[point] = decorationPoint;
                    index++;
                }
            }
            
            SelectedPoint selectedPoint = NodesWindow?.NodeListForm?.SelectedPoint;
            if (selectedPoint != null && selectedPoint.Point != null)
            {
                string pointName = $"SelectedPointMarker_{Guid.NewGuid():N}";
                Point3D pointInMeters = ConvertPointFromUserUnitsToMeters(selectedPoint.Point);
                FloatVector pointVector = new FloatVector((float)pointInMeters.X, (float)pointInMeters.Y, (float)pointInMeters.Z);
                // The selected point gets a red marker two sizes larger, added after the blue
                // ones, so it stands out over the blue marker at the same spot.
                _selectedPointDecoration = new DecorationPoint(pointName, pointVector, Constants.NodePointDecorationSize + 2);
                _selectedPointDecoration.Color = Color.Red;
                _decorationManager.AddDecoration(_selectedPointDecoration);
            }
        }

        private void CreateNodes()
        {
            if (SelectedPoints.Count == 0) return;
            // The points are copied before SelectedPoints is cleared, so the list window empties
            // while the copy drives node creation.
            ObservableCollection<SelectedPoint> pointsToCreate = new ObservableCollection<SelectedPoint>(SelectedPoints);
            SelectedPoints.Clear();
            // All nodes are created between one BeginChanges and EndChanges pair, grouped under
            // the create-nodes transaction name.
            Document.BeginChanges(Resources.IDS_Node_CreateNodesTransaction);
            foreach (var point in pointsToCreate)
            {
                CoordinateNode3D node = new CoordinateNode3D(Document);
                node.X = point.Point.X;
                node.Y = point.Point.Y;
                node.Z = point.Point.Z;
            }
            Document.EndChanges();
        }

        internal void OnOk()
        {
            CreateNodes();
            Terminate();
        }

        internal void OnCancel()
        {
            Terminate();
        }

        private Point3D ConvertPointFromMetersToUserUnits(Point3D pointInMeters)
        {
            if (pointInMeters == null) return null;

            // User units times CoefficientToBase give meters, so this divides; with a coefficient
            // of 0.001, a coordinate of 1.5 m becomes 1500.
            double coefficient = Document.Properties.LinearUnit.CoefficientToBase;
            return new Point3D(
                pointInMeters.X / coefficient,
                pointInMeters.Y / coefficient,
                pointInMeters.Z / coefficient
            );
        }

        private Point3D ConvertPointFromUserUnitsToMeters(Point3D pointInUserUnits)
        {
            if (pointInUserUnits == null) return null;

            double coefficient = Document.Properties.LinearUnit.CoefficientToBase;
            return new Point3D(
                pointInUserUnits.X * coefficient,
                pointInUserUnits.Y * coefficient,
                pointInUserUnits.Z * coefficient
            );
        }

        private void onLeftMouseClicked(KeyEventArgs e)
        {
            // Clicks outside a 3D view are ignored.
            if (!(e.Window is WelbeTor.Model.Model3D.View3D view))
                return;

            string viewID = Session.GetViewID(view);
            int x = e.X.ToInt32();
            int y = e.Y.ToInt32();

            Point3D closestHit = null;
            double closestDist = double.MaxValue;

            // Each point-cloud operation is checked only if it has a render for this view ID and
            // that render is live in the view; other operations are skipped.
            foreach (ExternalOperation op in Document3D.GetExternalOperations(Document))
            {
                if (!(op.ConstObject is PointCloudObject cloudObj))
                    continue;

                RenderWrapper render = cloudObj.Renders.Find(r => r.ID == viewID);
                if (render == null || !Session.HasGLRender(view, render))
                    continue;

                Point3D hit = null;
                // A first pick uses a tolerance of 2, and only on a miss, meaning a null hit or a
                // negative distance, is it retried with the wider Constants.PickPointTolerance.
                double dist = render.PickPointWithDistance(x, y, 2, out hit);
                if (hit == null || dist < 0)
                    dist = render.PickPointWithDistance(x, y, Constants.PickPointTolerance, out hit);
                // Across all clouds, the valid hit with the smallest distance wins; ties keep the
                // first one found.
                if (hit != null && dist >= 0 && dist < closestDist)
                {
                    closestHit = hit;
                    closestDist = dist;
                }
            }

            if (closestHit != null)
            {
                // Picks come back in meters and are converted to user units, the unit that
                // SelectedPoints holds.
                closestHit = ConvertPointFromMetersToUserUnits(closestHit);
                AddPoint(closestHit, view);
            }
        }

        public override void OnKeyPressed(KeyEventArgs e)
        {
            // Keys already handled elsewhere are skipped, and both mouse buttons are marked
            // handled before their handlers run, so later handlers skip them.
            if (e.Handled) return;

            switch (e.Code)
            {
                case KeyCode.MOUSE_LEFT:
                    e.Handled = true;
                    onLeftMouseClicked(e);
                    break;
                case KeyCode.MOUSE_RIGHT:
                    e.Handled = true;
                    onRightMouseClicked(e);
                    break;
            }
        }

        /// <summary>
        /// Removes the most recently added point and refreshes the markers; with no points nothing
        /// happens.
        /// </summary>
        private void onRightMouseClicked(KeyEventArgs e)
        {
            if (SelectedPoints.Count > 0)
            {
                SelectedPoint lastPoint = SelectedPoints[SelectedPoints.Count - 1];
                SelectedPoints.Remove(lastPoint);
                UpdateHighlighting();
            }
        }
    }
}
