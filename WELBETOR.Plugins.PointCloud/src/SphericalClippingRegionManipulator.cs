/*
 * Lets the user edit a spherical clipping region interactively. A coordinate-system manipulator
 * moves the center, a diameter manipulator resizes the sphere, and a wireframe of great circles is
 * drawn through the document's decoration manager. Attach binds a context, fills a placeholder
 * region from the render bounds, then builds the manipulators and syncs them. During a drag,
 * enqueued events write a preview center and radius, which display code uses in place of the
 * region. A commit copies the preview into the region, clears it, resyncs the manipulators and
 * asks the context for a preview update.
 */
using System;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Model.Model3D.Visual.Manipulators;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal sealed class SphericalClippingRegionManipulator : IClippingRegionManipulator
    {
        /// <summary>
        /// Fixed at construction; Attach rejects any region that is not this exact instance.
        /// </summary>
        private readonly SphericalClippingRegion _region;

        private ClippingRegionManipulatorContext _context;
        private DecorationManager _decorationManager;
        private CoordSystemManipulator _centerManipulator;
        private LengthDiameterManipulator _diameterManipulator;
        /// <summary>
        /// Origin last given to the center manipulator by ResetCenterManipulator; center drags
        /// measure their delta from it.
        /// </summary>
        private Point3D _centerManipulatorOriginMeters;
        /// <summary>
        /// Which handle is being dragged, so repeated enqueued events reuse one base snapshot
        /// instead of re-reading a moving preview.
        /// </summary>
        private DragTarget _dragTarget = DragTarget.None;
        /// <summary>
        /// Displayed center and radius captured when a drag begins; every preview is computed from
        /// this base.
        /// </summary>
        private Vector3f _dragBaseCenter;
        private float _dragBaseRadius;
        /// <summary>
        /// Preview values are either both set or both null; when set they override the region in
        /// GetDisplayState.
        /// </summary>
        private Vector3f? _previewCenter;
        private float? _previewRadius;
        /// <summary>
        /// Raised while manipulators are reset from code so the events that reset fires are not
        /// treated as user edits.
        /// </summary>
        private bool _ignoreManipulatorEvents;

        public SphericalClippingRegionManipulator(SphericalClippingRegion region)
        {
            _region = region ?? throw new ArgumentNullException(nameof(region));
        }

        public ClippingRegion Region
        {
            get { return _region; }
        }

        public void Attach(ClippingRegionManipulatorContext context, ClippingRegion region)
        {
            SphericalClippingRegion typedRegion = region as SphericalClippingRegion;
            // ReferenceEquals requires the same object, not just an equal sphere.
            if (typedRegion == null || !ReferenceEquals(typedRegion, _region))
                throw new ArgumentException("Spherical region mismatch.", nameof(region));

            _context = context ?? throw new ArgumentNullException(nameof(context));

            try
            {
                // Applies the point cloud's transformation before reading bounds; any exception is
                // swallowed so attaching still proceeds.
                _context?.PointCloudObject?.ApplyTransformation();
            }
            catch
            {
            }

            // Runs before the manipulators are built so they start from real bounds rather than
            // the placeholder sphere.
            EnsureInitializedFromPointCloudBounds();
            // EnsureManipulators returns early while a center manipulator exists, so old ones are
            // disposed first to force fresh instances.
            DisposeManipulators();

            // Without a document no manager is fetched; if the field is null, wireframe drawing is
            // skipped.
            if (_context.Document != null)
                _decorationManager = DecorationManager.GetManager(_context.Document);

            EnsureManipulators();
            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
        }

        /// <summary>
        /// Manipulators and decorations are removed while the manager is still held; the context is
        /// cleared last.
        /// </summary>
        public void Detach()
        {
            DisposeManipulators();
            ClearWireframeDecorations();
            _decorationManager = null;
            _context = null;
        }

        /// <summary>
        /// Rebuilds manipulators and wireframe from the display state, so an active preview is kept
        /// rather than snapped back to the region.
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

            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        public void Dispose()
        {
            Detach();
        }

        private void EnsureInitializedFromPointCloudBounds()
        {
            // Only a placeholder region is replaced; a region the user already shaped is left as
            // is.
            if (!ClippingRegionFactory.IsPlaceholderSpherical(_region))
                return;

            try
            {
                _context?.PointCloudObject?.ApplyTransformation();
            }
            catch
            {
            }

            SphericalClippingRegion created = ClippingRegionFactory.CreateSphericalFromRender(_context?.Render);
            // If the factory cannot build a sphere from the render, the placeholder stays.
            if (created == null)
                return;

            _region.Center = created.Center;
            _region.Radius = created.Radius;
        }

        // =========================
        // Manipulators (Diameter тела)
        // =========================

        private void EnsureManipulators()
        {
            // The center manipulator alone serves as the marker that both manipulators exist.
            if (_centerManipulator != null)
                return;

            try
            {
                _centerManipulator = new CoordSystemManipulator();
                // Enqueued events drive the live preview; committed events write the region.
                _centerManipulator.ModificationEnqueued += (sender, args) => ApplyCenterModification(false);
                _centerManipulator.ModificationCommited += (sender, args) => ApplyCenterModification(true);
                _centerManipulator.Visible = true;
                _centerManipulator.UseDynamicEditor = true;

                _diameterManipulator = new LengthDiameterManipulator();
                _diameterManipulator.ValueEnqueued += OnDiameterEnqueued;
                _diameterManipulator.ValueCommited += OnDiameterCommited;
                _diameterManipulator.Visible = true;
                _diameterManipulator.UseDynamicEditor = true;
                // Only the diameter handle is used; the length part is disabled and hidden.
                _diameterManipulator.EnableLength = false;
                _diameterManipulator.EnableDiameter = true;
                _diameterManipulator.VisibleLength = false;
                _diameterManipulator.VisibleDiameter = true;
                _diameterManipulator.ColorDiameter = System.Drawing.Color.Gold;
            }
            catch
            {
                // A partly built pair is torn down, leaving both fields null so later resets do
                // nothing.
                DisposeManipulators();
            }
        }

        private void DisposeManipulators()
        {
            if (_centerManipulator != null)
            {
                try
                {
                    _centerManipulator.Dispose();
                }
                catch
                {
                }

                _centerManipulator = null;
            }

            if (_diameterManipulator != null)
            {
                try
                {
                    // The diameter handlers are named methods and are unsubscribed before
                    // disposal.
                    _diameterManipulator.ValueEnqueued -= OnDiameterEnqueued;
                    _diameterManipulator.ValueCommited -= OnDiameterCommited;
                    _diameterManipulator.Dispose();
                }
                catch
                {
                }

                _diameterManipulator = null;
            }

            // Dropping the drag target makes the next manipulator event start a fresh drag from
            // the current state.
            _dragTarget = DragTarget.None;
        }

        private void OnDiameterEnqueued(object sender, LengthDiameterManipulator.ValueEnqueuedEventArgs e)
        {
            // The manipulator reports length and diameter events through one event; only the
            // diameter subclass is handled.
            if (_ignoreManipulatorEvents || !(e is LengthDiameterManipulator.DiameterEnqueuedEventArgs))
                return;

            ApplyDiameterChange(e.Value, false);
        }

        private void OnDiameterCommited(object sender, LengthDiameterManipulator.ValueCommitedEventArgs e)
        {
            if (_ignoreManipulatorEvents || !(e is LengthDiameterManipulator.DiameterCommitedEventArgs))
                return;

            // A commit without a parameter passes 0, which ApplyDiameterChange raises to
            // MinRadius.
            ApplyDiameterChange(e.Parameter?.Value ?? 0.0, true);
        }

        private void ApplyDiameterChange(double modelDiameter, bool commit)
        {
            // Only the first event of a diameter drag snapshots the base; later events reuse it.
            BeginDiameterDrag();

            float worldDiameter = (float)ClippingRegionManipulatorViewHelper.ConvertModelUnitsToWorld(
                modelDiameter,
                _context?.Document);

            // A diameter drag never moves the sphere, so the center stays at the base center.
            _previewCenter = _dragBaseCenter;
            // Radius is half the world diameter, never below MinRadius; a world diameter of 0.5
            // gives radius 0.25.
            _previewRadius = Math.Max(worldDiameter * 0.5f, CylindricalClipManipulatorMath.MinRadius);
            NormalizePreviewState();
            // Only the diameter handle is repositioned during a preview; the center manipulator
            // keeps the origin it had when the drag began.
            ResetDiameterManipulator(_previewCenter.Value, _previewRadius.Value);
            UpdateWireframeDecorations();

            if (commit)
            {
                // The preview is applied before it is cleared, so that ResetManipulatorsFromRegion
                // then reads the region.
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

        private void BeginDiameterDrag()
        {
            if (_dragTarget == DragTarget.Diameter)
                return;

            // Clearing first makes GetDisplayState return the region, so a switch from a center
            // drag discards that drag's uncommitted preview.
            ClearPreviewState();
            GetDisplayState(out _dragBaseCenter, out _dragBaseRadius);
            _dragTarget = DragTarget.Diameter;
        }

        private void ApplyCenterModification(bool commit)
        {
            if (_ignoreManipulatorEvents || _centerManipulator == null || _region == null)
                return;

            BeginCenterDrag();

            // A commit reads the committed origin; an enqueue reads the pending one.
            Point3D origin = commit
                ? _centerManipulator.GetCommitedOrigin()
                : _centerManipulator.GetPendingOrigin();

            // With no origin to compare against, the event is ignored and the preview is left
            // unchanged.
            if (origin == null || _centerManipulatorOriginMeters == null)
                return;

            // The delta is cumulative from the drag start because the center manipulator is not
            // reset until commit. A reset at (1,2,3) and a pending origin at (1.5,2,3) give a
            // delta of (0.5,0,0) added to the base center.
            Vector3f delta = new Vector3f(
                (float)(origin.X - _centerManipulatorOriginMeters.X),
                (float)(origin.Y - _centerManipulatorOriginMeters.Y),
                (float)(origin.Z - _centerManipulatorOriginMeters.Z));

            _previewCenter = CylindricalClipManipulatorMath.Add(_dragBaseCenter, delta);
            // A center drag keeps the radius from the drag start.
            _previewRadius = _dragBaseRadius;
            NormalizePreviewState();
            ResetDiameterManipulator(_previewCenter.Value, _previewRadius.Value);
            UpdateWireframeDecorations();
            FinishCenterDrag(commit);
        }

        private void BeginCenterDrag()
        {
            if (_dragTarget == DragTarget.Center)
                return;

            ClearPreviewState();
            GetDisplayState(out _dragBaseCenter, out _dragBaseRadius);
            _dragTarget = DragTarget.Center;
        }

        private void FinishCenterDrag(bool commit)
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
            _previewCenter = null;
            _previewRadius = null;
        }

        /// <summary>
        /// Clamps only a complete preview; a half-set preview is left unchanged.
        /// </summary>
        private void NormalizePreviewState()
        {
            if (!_previewCenter.HasValue || !_previewRadius.HasValue)
                return;

            _previewRadius = Math.Max(_previewRadius.Value, CylindricalClipManipulatorMath.MinRadius);
        }

        private void ApplyPreviewToRegion()
        {
            if (_region == null || !_previewCenter.HasValue || !_previewRadius.HasValue)
                return;

            _region.Center = _previewCenter.Value;
            _region.Radius = _previewRadius.Value;
        }

        private void GetDisplayState(out Vector3f center, out float radius)
        {
            // Preview state wins while a drag is in progress, so wireframe and handles follow the
            // drag.
            if (_previewCenter.HasValue && _previewRadius.HasValue)
            {
                center = _previewCenter.Value;
                radius = _previewRadius.Value;
                return;
            }

            center = _region.Center;
            radius = _region.Radius;
        }

        private void ResetManipulatorsFromRegion()
        {
            Vector3f center;
            float radius;
            GetDisplayState(out center, out radius);

            ResetCenterManipulator(center);
            ResetDiameterManipulator(center, radius);
        }

        private void ResetCenterManipulator(Vector3f center)
        {
            if (_centerManipulator == null)
                return;

            Point3D origin = CylindricalClipManipulatorMath.ToPoint3D(center);
            // A sphere has no orientation, so the center manipulator always gets world-aligned
            // axes.
            Direction xDirection = new Direction(1.0, 0.0, 0.0);
            Direction yDirection = new Direction(0.0, 1.0, 0.0);
            Direction zDirection = new Direction(0.0, 0.0, 1.0);

            try
            {
                // The flag is cleared in finally, so a throwing reset cannot leave events muted.
                _ignoreManipulatorEvents = true;
                _centerManipulator.ResetCoordSystem(origin, xDirection, yDirection, zDirection);
            }
            catch
            {
            }
            finally
            {
                _ignoreManipulatorEvents = false;
            }

            // Stored even if the reset threw, so later center deltas are measured from this point.
            _centerManipulatorOriginMeters = origin;
        }

        private void ResetDiameterManipulator(Vector3f center, float radius)
        {
            if (_diameterManipulator == null)
                return;

            Vector3f viewDirection;
            if (!ClippingRegionManipulatorViewHelper.TryGetViewDirectionTowardCamera(center, _context?.Document, out viewDirection))
                viewDirection = CylindricalClipManipulatorMath.Normalize(new Vector3f(0.0f, 0.0f, 1.0f));

            // The smallest allowed world diameter is used as the lower limit of the diameter range
            // and to offset the handle.
            float minWorldDiameter = 2e-06f;
            double minModelValue = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(minWorldDiameter, _context?.Document);
            double initialModelDiameter = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(radius * 2.0f, _context?.Document);
            // The handle sits half that minimum distance in front of the center, toward the
            // camera.
            Vector3f manipulatorOriginWorld = CylindricalClipManipulatorMath.Add(center, CylindricalClipManipulatorMath.Scale(viewDirection, minWorldDiameter * 0.5f));
            Point3D manipulatorOrigin = CylindricalClipManipulatorMath.ToPoint3D(manipulatorOriginWorld);

            Vector3f referenceDirection;
            Vector3f crossDirection;
            // A direction perpendicular to the view axis gives the handle its in-plane reference.
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(viewDirection, out referenceDirection, out crossDirection);

            try
            {
                _ignoreManipulatorEvents = true;
                _diameterManipulator.Initalize(
                    new Axis(manipulatorOrigin, CylindricalClipManipulatorMath.ToDirection(viewDirection)),
                    CylindricalClipManipulatorMath.ToDirection(referenceDirection),
                    initialModelDiameter,
                    minModelValue);

                // Pinning the length range to one value keeps the hidden length part fixed.
                _diameterManipulator.SetRangeLength(minModelValue, minModelValue);
                _diameterManipulator.SetRangeDiameter(
                    ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(minWorldDiameter, _context?.Document),
                    double.MaxValue);
                _diameterManipulator.EnableLength = false;
                _diameterManipulator.EnableDiameter = true;
                _diameterManipulator.VisibleLength = false;
                _diameterManipulator.VisibleDiameter = true;
                _diameterManipulator.Visible = true;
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
        /// Called only on commit; the context's RequestPreviewUpdate callback is invoked if one is
        /// set.
        /// </summary>
        private void NotifyPreviewChanged()
        {
            _context?.RequestPreviewUpdate?.Invoke();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        private void UpdateWireframeDecorations()
        {
            if (_decorationManager == null)
                return;

            Vector3f center;
            float radius;
            GetDisplayState(out center, out radius);

            // RemoveAllDecorations clears everything on the manager before the sphere is redrawn.
            ClearWireframeDecorations();
            DrawSphereWireframe(center, radius);
        }

        private void DrawSphereWireframe(Vector3f center, float radius)
        {
            Vector3f planeNormal;
            if (!ClippingRegionManipulatorViewHelper.TryGetViewDirectionTowardCamera(center, _context?.Document, out planeNormal))
                planeNormal = new Vector3f(0.0f, 0.0f, 1.0f);

            // The circle facing the camera is drawn gold and thicker as the outline. Two white
            // circles lie in the planes normal to X and Y.
            DrawGreatCircle(center, planeNormal, radius, System.Drawing.Color.Gold, 2.0f);

            DrawGreatCircle(center, new Vector3f(1.0f, 0.0f, 0.0f), radius, System.Drawing.Color.White, 1.0f);
            DrawGreatCircle(center, new Vector3f(0.0f, 1.0f, 0.0f), radius, System.Drawing.Color.White, 1.0f);
        }

        private void DrawGreatCircle(Vector3f center, Vector3f normal, float radius, System.Drawing.Color color, float lineWidth)
        {
            Vector3f u, v;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(normal, out u, out v);

            // With 24 segments each step is 15 degrees; i = 6 gives angle π/2.
            const int segments = 24;
            FloatVector[] points = new FloatVector[segments];
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)(i * (2.0 * Math.PI / segments));
                points[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(CylindricalClipManipulatorMath.PointOnCircle(center, u, v, radius, angle));
            }

            for (int i = 0; i < segments; i++)
            {
                // Wrapping with modulo joins the last point to the first (i = 23 gives next = 0),
                // so the circle closes.
                int next = (i + 1) % segments;
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, points[i], points[next], color, lineWidth);
            }
        }

        private void ClearWireframeDecorations()
        {
            try
            {
                _decorationManager?.RemoveAllDecorations();
            }
            catch
            {
            }
        }

        /// <summary>
        /// None means no drag is in progress; Center and Diameter name the handle whose base
        /// snapshot is in use.
        /// </summary>
        private enum DragTarget
        {
            None,
            Center,
            Diameter
        }
    }
}
