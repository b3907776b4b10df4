/*
 * Lets a user reshape a cylindrical clipping region of a point cloud in a 3D view, using two
 * interactive manipulators and a drawn wireframe. A coordinate-system manipulator moves and tilts
 * the cylinder axis, and a length/diameter manipulator changes its radius. Both write pending
 * values into nullable preview fields, which the wireframe and later reads use instead of the
 * stored region until a commit copies them into the region. Attach must run first: it seeds a
 * placeholder region from the render bounds, sizes the wireframe, creates the manipulators and
 * draws. The static helper classes supply unit conversion, decoration lines, float vector math and
 * reflection-guarded view repainting.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Transforms;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Model.Model3D.Visual.Manipulators;
using WelbeTor.Model.Schema;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Static helpers for the manipulator: repainting views, converting between model units and
    /// world coordinates, finding the camera direction, and creating decoration lines.
    /// </summary>
    internal static class ClippingRegionManipulatorViewHelper
    {
        /// <summary>
        /// Calls Redraw on the document, then asks each 3D view to repaint through Update and
        /// Refresh methods found by reflection, and finally through the WinForms control behind its
        /// handle. Every step swallows its own exceptions, so one failing view or missing method
        /// does not stop the rest. A null document does nothing.
        /// </summary>
        internal static void ForceViewUpdate(Document document)
        {
            if (document == null) return;
            try
            {
                document.Redraw();
                foreach (View3D view in document.Views.OfType<View3D>())
                {
                    // GetMethod by name alone returns null when no public method has that name,
                    // and the call is then skipped. An ambiguous overload set makes GetMethod
                    // throw, and the empty catch swallows that.
                    try { view.GetType().GetMethod("Update")?.Invoke(view, null); } catch { }
                    try { view.GetType().GetMethod("Refresh")?.Invoke(view, null); } catch { }
                    try
                    {
                        // Control.FromHandle returns null when no control is associated with the
                        // handle, so views without a WinForms control are skipped.
                        if (view.HWnd != IntPtr.Zero)
                            Control.FromHandle(view.HWnd)?.Refresh();
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Multiplies by the document's linear-unit coefficient to base. A missing document,
        /// property set or unit falls back to 1.0, which leaves the value unchanged. For example,
        /// 500 model units with a coefficient of 0.001 give 0.5.
        /// </summary>
        internal static double ConvertModelUnitsToWorld(double valueInModelUnits, Document document)
        {
            double factor = document?.Properties?.LinearUnit?.CoefficientToBase ?? 1.0;
            return valueInModelUnits * factor;
        }

        /// <summary>
        /// Inverse of ConvertModelUnitsToWorld. A coefficient with magnitude below 1e-12 returns
        /// the input unchanged rather than dividing by nearly zero. For example, 0.5 with a
        /// coefficient of 0.001 gives 500.
        /// </summary>
        internal static double ConvertWorldToModelUnits(double valueInWorldUnits, Document document)
        {
            double factor = document?.Properties?.LinearUnit?.CoefficientToBase ?? 1.0;
            return Math.Abs(factor) < 1e-12 ? valueInWorldUnits : valueInWorldUnits / factor;
        }

        /// <summary>
        /// Looks for a camera position on the active 3D view. It tries the properties Eye,
        /// CameraPosition and CameraEye in turn, then the parameterless methods GetEye and
        /// GetCameraPosition. The result is the unit vector from targetCenter toward that position.
        /// The method returns false, with direction left as +Z, when there is no active 3D view, no
        /// position is found, reflection throws, or the position lies within MinAxisLength of the
        /// target.
        /// </summary>
        internal static bool TryGetViewDirectionTowardCamera(Vector3f targetCenter, Document document, out Vector3f direction)
        {
            direction = new Vector3f(0f, 0f, 1f);
            View3D view = document?.ActiveView as View3D;
            if (view == null)
                return false;

            try
            {
                Point3D eye = null;
                foreach (string propName in new[] { "Eye", "CameraPosition", "CameraEye" })
                {
                    PropertyInfo prop = view.GetType().GetProperty(propName);
                    eye = prop?.GetValue(view) as Point3D;
                    if (eye != null)
                        break;
                }

                if (eye == null)
                {
                    MethodInfo getEye = view.GetType().GetMethod("GetEye", Type.EmptyTypes)
                        ?? view.GetType().GetMethod("GetCameraPosition", Type.EmptyTypes);
                    eye = getEye?.Invoke(view, null) as Point3D;
                }

                if (eye == null)
                    return false;

                Vector3f toEye = new Vector3f(
                    (float)(eye.X - targetCenter.X),
                    (float)(eye.Y - targetCenter.Y),
                    (float)(eye.Z - targetCenter.Z));
                direction = CylindricalClipManipulatorMath.Normalize(toEye);
                // Direction is assigned before the length test. When the vector is degenerate,
                // Normalize has already produced +Z, so the out value is still +Z on a false
                // return.
                return CylindricalClipManipulatorMath.Length(toEye) > CylindricalClipManipulatorMath.MinAxisLength;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that draws a line with width 1.
        /// </summary>
        internal static void CreateWireframeLine(DecorationManager manager, FloatVector start, FloatVector end, System.Drawing.Color color)
        {
            CreateWireframeLine(manager, start, end, color, 1f);
        }

        /// <summary>
        /// Names each line "Clip_" plus a new GUID in the hyphen-free "N" format, so names do not
        /// collide across repeated redraws. The line is added to the manager before it is returned.
        /// </summary>
        internal static DecorationLine CreateWireframeLine(DecorationManager manager, FloatVector start, FloatVector end, System.Drawing.Color color, float lineWidth)
        {
            DecorationLine line = new DecorationLine(
                string.Format("Clip_{0:N}", Guid.NewGuid()),
                start,
                end);
            line.Color = color;
            line.LineWidth = lineWidth;
            manager.AddDecoration(line);
            return line;
        }

        internal static FloatVector ToFloatVector(Vector3f point)
        {
            return new FloatVector(point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Narrows the double coordinates to float, which loses precision for very large
        /// coordinates.
        /// </summary>
        internal static FloatVector ToFloatVector(Point3D point)
        {
            return new FloatVector((float)point.X, (float)point.Y, (float)point.Z);
        }
    }

    /// <summary>
    /// Float vector math for the cylinder geometry. MinAxisLength also serves as the tolerance for
    /// treating vectors as zero-length and rays as parallel to a plane.
    /// </summary>
    internal static class CylindricalClipManipulatorMath
    {
        /// <summary>
        /// Lower bound for the radius. It is used when clamping preview radii and as the floor of
        /// the diameter manipulator's range.
        /// </summary>
        internal const float MinRadius = 1e-6f;
        internal const float MinAxisLength = 1e-6f;
        /// <summary>
        /// Number of points on each cap ring of the wireframe. The drawing code also joins every
        /// sixth point lengthwise, so 24 yields four lengthwise lines.
        /// </summary>
        internal const int CircleSegments = 24;

        /// <summary>
        /// Any vector shorter than MinAxisLength, including the zero vector, becomes +Z instead of
        /// being divided by a near-zero length, so the result is always a unit vector. For example,
        /// (3,0,4) becomes (0.6,0,0.8).
        /// </summary>
        internal static Vector3f Normalize(Vector3f vector)
        {
            float length = Length(vector);
            if (length < MinAxisLength)
                return new Vector3f(0f, 0f, 1f);
            return new Vector3f(vector.X / length, vector.Y / length, vector.Z / length);
        }

        internal static float Length(Vector3f vector)
        {
            return (float)Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        }

        internal static Vector3f Add(Vector3f a, Vector3f b)
        {
            return new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        internal static Vector3f Subtract(Vector3f a, Vector3f b)
        {
            return new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        internal static Vector3f Scale(Vector3f vector, float scalar)
        {
            return new Vector3f(vector.X * scalar, vector.Y * scalar, vector.Z * scalar);
        }

        internal static Vector3f Midpoint(Vector3f start, Vector3f end)
        {
            return new Vector3f((start.X + end.X) * 0.5f, (start.Y + end.Y) * 0.5f, (start.Z + end.Z) * 0.5f);
        }

        /// <summary>
        /// Uses +Z as the helper vector unless the axis lies within about 25.8 degrees of Z (|n.Z|
        /// &gt;= 0.9); in that case it uses +X, so the cross product never nearly vanishes. u is
        /// normalized and v = n×u is already unit length, because n and u are orthogonal unit
        /// vectors. For example, axis (0,0,1) uses the +X helper and gives u = (0,1,0) and v =
        /// (-1,0,0).
        /// </summary>
        internal static void BuildOrthonormalBasis(Vector3f axis, out Vector3f u, out Vector3f v)
        {
            Vector3f n = Normalize(axis);
            Vector3f helper = Math.Abs(n.Z) < 0.9f ? new Vector3f(0f, 0f, 1f) : new Vector3f(1f, 0f, 0f);
            u = Normalize(Cross(n, helper));
            v = Cross(n, u);
        }

        internal static Vector3f Cross(Vector3f a, Vector3f b)
        {
            return new Vector3f(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        /// <summary>
        /// Returns center + u·r·cos(angle) + v·r·sin(angle). When u and v are orthonormal, the
        /// points lie on a circle of radius r in the plane perpendicular to the axis; angle 0 gives
        /// center + r·u.
        /// </summary>
        internal static Vector3f PointOnCircle(Vector3f center, Vector3f u, Vector3f v, float radius, float angleRadians)
        {
            float cos = (float)Math.Cos(angleRadians);
            float sin = (float)Math.Sin(angleRadians);
            return Add(center, Add(Scale(u, radius * cos), Scale(v, radius * sin)));
        }

        /// <summary>
        /// Normalizes first, so a zero-length input becomes the +Z direction.
        /// </summary>
        internal static Direction ToDirection(Vector3f vector)
        {
            Vector3f normalized = Normalize(vector);
            return new Direction(normalized.X, normalized.Y, normalized.Z);
        }

        internal static Vector3f ToVector3f(FloatVector vector)
        {
            return new Vector3f(vector.x, vector.y, vector.z);
        }

        internal static Point3D ToPoint3D(Vector3f vector)
        {
            return new Point3D(vector.X, vector.Y, vector.Z);
        }

        /// <summary>
        /// Solves dot(origin + t·dir − planePoint, normal) = 0 for t. When |dot(dir, normal)| is
        /// below MinAxisLength, the ray counts as parallel and the result is false with a zero
        /// point. t may be negative, so the hit can lie behind the origin. For example, origin
        /// (0,0,5), direction (0,0,-1), plane point (0,0,0) and normal (0,0,1) give t = 5 and the
        /// hit (0,0,0).
        /// </summary>
        internal static bool TryIntersectRayWithPlane(Vector3f rayOrigin, Vector3f rayDirection, Vector3f planePoint, Vector3f planeNormal, out Vector3f intersection)
        {
            float denom = Dot(rayDirection, planeNormal);
            if (Math.Abs(denom) < MinAxisLength)
            {
                intersection = new Vector3f();
                return false;
            }

            float t = Dot(Subtract(planePoint, rayOrigin), planeNormal) / denom;
            intersection = Add(rayOrigin, Scale(rayDirection, t));
            return true;
        }

        internal static float Dot(Vector3f a, Vector3f b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }

    /// <summary>
    /// Edits the single cylindrical region passed to its constructor. Manipulator events update
    /// preview fields, and only committed events write to the region and ask the host to refresh
    /// the clipped preview.
    /// </summary>
    internal sealed class CylindricalClippingRegionManipulator : IClippingRegionManipulator
    {
        /// <summary>
        /// Axis marks an axis drag in progress, so BeginAxisDrag captures its base state only once
        /// per drag. Diameter changes never set it.
        /// </summary>
        private enum DragTarget
        {
            None,
            Axis,
        }

        private readonly CylindricalClippingRegion _region;
        private ClippingRegionManipulatorContext _context;
        private DecorationManager _decorationManager;
        private CoordSystemManipulator _axisManipulator;
        private LengthDiameterManipulator _diameterManipulator;

        /// <summary>
        /// Origin given to the axis manipulator at its last reset. Pending and committed origins
        /// are measured against it to get the translation delta.
        /// </summary>
        private Point3D _axisManipulatorOriginMeters;

        private DragTarget _dragTarget;
        /// <summary>
        /// Base shape captured when an axis drag starts, or on every diameter event. Manipulator
        /// changes are applied on top of it.
        /// </summary>
        private Vector3f _dragBasePoint;
        private Vector3f _dragBaseDirection;
        private float _dragBaseRadius;

        /// <summary>
        /// Uncommitted shape. GetDisplayState uses it only when all three fields are set.
        /// </summary>
        private Vector3f? _previewPoint;
        private Vector3f? _previewDirection;
        private float? _previewRadius;
        /// <summary>
        /// Half the drawn cylinder length along the axis, never below 1.
        /// </summary>
        private float _wireframeHalfLength = 1f;
        /// <summary>
        /// Set while the manipulators are reset in code, so any events this raises are not treated
        /// as user edits.
        /// </summary>
        private bool _ignoreManipulatorEvents;

        public CylindricalClippingRegionManipulator(CylindricalClippingRegion region)
        {
            _region = region ?? throw new ArgumentNullException(nameof(region));
        }

        public ClippingRegion Region => _region;

        /// <summary>
        /// Throws if region is not the exact instance given to the constructor, or if context is
        /// null. The order matters. Applying the transformation first makes the render bounds
        /// current for placeholder seeding and sizing. Old manipulators are disposed before new
        /// ones are created, so re-attaching does not stack handlers. Without a document there is
        /// no decoration manager, and the wireframe is skipped.
        /// </summary>
        public void Attach(ClippingRegionManipulatorContext context, ClippingRegion region)
        {
            CylindricalClippingRegion cyl = region as CylindricalClippingRegion;
            if (cyl == null || !ReferenceEquals(cyl, _region))
                throw new ArgumentException("Cylindrical region mismatch.", nameof(region));

            _context = context ?? throw new ArgumentNullException(nameof(context));
            try
            {
                _context?.PointCloudObject?.ApplyTransformation();
            }
            catch
            {
            }

            EnsureInitializedFromPointCloudBounds();
            UpdateWireframeHalfLength();
            DisposeManipulators();

            if (_context.Document != null)
                _decorationManager = DecorationManager.GetManager(_context.Document);

            EnsureManipulators();
            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
        }

        /// <summary>
        /// Removes the manipulators and decorations and drops the context. Dispose does the same,
        /// so calling it more than once does nothing further.
        /// </summary>
        public void Detach()
        {
            DisposeManipulators();
            ClearWireframeDecorations();
            _decorationManager = null;
            _context = null;
        }

        /// <summary>
        /// Re-syncs the manipulators and wireframe with the region after outside changes. A full
        /// preview, if one is set, still takes precedence over the region.
        /// </summary>
        public void UpdateVisuals()
        {
            try
            {
                _context?.PointCloudObject?.ApplyTransformation();
            }
            catch
            {
            }

            UpdateWireframeHalfLength();
            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        public void Dispose()
        {
            Detach();
        }

        /// <summary>
        /// Acts only on a placeholder region, replacing its point, direction and radius with a
        /// cylinder built from the render. A null result leaves the placeholder as it is.
        /// </summary>
        private void EnsureInitializedFromPointCloudBounds()
        {
            if (!ClippingRegionFactory.IsPlaceholderCylindrical(_region))
                return;

            try
            {
                _context?.PointCloudObject?.ApplyTransformation();
            }
            catch
            {
            }

            CylindricalClippingRegion initialized = ClippingRegionFactory.CreateCylindricalFromRender(_context?.Render);
            if (initialized == null)
                return;

            _region.Point = initialized.Point;
            _region.Direction = initialized.Direction;
            _region.Radius = initialized.Radius;
        }

        /// <summary>
        /// Starts at 1, so a missing box keeps the default. Otherwise the value is half the largest
        /// extent of the transformed bounding box, floored at 1. For example, a 4×10×2 box gives 5,
        /// and a 1×0.5×0.2 box gives 0.5, which is raised to 1.
        /// </summary>
        private void UpdateWireframeHalfLength()
        {
            _wireframeHalfLength = 1f;

            Box box = _context?.Render?.TransformedBox;
            if (box == null)
                return;

            BasePoint3D min = box.Minimum;
            BasePoint3D max = box.Maximum;
            if (min == null || max == null)
                return;

            float dx = (float)(max.X - min.X);
            float dy = (float)(max.Y - min.Y);
            float dz = (float)(max.Z - min.Z);
            _wireframeHalfLength = Math.Max(Math.Max(dx, dy), dz) * 0.5f;

            if (_wireframeHalfLength < 1f)
                _wireframeHalfLength = 1f;
        }

        /// <summary>
        /// Does nothing if the manipulators already exist. If creation throws partway, both are
        /// disposed, so the pair is either complete or both null.
        /// </summary>
        private void EnsureManipulators()
        {
            if (_axisManipulator != null)
                return;

            try
            {
                _axisManipulator = new CoordSystemManipulator();
                // The axis events are lambdas, so they cannot be unsubscribed individually. Both
                // go to ApplyAxisModification and differ only in the commit flag.
                _axisManipulator.ModificationEnqueued += (sender, args) => ApplyAxisModification(false);
                _axisManipulator.ModificationCommited += (sender, args) => ApplyAxisModification(true);
                _axisManipulator.Visible = true;
                _axisManipulator.UseDynamicEditor = true;

                _diameterManipulator = new LengthDiameterManipulator();
                _diameterManipulator.ValueEnqueued += OnDiameterEnqueued;
                _diameterManipulator.ValueCommited += OnDiameterCommited;
                _diameterManipulator.Visible = true;
                _diameterManipulator.UseDynamicEditor = true;
                // Configures the manipulator for diameter only: length is disabled and hidden.
                _diameterManipulator.EnableLength = false;
                _diameterManipulator.EnableDiameter = true;
                _diameterManipulator.VisibleLength = false;
                _diameterManipulator.VisibleDiameter = true;
                _diameterManipulator.ColorDiameter = System.Drawing.Color.Gold;
            }
            catch
            {
                DisposeManipulators();
            }
        }

        /// <summary>
        /// Exceptions during dispose are swallowed, and the fields are nulled regardless. The drag
        /// target is reset so the next axis event starts a fresh drag.
        /// </summary>
        private void DisposeManipulators()
        {
            if (_axisManipulator != null)
            {
                try { _axisManipulator.Dispose(); } catch { }
                _axisManipulator = null;
            }

            if (_diameterManipulator != null)
            {
                try
                {
                    _diameterManipulator.ValueEnqueued -= OnDiameterEnqueued;
                    _diameterManipulator.ValueCommited -= OnDiameterCommited;
                    _diameterManipulator.Dispose();
                }
                catch
                {
                }
                _diameterManipulator = null;
            }

            _dragTarget = DragTarget.None;
        }

        /// <summary>
        /// Ignores length events and events raised during programmatic resets.
        /// </summary>
        private void OnDiameterEnqueued(object sender, LengthDiameterManipulator.ValueEnqueuedEventArgs e)
        {
            if (_ignoreManipulatorEvents || !(e is LengthDiameterManipulator.DiameterEnqueuedEventArgs))
                return;

            ApplyDiameterChange(e.Value, false);
        }

        private void OnDiameterCommited(object sender, LengthDiameterManipulator.ValueCommitedEventArgs e)
        {
            if (_ignoreManipulatorEvents || !(e is LengthDiameterManipulator.DiameterCommitedEventArgs))
                return;

            // A missing parameter counts as 0, which ApplyDiameterChange clamps to MinRadius.
            ApplyDiameterChange(e.Parameter?.Value ?? 0d, true);
        }

        /// <summary>
        /// Takes the current display state, which includes any pending preview, and keeps its point
        /// and direction. The radius becomes half the diameter converted to world units, but no
        /// less than MinRadius. For example, with a coefficient of 0.001, a model diameter of 500
        /// gives a world diameter of 0.5 and a radius of 0.25. A commit writes the preview to the
        /// region, clears it, re-seeds the manipulators and notifies the host; a pending change
        /// only repaints.
        /// </summary>
        private void ApplyDiameterChange(double modelDiameter, bool commit)
        {
            GetDisplayState(out _dragBasePoint, out _dragBaseDirection, out _dragBaseRadius);
            float worldDiameter = (float)ClippingRegionManipulatorViewHelper.ConvertModelUnitsToWorld(modelDiameter, _context?.Document);
            _previewPoint = _dragBasePoint;
            _previewDirection = _dragBaseDirection;
            _previewRadius = Math.Max(worldDiameter * 0.5f, CylindricalClipManipulatorMath.MinRadius);
            NormalizePreviewState();

            UpdateWireframeDecorations();

            if (commit)
            {
                ApplyPreviewToRegion();
                ClearPreviewState();
                ResetManipulatorsFromRegion();
                NotifyPreviewChanged();
            }
            else
            {
                ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
            }
        }

        /// <summary>
        /// Translation comes from the manipulator origin's offset since the last reset. The axis
        /// comes from the manipulator's third axis (index 2), which ResetAxisManipulator sets to
        /// the cylinder direction. The radius is kept. For example, with a reset origin of (1,2,3)
        /// and a pending origin of (1,2,4), the delta (0,0,1) is added to the base point.
        /// </summary>
        private void ApplyAxisModification(bool commit)
        {
            if (_ignoreManipulatorEvents || _axisManipulator == null || _region == null)
                return;

            // Runs before any values are read. On later events of the same drag it does nothing,
            // so the base stays the state from the drag's start.
            BeginAxisDrag();

            Point3D pos = commit ? _axisManipulator.GetCommitedOrigin() : _axisManipulator.GetPendingOrigin();
            if (pos == null || _axisManipulatorOriginMeters == null)
                return;

            Vector3f deltaMeters = new Vector3f(
                (float)(pos.X - _axisManipulatorOriginMeters.X),
                (float)(pos.Y - _axisManipulatorOriginMeters.Y),
                (float)(pos.Z - _axisManipulatorOriginMeters.Z));
            _previewPoint = CylindricalClipManipulatorMath.Add(_dragBasePoint, deltaMeters);

            Direction axisDir = commit ? _axisManipulator.GetCommitedDirection(2) : _axisManipulator.GetPendingDirection(2);
            if (axisDir != null)
            {
                _previewDirection = new Vector3f((float)axisDir.X, (float)axisDir.Y, (float)axisDir.Z);
            }
            else
            {
                _previewDirection = _dragBaseDirection;
            }

            _previewRadius = _dragBaseRadius;
            NormalizePreviewState();
            UpdateWireframeDecorations();
            FinishAxisDrag(commit);
        }

        /// <summary>
        /// The first event of a drag clears any preview, so the captured base is the stored region
        /// itself.
        /// </summary>
        private void BeginAxisDrag()
        {
            if (_dragTarget == DragTarget.Axis)
                return;

            ClearPreviewState();
            GetDisplayState(out _dragBasePoint, out _dragBaseDirection, out _dragBaseRadius);
            _dragTarget = DragTarget.Axis;
        }

        /// <summary>
        /// On commit, the preview must be applied before it is cleared, because
        /// ApplyPreviewToRegion does nothing without a preview. The manipulators are reset after
        /// clearing, so they reflect the updated region. A pending change only repaints.
        /// </summary>
        private void FinishAxisDrag(bool commit)
        {
            if (commit)
            {
                ApplyPreviewToRegion();
                _dragTarget = DragTarget.None;
                ClearPreviewState();
                ResetManipulatorsFromRegion();
                NotifyPreviewChanged();
            }
            else
            {
                ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
            }
        }

        private void ClearPreviewState()
        {
            _previewPoint = null;
            _previewDirection = null;
            _previewRadius = null;
        }

        /// <summary>
        /// Does nothing unless all three preview values exist. Otherwise it makes the direction a
        /// unit vector and raises the radius to at least MinRadius.
        /// </summary>
        private void NormalizePreviewState()
        {
            if (!_previewPoint.HasValue || !_previewDirection.HasValue || !_previewRadius.HasValue)
                return;

            _previewDirection = CylindricalClipManipulatorMath.Normalize(_previewDirection.Value);
            _previewRadius = Math.Max(_previewRadius.Value, CylindricalClipManipulatorMath.MinRadius);
        }

        /// <summary>
        /// Does nothing with a partial or empty preview, so the region changes only from a full
        /// shape.
        /// </summary>
        private void ApplyPreviewToRegion()
        {
            if (_region == null || !_previewPoint.HasValue || !_previewDirection.HasValue || !_previewRadius.HasValue)
                return;

            _region.Point = _previewPoint.Value;
            _region.Direction = _previewDirection.Value;
            _region.Radius = _previewRadius.Value;
        }

        private void GetDisplayState(out Vector3f point, out Vector3f direction, out float radius)
        {
            if (_previewPoint.HasValue && _previewDirection.HasValue && _previewRadius.HasValue)
            {
                point = _previewPoint.Value;
                direction = _previewDirection.Value;
                radius = _previewRadius.Value;
                return;
            }

            point = _region.Point;
            direction = _region.Direction;
            radius = _region.Radius;
        }

        /// <summary>
        /// Places the caps half the wireframe length on either side of the point along the unit
        /// axis. For example, point (0,0,0), direction (0,0,2) and half-length 5 give (0,0,-5) and
        /// (0,0,5).
        /// </summary>
        private void GetWireframeCaps(Vector3f point, Vector3f direction, out Vector3f start, out Vector3f end)
        {
            Vector3f n = CylindricalClipManipulatorMath.Normalize(direction);

            start = CylindricalClipManipulatorMath.Add(point, CylindricalClipManipulatorMath.Scale(n, -_wireframeHalfLength));
            end = CylindricalClipManipulatorMath.Add(point, CylindricalClipManipulatorMath.Scale(n, _wireframeHalfLength));
        }

        /// <summary>
        /// Uses the display state, so a reset made mid-drag follows the preview rather than the
        /// stored region.
        /// </summary>
        private void ResetManipulatorsFromRegion()
        {
            GetDisplayState(out Vector3f point, out Vector3f direction, out float radius);
            ResetAxisManipulator(point, direction);
            ResetDiameterManipulator(point, direction, radius);
        }

        /// <summary>
        /// Builds a frame whose Z axis is the cylinder direction and whose X axis is u from the
        /// orthonormal basis. The reset runs with events suppressed, so its own notifications are
        /// not applied as edits. The origin is recorded even if the reset throws.
        /// </summary>
        private void ResetAxisManipulator(Vector3f point, Vector3f direction)
        {
            if (_axisManipulator == null)
                return;

            Point3D origin = CylindricalClipManipulatorMath.ToPoint3D(point);
            Direction zAxis = CylindricalClipManipulatorMath.ToDirection(direction);

            Vector3f xu;
            Vector3f yv;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(direction, out xu, out yv);
            Direction xAxis = CylindricalClipManipulatorMath.ToDirection(xu);
            Direction yAxis = CylindricalClipManipulatorMath.ToDirection(CylindricalClipManipulatorMath.Cross(direction, xu));

            try
            {
                _ignoreManipulatorEvents = true;
                _axisManipulator.ResetCoordSystem(origin, xAxis, yAxis, zAxis);
            }
            catch
            {
            }
            finally
            {
                _ignoreManipulatorEvents = false;
            }

            _axisManipulatorOriginMeters = origin;
        }

        /// <summary>
        /// Places the manipulator on the cylinder axis, with u as the radial reference. The
        /// diameter (2r) and the full wireframe length are converted to model units. The diameter
        /// range runs from 2·MinRadius in model units up to double.MaxValue.
        /// </summary>
        private void ResetDiameterManipulator(Vector3f point, Vector3f direction, float radius)
        {
            if (_diameterManipulator == null)
                return;

            Vector3f n = CylindricalClipManipulatorMath.Normalize(direction);
            float worldLength = _wireframeHalfLength * 2f;
            double modelLength = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(worldLength, _context?.Document);
            double modelDiameter = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(radius * 2f, _context?.Document);

            Vector3f xu;
            Vector3f yv;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(n, out xu, out yv);

            try
            {
                _ignoreManipulatorEvents = true;
                _diameterManipulator.Initalize(
                    new Axis(CylindricalClipManipulatorMath.ToPoint3D(point), CylindricalClipManipulatorMath.ToDirection(n)),
                    CylindricalClipManipulatorMath.ToDirection(xu),
                    modelDiameter,
                    modelLength);

                _diameterManipulator.SetRangeDiameter(
                    ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(CylindricalClipManipulatorMath.MinRadius * 2.0, _context?.Document),
                    double.MaxValue);
            }
            catch
            {
            }
            finally
            {
                _ignoreManipulatorEvents = false;
            }
        }

        /// <summary>
        /// Asks the host to recompute the clipped preview, then forces a repaint.
        /// </summary>
        private void NotifyPreviewChanged()
        {
            _context?.RequestPreviewUpdate?.Invoke();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        /// <summary>
        /// Clears the old lines before drawing, so each call replaces the previous wireframe.
        /// Without a decoration manager, nothing is drawn.
        /// </summary>
        private void UpdateWireframeDecorations()
        {
            if (_decorationManager == null)
                return;

            GetDisplayState(out Vector3f point, out Vector3f direction, out float radius);
            ClearWireframeDecorations();

            Vector3f start;
            Vector3f end;
            GetWireframeCaps(point, direction, out start, out end);
            DrawCylinderWireframe(start, end, radius);
        }

        /// <summary>
        /// Builds 24-point rings at both caps and joins neighbours with gold lines of width 2,
        /// giving 48 ring edges. It then adds white lines of width 1 between matching ring points
        /// at indices 0, 6, 12 and 18, one every 90 degrees, for 52 lines per redraw.
        /// </summary>
        private void DrawCylinderWireframe(Vector3f start, Vector3f end, float radius)
        {
            Vector3f axis = CylindricalClipManipulatorMath.Normalize(CylindricalClipManipulatorMath.Subtract(end, start));
            Vector3f u;
            Vector3f v;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(axis, out u, out v);

            FloatVector[] startRing = new FloatVector[CylindricalClipManipulatorMath.CircleSegments];
            FloatVector[] endRing = new FloatVector[CylindricalClipManipulatorMath.CircleSegments];
            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i++)
            {
                // Each step is 360/24 = 15 degrees.
                float angle = (float)(i * (2.0 * Math.PI / CylindricalClipManipulatorMath.CircleSegments));
                startRing[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(CylindricalClipManipulatorMath.PointOnCircle(start, u, v, radius, angle));
                endRing[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(CylindricalClipManipulatorMath.PointOnCircle(end, u, v, radius, angle));
            }

            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i++)
            {
                // The modulo wraps the last point back to the first, closing each ring.
                int next = (i + 1) % CylindricalClipManipulatorMath.CircleSegments;
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, startRing[i], startRing[next], System.Drawing.Color.Gold, 2f);
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, endRing[i], endRing[next], System.Drawing.Color.Gold, 2f);
            }

            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i += 6)
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, startRing[i], endRing[i], System.Drawing.Color.White);
        }

        private void ClearWireframeDecorations()
        {
            try
            {
                // RemoveAllDecorations clears every decoration held by the manager, not only the
                // lines this class created.
                _decorationManager?.RemoveAllDecorations();
            }
            catch
            {
            }
        }
    }
}
