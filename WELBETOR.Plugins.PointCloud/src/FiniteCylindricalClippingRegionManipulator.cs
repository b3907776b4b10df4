/*
 * Lets the user edit a finite cylindrical clipping region in the 3D view through two manipulators.
 * A coordinate-system manipulator moves the start point and turns the axis, and a length/diameter
 * manipulator resizes the cylinder. Every drag event builds a preview (start, end, radius) from a
 * snapshot taken when the drag begins. Pending events only redraw the gold wireframe and refresh
 * the view. Commit events write the preview into the region, rebuild both manipulators from it and
 * request a preview update. Attach must run before any drag, and Detach or Dispose tears down the
 * manipulators and decorations.
 */
using System;
using System.Drawing;
using System.Linq;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Model.Model3D.Visual.Manipulators;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Bound to one region instance at construction; Attach rejects any other instance, even an
    /// equal-looking one.
    /// </summary>
    internal sealed class FiniteCylindricalClippingRegionManipulator : IClippingRegionManipulator
    {
        /// <summary>
        /// Records which manipulator owns the drag in progress, so the snapshot is taken once per
        /// drag. None means the next event starts a fresh snapshot.
        /// </summary>
        private enum DragTarget
        {
            None,
            Pose,
            Size
        }

        private readonly FiniteCylindricalClippingRegion _region;
        private ClippingRegionManipulatorContext _context;
        private DecorationManager _decorationManager;
        private CoordSystemManipulator _poseManipulator;
        private LengthDiameterManipulator _sizeManipulator;
        /// <summary>
        /// Origin given to the pose manipulator at its last reset; pose deltas are measured against
        /// it, not against the previous event.
        /// </summary>
        private Point3D _poseManipulatorOriginMeters;
        /// <summary>
        /// X direction from the last pose reset. The size manipulator uses it as its reference
        /// direction, so the pose reset must run before the size reset.
        /// </summary>
        private Direction _refDirection;
        private DragTarget _dragTarget = DragTarget.None;
        /// <summary>
        /// Snapshot of the displayed cylinder at drag start; every event in the drag is computed
        /// from it, so changes do not compound.
        /// </summary>
        private Vector3f _dragBaseStart;
        private Vector3f _dragBaseEnd;
        private float _dragBaseRadius;
        /// <summary>
        /// Used only by pose drags, which keep the cylinder length fixed while moving or turning
        /// it.
        /// </summary>
        private float _dragBaseLength;
        /// <summary>
        /// Uncommitted drag result; it counts only when all three values are set, otherwise the
        /// region itself is shown.
        /// </summary>
        private Vector3f? _previewStart;
        private Vector3f? _previewEnd;
        private float? _previewRadius;
        /// <summary>
        /// Raised while the manipulators are reset from code, so the events they fire during the
        /// reset are not handled as user drags.
        /// </summary>
        private bool _ignoreManipulatorEvents;

        public FiniteCylindricalClippingRegionManipulator(FiniteCylindricalClippingRegion region)
        {
            _region = region ?? throw new ArgumentNullException("region");
        }

        public ClippingRegion Region
        {
            get { return _region; }
        }

        /// <summary>
        /// The manipulator context is required, but Document may be null, in which case no
        /// decoration manager is taken and no wireframe is drawn. Existing manipulators are
        /// disposed first, so a repeated Attach builds fresh ones.
        /// </summary>
        public void Attach(ClippingRegionManipulatorContext context, ClippingRegion region)
        {
            FiniteCylindricalClippingRegion cylindricalRegion = region as FiniteCylindricalClippingRegion;
            if (cylindricalRegion == null || !ReferenceEquals(cylindricalRegion, _region))
            {
                throw new ArgumentException("Finite cylindrical region mismatch.", "region");
            }

            _context = context ?? throw new ArgumentNullException("context");
            // Applies the point cloud transformation before the region may be sized from the
            // render; any failure is ignored.
            try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }
            EnsureInitializedFromPointCloudBounds();

            DisposeManipulators();
            if (_context.Document != null)
            {
                _decorationManager = DecorationManager.GetManager(_context.Document);
            }

            EnsureManipulators();
            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
        }

        public void Detach()
        {
            DisposeManipulators();
            ClearWireframeDecorations();
            _decorationManager = null;
            _context = null;
        }

        /// <summary>
        /// Re-syncs manipulators and wireframe from the display state; if a drag preview is fully
        /// set, that preview is shown rather than the region.
        /// </summary>
        public void UpdateVisuals()
        {
            try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }
            ResetManipulatorsFromRegion();
            UpdateWireframeDecorations();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        public void Dispose()
        {
            Detach();
        }

        /// <summary>
        /// Only a region the factory reports as a placeholder is replaced, and only with the start,
        /// end and radius derived from the render. If the factory returns null, the placeholder
        /// values stay.
        /// </summary>
        private void EnsureInitializedFromPointCloudBounds()
        {
            if (!ClippingRegionFactory.IsPlaceholderFiniteCylindrical(_region))
            {
                return;
            }

            try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }
            FiniteCylindricalClippingRegion initialized = ClippingRegionFactory.CreateFiniteCylindricalFromRender(_context?.Render);
            if (initialized == null)
            {
                return;
            }

            _region.Start = initialized.Start;
            _region.End = initialized.End;
            _region.Radius = initialized.Radius;
        }

        /// <summary>
        /// Checks only the pose manipulator, so a second call is a no-op. If any setup step throws,
        /// both manipulators are disposed and left null; the reset methods then do nothing.
        /// </summary>
        private void EnsureManipulators()
        {
            if (_poseManipulator != null)
            {
                return;
            }

            try
            {
                _poseManipulator = new CoordSystemManipulator();
                // Pending and committed pose changes share one handler, with the flag selecting
                // pending or committed values.
                _poseManipulator.ModificationEnqueued += delegate { ApplyPoseModification(false); };
                _poseManipulator.ModificationCommited += delegate { ApplyPoseModification(true); };
                _poseManipulator.Visible = true;
                _poseManipulator.UseDynamicEditor = true;

                _sizeManipulator = new LengthDiameterManipulator();
                _sizeManipulator.ValueEnqueued += OnValueEnqueued;
                _sizeManipulator.ValueCommited += OnValueCommited;
                _sizeManipulator.Visible = true;
                _sizeManipulator.UseDynamicEditor = true;
                _sizeManipulator.EnableLength = true;
                _sizeManipulator.EnableDiameter = true;
                _sizeManipulator.VisibleLength = true;
                _sizeManipulator.VisibleDiameter = true;
                _sizeManipulator.ColorLength = Color.Gold;
                _sizeManipulator.ColorDiameter = Color.Gold;
            }
            catch
            {
                DisposeManipulators();
            }
        }

        /// <summary>
        /// Each dispose is guarded so that a failure in one manipulator does not stop cleanup. The
        /// drag target is also cleared, so a drag cut off here never resumes with a stale snapshot.
        /// </summary>
        private void DisposeManipulators()
        {
            if (_poseManipulator != null)
            {
                try { _poseManipulator.Dispose(); } catch { }
                _poseManipulator = null;
            }

            if (_sizeManipulator != null)
            {
                try
                {
                    _sizeManipulator.ValueEnqueued -= OnValueEnqueued;
                    _sizeManipulator.ValueCommited -= OnValueCommited;
                    _sizeManipulator.Dispose();
                }
                catch
                {
                }
                _sizeManipulator = null;
            }

            _dragTarget = DragTarget.None;
        }

        /// <summary>
        /// Moves the cylinder start by the manipulator's origin delta and points it along the
        /// manipulator's axis, keeping the snapshot length and radius. Example: region start
        /// (0,0,0), end (0,0,2), reset origin (0,0,0); the origin is dragged to (1,0,0) with the
        /// axis unchanged, giving delta (1,0,0), start (1,0,0) and end (1,0,2).
        /// </summary>
        private void ApplyPoseModification(bool commit)
        {
            if (_ignoreManipulatorEvents || _poseManipulator == null || _region == null)
            {
                return;
            }

            BeginPoseDrag();

            Point3D currentOriginMeters = commit ? _poseManipulator.GetCommitedOrigin() : _poseManipulator.GetPendingOrigin();
            // Without both origins no delta can be formed, so the event is dropped. The drag still
            // counts as started.
            if (currentOriginMeters == null || _poseManipulatorOriginMeters == null)
            {
                return;
            }

            Vector3f deltaMeters = new Vector3f(
                (float)(currentOriginMeters.X - _poseManipulatorOriginMeters.X),
                (float)(currentOriginMeters.Y - _poseManipulatorOriginMeters.Y),
                (float)(currentOriginMeters.Z - _poseManipulatorOriginMeters.Z));

            Vector3f movedStart = CylindricalClipManipulatorMath.Add(_dragBaseStart, deltaMeters);
            // Direction index 2 is read as the cylinder axis, matching the third direction passed
            // in ResetPoseManipulator. If it is missing, the snapshot axis is kept.
            Direction refDirection = commit ? _poseManipulator.GetCommitedDirection(2) : _poseManipulator.GetPendingDirection(2);
            Vector3f axis = refDirection != null
                ? CylindricalClipManipulatorMath.Normalize(new Vector3f((float)refDirection.X, (float)refDirection.Y, (float)refDirection.Z))
                : GetAxisDirection(_dragBaseStart, _dragBaseEnd);

            _previewStart = movedStart;
            _previewEnd = CylindricalClipManipulatorMath.Add(movedStart, CylindricalClipManipulatorMath.Scale(axis, _dragBaseLength));
            _previewRadius = _dragBaseRadius;
            NormalizePreviewState();
            UpdateWireframeDecorations();
            FinishPoseDrag(commit);
        }

        /// <summary>
        /// The preview is cleared before the snapshot, so the snapshot always comes from the
        /// region. An uncommitted size preview is discarded when a pose drag begins.
        /// </summary>
        private void BeginPoseDrag()
        {
            if (_dragTarget == DragTarget.Pose)
            {
                return;
            }

            ClearPreviewState();
            GetDisplayState(out _dragBaseStart, out _dragBaseEnd, out _dragBaseRadius);
            _dragBaseLength = CylindricalClipManipulatorMath.Length(CylindricalClipManipulatorMath.Subtract(_dragBaseEnd, _dragBaseStart));
            _dragTarget = DragTarget.Pose;
        }

        /// <summary>
        /// On commit the preview must be written to the region before it is cleared; the
        /// manipulators are then rebuilt from the region. Pending events only refresh the view.
        /// </summary>
        private void FinishPoseDrag(bool commit)
        {
            if (commit)
            {
                ApplyPreviewToRegion();
                _dragTarget = DragTarget.None;
                ClearPreviewState();
                ResetManipulatorsFromRegion();
                NotifyPreviewChanged();
                return;
            }

            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        /// <summary>
        /// The type of the event args decides whether the value is a length or a diameter; the
        /// value is in model units.
        /// </summary>
        private void OnValueEnqueued(object sender, LengthDiameterManipulator.ValueEnqueuedEventArgs e)
        {
            if (_ignoreManipulatorEvents)
            {
                return;
            }

            BeginSizeDrag();
            ApplyManipulatorValue(e.Value, e is LengthDiameterManipulator.LengthEnqueuedEventArgs, false);
        }

        private void OnValueCommited(object sender, LengthDiameterManipulator.ValueCommitedEventArgs e)
        {
            if (_ignoreManipulatorEvents)
            {
                return;
            }

            BeginSizeDrag();
            // A commit without a parameter is treated as zero. The normalizing step then stretches
            // the length to the minimum axis, and the radius is floored.
            double modelValue = e.Parameter != null ? e.Parameter.Value : 0.0;
            ApplyManipulatorValue(modelValue, e is LengthDiameterManipulator.LengthCommitedEventArgs, true);
        }

        /// <summary>
        /// Size drags need no stored length, because the new length comes straight from the
        /// manipulator value.
        /// </summary>
        private void BeginSizeDrag()
        {
            if (_dragTarget == DragTarget.Size)
            {
                return;
            }

            ClearPreviewState();
            GetDisplayState(out _dragBaseStart, out _dragBaseEnd, out _dragBaseRadius);
            _dragTarget = DragTarget.Size;
        }

        /// <summary>
        /// For a length, start and direction are kept and the end is placed at the converted length
        /// along the axis. Example: start (0,0,0), end (0,0,2), world length 5 gives end (0,0,5).
        /// For a diameter, the axis is kept and the radius is half the world diameter: 0.4 gives
        /// 0.2, floored at MinRadius.
        /// </summary>
        private void ApplyManipulatorValue(double modelValue, bool isLength, bool commit)
        {
            if (isLength)
            {
                float worldLength = (float)ClippingRegionManipulatorViewHelper.ConvertModelUnitsToWorld(modelValue, _context?.Document);
                Vector3f axis = GetAxisDirection(_dragBaseStart, _dragBaseEnd);
                _previewStart = _dragBaseStart;
                _previewEnd = CylindricalClipManipulatorMath.Add(_dragBaseStart, CylindricalClipManipulatorMath.Scale(axis, worldLength));
                _previewRadius = _dragBaseRadius;
            }
            else
            {
                float worldDiameter = (float)ClippingRegionManipulatorViewHelper.ConvertModelUnitsToWorld(modelValue, _context?.Document);
                _previewStart = _dragBaseStart;
                _previewEnd = _dragBaseEnd;
                _previewRadius = Math.Max(worldDiameter * 0.5f, CylindricalClipManipulatorMath.MinRadius);
            }

            NormalizePreviewState();
            UpdateWireframeDecorations();

            if (commit)
            {
                ApplyPreviewToRegion();
                FinishSizeDrag();
                NotifyPreviewChanged();
            }
            else
            {
                ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
            }
        }

        /// <summary>
        /// The preview is cleared before the reset so that the manipulators read the committed
        /// region rather than the preview.
        /// </summary>
        private void FinishSizeDrag()
        {
            _dragTarget = DragTarget.None;
            ClearPreviewState();
            ResetManipulatorsFromRegion();
        }

        private void ClearPreviewState()
        {
            _previewStart = null;
            _previewEnd = null;
            _previewRadius = null;
        }

        /// <summary>
        /// Keeps the preview from degenerating. An axis shorter than 1e-6 is stretched to 1e-6
        /// along the axis the drag started from, and the radius is floored at 1e-6. Does nothing
        /// unless all three preview values are set.
        /// </summary>
        private void NormalizePreviewState()
        {
            if (!_previewStart.HasValue || !_previewEnd.HasValue || !_previewRadius.HasValue)
            {
                return;
            }

            Vector3f start = _previewStart.Value;
            Vector3f end = _previewEnd.Value;
            if (CylindricalClipManipulatorMath.Length(CylindricalClipManipulatorMath.Subtract(end, start)) < CylindricalClipManipulatorMath.MinAxisLength)
            {
                // The fallback direction comes from the drag snapshot, since the collapsed preview
                // axis has no usable direction.
                Vector3f axis = GetAxisDirection(_dragBaseStart, _dragBaseEnd);
                end = CylindricalClipManipulatorMath.Add(start, CylindricalClipManipulatorMath.Scale(axis, CylindricalClipManipulatorMath.MinAxisLength));
            }

            _previewStart = start;
            _previewEnd = end;
            _previewRadius = Math.Max(_previewRadius.Value, CylindricalClipManipulatorMath.MinRadius);
        }

        /// <summary>
        /// Writes nothing unless the preview is complete, so a commit without a preview leaves the
        /// region unchanged.
        /// </summary>
        private void ApplyPreviewToRegion()
        {
            if (_region == null || !_previewStart.HasValue || !_previewEnd.HasValue || !_previewRadius.HasValue)
            {
                return;
            }

            _region.Start = _previewStart.Value;
            _region.End = _previewEnd.Value;
            _region.Radius = _previewRadius.Value;
        }

        /// <summary>
        /// A complete preview takes priority over the region; partial previews are ignored.
        /// </summary>
        private void GetDisplayState(out Vector3f start, out Vector3f end, out float radius)
        {
            if (_previewStart.HasValue && _previewEnd.HasValue && _previewRadius.HasValue)
            {
                start = _previewStart.Value;
                end = _previewEnd.Value;
                radius = _previewRadius.Value;
                return;
            }

            start = _region.Start;
            end = _region.End;
            radius = _region.Radius;
        }

        /// <summary>
        /// The pose reset runs before the size reset because the size reset reads the _refDirection
        /// that the pose reset sets.
        /// </summary>
        private void ResetManipulatorsFromRegion()
        {
            Vector3f start;
            Vector3f end;
            float radius;
            GetDisplayState(out start, out end, out radius);
            ResetPoseManipulator(start, end);
            ResetSizeManipulator(start, end, radius);
        }

        /// <summary>
        /// Builds the manipulator frame at the cylinder start with Z along the axis. Y is taken as
        /// axis × X instead of the basis Y output, so the frame follows that cross product.
        /// </summary>
        private void ResetPoseManipulator(Vector3f start, Vector3f end)
        {
            if (_poseManipulator == null)
            {
                return;
            }

            Vector3f axis = GetAxisDirection(start, end);
            Point3D origin = CylindricalClipManipulatorMath.ToPoint3D(start);
            Vector3f xAxis;
            Vector3f yAxis;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(axis, out xAxis, out yAxis);
            Direction xDirection = CylindricalClipManipulatorMath.ToDirection(xAxis);
            Direction yDirection = CylindricalClipManipulatorMath.ToDirection(CylindricalClipManipulatorMath.Cross(axis, xAxis));
            Direction zDirection = CylindricalClipManipulatorMath.ToDirection(axis);

            try
            {
                _ignoreManipulatorEvents = true;
                _poseManipulator.ResetCoordSystem(origin, xDirection, yDirection, zDirection);
            }
            catch
            {
            }
            finally
            {
                _ignoreManipulatorEvents = false;
            }

            // These are updated even if ResetCoordSystem threw, so later deltas are measured from
            // the intended origin.
            _poseManipulatorOriginMeters = origin;
            _refDirection = xDirection;
        }

        /// <summary>
        /// Length and diameter are converted from world to model units for display. The allowed
        /// ranges are set again on every reset, with lower bounds taken from world minimums.
        /// </summary>
        private void ResetSizeManipulator(Vector3f start, Vector3f end, float radius)
        {
            if (_sizeManipulator == null)
            {
                return;
            }

            Vector3f axis = GetAxisDirection(start, end);
            float worldLength = CylindricalClipManipulatorMath.Length(CylindricalClipManipulatorMath.Subtract(end, start));
            double modelLength = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(worldLength, _context?.Document);
            double modelDiameter = ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(2.0f * radius, _context?.Document);

            try
            {
                _ignoreManipulatorEvents = true;
                _sizeManipulator.Initalize(
                    new Axis(CylindricalClipManipulatorMath.ToPoint3D(start), CylindricalClipManipulatorMath.ToDirection(axis)),
                    _refDirection,
                    modelDiameter,
                    modelLength);
                _sizeManipulator.SetRangeLength(ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(CylindricalClipManipulatorMath.MinAxisLength, _context?.Document), double.MaxValue);
                // The diameter's lower bound is the literal world value 2e-6, converted to model
                // units like the other values.
                _sizeManipulator.SetRangeDiameter(ClippingRegionManipulatorViewHelper.ConvertWorldToModelUnits(2e-6f, _context?.Document), double.MaxValue);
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
        /// Unit direction from start to end. Its behaviour for coincident points depends on
        /// Normalize.
        /// </summary>
        private static Vector3f GetAxisDirection(Vector3f start, Vector3f end)
        {
            return CylindricalClipManipulatorMath.Normalize(CylindricalClipManipulatorMath.Subtract(end, start));
        }

        /// <summary>
        /// Only commits request a preview update from the context; pending drags only redraw
        /// decorations and the view.
        /// </summary>
        private void NotifyPreviewChanged()
        {
            _context?.RequestPreviewUpdate?.Invoke();
            ClippingRegionManipulatorViewHelper.ForceViewUpdate(_context?.Document);
        }

        /// <summary>
        /// All decorations are removed and the cylinder is redrawn from the display state, so a
        /// preview and the region are never drawn together.
        /// </summary>
        private void UpdateWireframeDecorations()
        {
            if (_decorationManager == null)
            {
                return;
            }

            Vector3f start;
            Vector3f end;
            float radius;
            GetDisplayState(out start, out end, out radius);

            ClearWireframeDecorations();

            DrawCylinderWireframe(start, end, radius);
        }

        /// <summary>
        /// Draws two rings of CircleSegments points at start and end with the same basis, so point
        /// i on both rings lies at the same angle. The modulo closes each ring back to its first
        /// point. Every sixth point is joined across in white to show the cylinder's length.
        /// </summary>
        private void DrawCylinderWireframe(Vector3f start, Vector3f end, float radius)
        {
            Vector3f axis = GetAxisDirection(start, end);
            Vector3f xAxis;
            Vector3f yAxis;
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(axis, out xAxis, out yAxis);

            FloatVector[] ringStart = new FloatVector[CylindricalClipManipulatorMath.CircleSegments];
            FloatVector[] ringEnd = new FloatVector[CylindricalClipManipulatorMath.CircleSegments];

            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i++)
            {
                float angle = (float)(2.0 * Math.PI * i / CylindricalClipManipulatorMath.CircleSegments);
                ringStart[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.PointOnCircle(start, xAxis, yAxis, radius, angle));
                ringEnd[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.PointOnCircle(end, xAxis, yAxis, radius, angle));
            }

            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i++)
            {
                int next = (i + 1) % CylindricalClipManipulatorMath.CircleSegments;
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, ringStart[i], ringStart[next], Color.Gold, 2f);
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, ringEnd[i], ringEnd[next], Color.Gold, 2f);
            }

            for (int i = 0; i < CylindricalClipManipulatorMath.CircleSegments; i += 6)
            {
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(_decorationManager, ringStart[i], ringEnd[i], Color.White);
            }
        }

        /// <summary>
        /// Failures while removing decorations are swallowed so that Detach and redraws continue.
        /// </summary>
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
    }
}
