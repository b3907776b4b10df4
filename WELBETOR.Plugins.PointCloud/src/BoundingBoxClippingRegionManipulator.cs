/*
 * Lets a user edit an axis-aligned bounding-box clipping region in a 3D view, using one
 * coordinate-system manipulator that moves the whole box and six translation manipulators that
 * resize it face by face. Attach seeds the region from the rendered point cloud while it is still
 * a placeholder, builds and places the manipulators, and draws twelve white decoration lines along
 * the box edges. During a drag, manipulator events turn a center and half extents captured at drag
 * start into preview minimum and maximum bounds, which the wireframe follows. Only a commit writes
 * the preview into the region, re-places the manipulators and asks the context for a preview
 * update. The _ignoreManipulatorEvents flag mutes events raised while the code repositions
 * manipulators itself.
 */
using System;
using WelbeTor.Plugins.PointCloud;
using System.Drawing;
using System.Linq;

namespace WELBETOR.Plugins.PointCloud
{
	internal sealed class BoundingBoxClippingRegionManipulator : IClippingRegionManipulator
	{
		/// <summary>
		/// Floor for a half extent during a face resize, so dragging a face inward past the center
		/// leaves a slab 2e-6 thick instead of an inverted box.
		/// </summary>
		private const double MinHalfExtent = 1e-06;

		/// <summary>
		/// Fixed at construction, and Attach rejects any other instance, so every edit lands on
		/// this object.
		/// </summary>
		private readonly BoundingBoxClippingRegion _region;
		private ClippingRegionManipulatorContext _context;
		private WelbeTor.Model.Model3D.Visual.DecorationManager _decorationManager;
		private WelbeTor.Model.Model3D.Visual.Manipulators.CoordSystemManipulator _centerManipulator;
		/// <summary>
		/// Origin the center manipulator was last reset to; ApplyCenterTranslation measures the
		/// drag offset against it, so it must follow every reset.
		/// </summary>
		private WelbeTor.Model.Model3D.Geometry.Point3D _centerManipulatorOriginMeters;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorNegativeX;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorPositiveX;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorNegativeY;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorPositiveY;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorNegativeZ;
		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator _faceManipulatorPositiveZ;

		/// <summary>
		/// Together with _activeFace, tells whether an event continues the current drag or starts a
		/// new one that needs a fresh drag base.
		/// </summary>
		private DragMode _dragMode;
		private BoxFace? _activeFace;
		/// <summary>
		/// Captured once per drag; each event applies the manipulator's whole offset from its last
		/// reset to this base, not to the previous event's result.
		/// </summary>
		private Vector3f _dragBaseCenter;
		private Vector3f _dragBaseHalfExtents;
		/// <summary>
		/// Both null when no preview exists; while set, they take precedence over the region for
		/// the wireframe and for manipulator placement.
		/// </summary>
		private Vector3f? _previewMinimum;
		private Vector3f? _previewMaximum;
		/// <summary>
		/// Set around manipulator resets so the events those calls raise are not handled as user
		/// drags.
		/// </summary>
		private bool _ignoreManipulatorEvents;

		public BoundingBoxClippingRegionManipulator(BoundingBoxClippingRegion region)
		{
			_region = region ?? throw new ArgumentNullException(nameof(region));
		}

		public ClippingRegion Region => _region;

		public void Attach(ClippingRegionManipulatorContext context, ClippingRegion region)
		{
			// The pattern match also rejects null, so a null or foreign region both end here.
			if (!(region is BoundingBoxClippingRegion boundingBoxRegion) || !ReferenceEquals(boundingBoxRegion, _region))
				throw new ArgumentException("Bounding box region mismatch.", nameof(region));

			_context = context ?? throw new ArgumentNullException(nameof(context));

			// Refresh the current point-cloud transform before reading render bounds.
			try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }

			// Bounds are seeded before manipulators are placed from them, and old manipulators are
			// disposed so a repeated Attach does not stack event handlers or keep stale drag
			// state.
			EnsureInitializedFromPointCloudBounds();
			DisposeManipulators();

			// Without a document there is no decoration manager, and UpdateWireframeDecorations
			// then draws nothing.
			if (_context.Document != null)
				_decorationManager = WelbeTor.Model.Model3D.Visual.DecorationManager.GetManager(_context.Document);

			EnsureManipulators();
			// Also normalizes the stored region, so Attach can rewrite inverted or flat bounds.
			ResetManipulatorsFromRegion();
			UpdateWireframeDecorations();
		}

		public void Detach()
		{
			// Context is cleared last, which turns later ForceViewUpdate and NotifyPreviewChanged
			// calls into no-ops; the region keeps its bounds.
			DisposeManipulators();
			ClearWireframeDecorations();
			_decorationManager = null;
			_context = null;
		}

		public void UpdateVisuals()
		{
			// If transform was just applied, refresh the render/bounds and realign manipulators.
			try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }
			// If a drag preview is pending, manipulators and wireframe follow the preview rather
			// than the region.
			ResetManipulatorsFromRegion();
			UpdateWireframeDecorations();
			ForceViewUpdate();
		}

		public void Dispose()
		{
			Detach();
		}

		private void EnsureInitializedFromPointCloudBounds()
		{
			// A region the factory no longer sees as a placeholder keeps its bounds; if the render
			// yields no box, the region stays a placeholder and a later Attach tries again.
			if (!ClippingRegionFactory.IsPlaceholderBoundingBox(_region))
				return;

			// Only refresh the model-space box from the current point-cloud transform
			// while the region is still undefined.
			try { _context?.PointCloudObject?.ApplyTransformation(); } catch { }

			var fromRender = ClippingRegionFactory.CreateBoundingBoxFromRender(_context?.Render);
			if (fromRender == null)
				return;

			_region.Minimum = fromRender.Minimum;
			_region.Maximum = fromRender.Maximum;
		}

		private void EnsureManipulators()
		{
			// Idempotent: once the center manipulator exists, the whole set is assumed built.
			if (_centerManipulator != null)
				return;

			try
			{
				_centerManipulator = new WelbeTor.Model.Model3D.Visual.Manipulators.CoordSystemManipulator();
				_centerManipulator.ModificationEnqueued += CenterManipulator_ModificationEnqueued;
				_centerManipulator.ModificationCommited += CenterManipulator_ModificationCommited;

				_faceManipulatorNegativeX = CreateFaceManipulator(BoxFace.NegativeX);
				_faceManipulatorPositiveX = CreateFaceManipulator(BoxFace.PositiveX);
				_faceManipulatorNegativeY = CreateFaceManipulator(BoxFace.NegativeY);
				_faceManipulatorPositiveY = CreateFaceManipulator(BoxFace.PositiveY);
				_faceManipulatorNegativeZ = CreateFaceManipulator(BoxFace.NegativeZ);
				_faceManipulatorPositiveZ = CreateFaceManipulator(BoxFace.PositiveZ);

				ConfigureCenterManipulator(_centerManipulator);
			}
			catch
			{
				// Any failure tears down every manipulator, so none is left half-built.
				DisposeManipulators();
			}
		}

		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator CreateFaceManipulator(BoxFace face)
		{
			var manipulator = new WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator();
			// Each lambda captures its face, letting one pair of handlers serve all six
			// manipulators.
			manipulator.OffsetEnqueued += (sender, args) => FaceManipulator_OffsetEnqueued(face, commit: false);
			manipulator.OffsetCommited += (sender, args) => FaceManipulator_OffsetCommited(face);
			return manipulator;
		}

		/// <summary>
		/// Setter failures are ignored; the manipulator is still used unconfigured.
		/// </summary>
		private void ConfigureCenterManipulator(WelbeTor.Model.Model3D.Visual.Manipulators.Manipulator manipulator)
		{
			if (manipulator == null)
				return;

			try
			{
				manipulator.Visible = true;
				manipulator.UseDynamicEditor = true;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs on every ResetFaceManipulator call rather than at creation, so the styling is
		/// reapplied each time the faces are re-placed.
		/// </summary>
		private void ConfigureFaceManipulator(WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator manipulator)
		{
			if (manipulator == null)
				return;

			try
			{
				manipulator.Visible = true;
				manipulator.UseDynamicEditor = true;
				manipulator.Color = Color.Gold;
				manipulator.IsModelSized = false;
			}
			catch
			{
			}
		}

		private void DisposeManipulators()
		{
			DisposeCenterManipulator();
			DisposeFaceManipulator(ref _faceManipulatorNegativeX, BoxFace.NegativeX);
			DisposeFaceManipulator(ref _faceManipulatorPositiveX, BoxFace.PositiveX);
			DisposeFaceManipulator(ref _faceManipulatorNegativeY, BoxFace.NegativeY);
			DisposeFaceManipulator(ref _faceManipulatorPositiveY, BoxFace.PositiveY);
			DisposeFaceManipulator(ref _faceManipulatorNegativeZ, BoxFace.NegativeZ);
			DisposeFaceManipulator(ref _faceManipulatorPositiveZ, BoxFace.PositiveZ);

			// Clearing the mode makes the next manipulator event start a new drag base instead of
			// continuing an interrupted one.
			_dragMode = DragMode.None;
			_activeFace = null;
		}

		private void DisposeCenterManipulator()
		{
			if (_centerManipulator == null)
				return;

			// Handlers are removed before Dispose so events raised during or after disposal do not
			// reach this instance.
			_centerManipulator.ModificationEnqueued -= CenterManipulator_ModificationEnqueued;
			_centerManipulator.ModificationCommited -= CenterManipulator_ModificationCommited;

			try { _centerManipulator.Dispose(); } catch { }
			_centerManipulator = null;
		}

		/// <summary>
		/// Taken by ref so the field itself is nulled and later null checks see the manipulator as
		/// gone.
		/// </summary>
		private void DisposeFaceManipulator(
			ref WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator manipulator,
			BoxFace face)
		{
			if (manipulator == null)
				return;

			try { manipulator.Dispose(); } catch { }
			manipulator = null;
		}

		private void CenterManipulator_ModificationEnqueued(object sender, WelbeTor.Model.Model3D.Visual.Manipulators.ModificationEnqueuedEventArgs args) => ApplyCenterTranslation(commit: false);
		private void CenterManipulator_ModificationCommited(object sender, WelbeTor.Model.Model3D.Visual.Manipulators.ModificationCommitedEventArgs args) => ApplyCenterTranslation(commit: true);

		private void FaceManipulator_OffsetEnqueued(BoxFace face, bool commit) => ApplyFaceResize(face, commit);
		private void FaceManipulator_OffsetCommited(BoxFace face) => ApplyFaceResize(face, commit: true);

		/// <summary>
		/// Example: with a box centered at (0,0,0) with half extents (1,1,1) and a manipulator
		/// reset to (0,0,0), a pending origin of (0.5,0,0) gives delta 0.5 and a preview from
		/// (-0.5,-1,-1) to (1.5,1,1).
		/// </summary>
		private void ApplyCenterTranslation(bool commit)
		{
			if (_ignoreManipulatorEvents || _centerManipulator == null || _region == null)
				return;

			BeginCenterDrag();

			var origin = commit ? _centerManipulator.GetCommitedOrigin() : _centerManipulator.GetPendingOrigin();
			// BeginCenterDrag has already run here, so an event without an origin still starts the
			// drag.
			if (origin == null || _centerManipulatorOriginMeters == null)
				return;

			var deltaMeters = new WelbeTor.Model.Model3D.Geometry.Point3D(
				origin.X - _centerManipulatorOriginMeters.X,
				origin.Y - _centerManipulatorOriginMeters.Y,
				origin.Z - _centerManipulatorOriginMeters.Z);

			var newCenter = new Vector3f(
				_dragBaseCenter.X + (float)deltaMeters.X,
				_dragBaseCenter.Y + (float)deltaMeters.Y,
				_dragBaseCenter.Z + (float)deltaMeters.Z);

			SetPreviewBounds(newCenter, _dragBaseHalfExtents);
			UpdateWireframeDecorations();

			// Order matters: the preview is copied before EndDrag clears it, and the manipulators
			// are re-placed after it so they read the new region and not the stale preview.
			if (commit)
			{
				ApplyPreviewBoundsToRegion();
				EndDrag();
				ResetManipulatorsFromRegion();
				NotifyPreviewChanged();
			}
			else
			{
				ForceViewUpdate();
			}
		}

		/// <summary>
		/// The face's offset is added to the half extent on its axis while the center stays fixed,
		/// so both opposite faces move. Example: half X 2 and offset 0.5 give half 2.5, growing the
		/// box by 0.5 at each X end; an offset of -3 clamps to 1e-6.
		/// </summary>
		private void ApplyFaceResize(BoxFace face, bool commit)
		{
			if (_ignoreManipulatorEvents)
				return;

			var manipulator = GetFaceManipulator(face);
			if (manipulator == null || _region == null)
				return;

			BeginFaceDrag(face, manipulator);

			// TranslationManipulator keeps its own offset; do not re-reset it during drag.
			var offsetMeters = commit ? manipulator.GetCommitedOffset() : manipulator.GetPendingOffset();
			// Example: an offset of 500 with a unit coefficient of 0.001 gives a delta of 0.5;
			// without a document or unit the coefficient is 1.
			float delta = (float)ConvertModelUnitsToWorld(offsetMeters);

			var halfExtents = _dragBaseHalfExtents;
			switch (face)
			{
				case BoxFace.NegativeX: case BoxFace.PositiveX:
					halfExtents.X = (float)Math.Max(_dragBaseHalfExtents.X + delta, MinHalfExtent); break;
				case BoxFace.NegativeY: case BoxFace.PositiveY:
					halfExtents.Y = (float)Math.Max(_dragBaseHalfExtents.Y + delta, MinHalfExtent); break;
				case BoxFace.NegativeZ: case BoxFace.PositiveZ:
					halfExtents.Z = (float)Math.Max(_dragBaseHalfExtents.Z + delta, MinHalfExtent); break;
			}

			SetPreviewBounds(_dragBaseCenter, halfExtents);
			UpdateWireframeDecorations();

			if (commit)
			{
				ApplyPreviewBoundsToRegion();
				EndDrag();
				ResetManipulatorsFromRegion();
				NotifyPreviewChanged();
			}
			else
			{
				ForceViewUpdate();
			}
		}

		private void BeginCenterDrag()
		{
			// Repeated events of one center drag keep their base; switching from a face drag
			// starts a new one.
			if (_dragMode == DragMode.Center)
				return;

			// Because the preview is cleared first, the drag base always comes from the committed
			// region; an uncommitted preview from another drag is discarded.
			ClearPreviewBounds();
			GetCenterAndHalfExtentsFromDragBase(out var center, out var half);
			_dragBaseCenter = center;
			_dragBaseHalfExtents = half;

			_dragMode = DragMode.Center;
			_activeFace = null;
		}

		private void BeginFaceDrag(BoxFace face, WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator manipulator)
		{
			if (_dragMode == DragMode.Face && _activeFace == face)
				return;

			ClearPreviewBounds();
			GetCenterAndHalfExtentsFromDragBase(out var center, out var half);
			_dragBaseCenter = center;
			_dragBaseHalfExtents = half;

			_dragMode = DragMode.Face;
			_activeFace = face;

			// Reset the newly grabbed face manipulator to its true zero offset before
			// it starts accumulating the next drag delta. The axis itself must remain unchanged
			// so the manipulator still focuses the selected bounding-box face.
			try
			{
				// The flag stops this reset from re-entering ApplyFaceResize through the
				// manipulator's own offset events.
				_ignoreManipulatorEvents = true;
				manipulator?.ResetOffset(0.0);
			}
			catch
			{
			}
			finally
			{
				_ignoreManipulatorEvents = false;
			}
		}

		private void EndDrag()
		{
			_dragMode = DragMode.None;
			_activeFace = null;
			ClearPreviewBounds();
		}

		private void ClearPreviewBounds()
		{
			_previewMinimum = null;
			_previewMaximum = null;
		}

		/// <summary>
		/// The preview takes precedence over the region when both exist.
		/// </summary>
		private void GetCenterAndHalfExtentsFromDragBase(out Vector3f center, out Vector3f halfExtents)
		{
			if (TryGetPreviewBounds(out var previewMin, out var previewMax))
			{
				GetCenterAndHalfExtents(previewMin, previewMax, out center, out halfExtents);
				return;
			}

			GetGlobalBoundsFromRegion(out var minimum, out var maximum);
			GetCenterAndHalfExtents(minimum, maximum, out center, out halfExtents);
		}

		private bool TryGetPreviewBounds(out Vector3f minimum, out Vector3f maximum)
		{
			if (_previewMinimum.HasValue && _previewMaximum.HasValue)
			{
				minimum = _previewMinimum.Value;
				maximum = _previewMaximum.Value;
				return true;
			}

			minimum = default(Vector3f);
			maximum = default(Vector3f);
			return false;
		}

		/// <summary>
		/// Sorts each axis and forces a width of at least 2e-6. Example: X from 3 to 1 becomes 1 to
		/// 3; X from 1 to 1 becomes 1 to 1.000002.
		/// </summary>
		private static void NormalizePreviewBounds(ref Vector3f minimum, ref Vector3f maximum)
		{
			float minX = Math.Min(minimum.X, maximum.X);
			float minY = Math.Min(minimum.Y, maximum.Y);
			float minZ = Math.Min(minimum.Z, maximum.Z);

			float maxX = Math.Max(minimum.X, maximum.X);
			float maxY = Math.Max(minimum.Y, maximum.Y);
			float maxZ = Math.Max(minimum.Z, maximum.Z);

			if (maxX - minX < 2e-06) maxX = minX + 2e-06f;
			if (maxY - minY < 2e-06) maxY = minY + 2e-06f;
			if (maxZ - minZ < 2e-06) maxZ = minZ + 2e-06f;

			minimum = new Vector3f(minX, minY, minZ);
			maximum = new Vector3f(maxX, maxY, maxZ);
		}

		/// <summary>
		/// The box is stored as corners, so a center drag and a face drag share one preview
		/// representation.
		/// </summary>
		private void SetPreviewBounds(Vector3f center, Vector3f halfExtents)
		{
			var min = new Vector3f(center.X - halfExtents.X, center.Y - halfExtents.Y, center.Z - halfExtents.Z);
			var max = new Vector3f(center.X + halfExtents.X, center.Y + halfExtents.Y, center.Z + halfExtents.Z);
			NormalizePreviewBounds(ref min, ref max);
			_previewMinimum = min;
			_previewMaximum = max;
		}

		private void ApplyPreviewBoundsToRegion()
		{
			// Without a complete preview the region is left unchanged.
			if (_region == null || !_previewMinimum.HasValue || !_previewMaximum.HasValue)
				return;

			_region.Minimum = _previewMinimum.Value;
			_region.Maximum = _previewMaximum.Value;
		}

		private void GetGlobalBoundsFromRegion(out Vector3f minimum, out Vector3f maximum)
		{
			minimum = _region.Minimum;
			maximum = _region.Maximum;
		}

		private bool TryGetDisplayBounds(out Vector3f minimum, out Vector3f maximum)
		{
			// Falls back from the preview to the committed region; returns false only when neither
			// exists.
			if (TryGetPreviewBounds(out minimum, out maximum))
				return true;

			if (_region == null)
			{
				minimum = default(Vector3f);
				maximum = default(Vector3f);
				return false;
			}

			GetGlobalBoundsFromRegion(out minimum, out maximum);
			return true;
		}

		private void NotifyPreviewChanged()
		{
			// Only a commit reaches here, so the context's preview is refreshed once per finished
			// drag, not on every pending event.
			_context?.RequestPreviewUpdate?.Invoke();
			ForceViewUpdate();
		}

		private void ResetManipulatorsFromRegion()
		{
			if (_region == null)
				return;

			// Rewrites the stored region in place even when nothing is being dragged.
			NormalizeRegionBounds(_region);

			if (!TryGetDisplayBounds(out var minimum, out var maximum))
				return;

			GetCenterAndHalfExtents(minimum, maximum, out var center, out var halfExtents);

			ResetCenterManipulator(center);
			ResetFaceManipulator(_faceManipulatorNegativeX, BoxFace.NegativeX, minimum, maximum);
			ResetFaceManipulator(_faceManipulatorPositiveX, BoxFace.PositiveX, minimum, maximum);
			ResetFaceManipulator(_faceManipulatorNegativeY, BoxFace.NegativeY, minimum, maximum);
			ResetFaceManipulator(_faceManipulatorPositiveY, BoxFace.PositiveY, minimum, maximum);
			ResetFaceManipulator(_faceManipulatorNegativeZ, BoxFace.NegativeZ, minimum, maximum);
			ResetFaceManipulator(_faceManipulatorPositiveZ, BoxFace.PositiveZ, minimum, maximum);
		}

		private void ResetCenterManipulator(Vector3f center)
		{
			if (_centerManipulator == null)
				return;

			// The center manipulator always uses the world axes, so the box stays axis-aligned
			// when moved.
			var originMeters = new WelbeTor.Model.Model3D.Geometry.Point3D(center.X, center.Y, center.Z);
			var dirX = new WelbeTor.Model.Model3D.Geometry.Direction(1.0, 0.0, 0.0);
			var dirY = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, 1.0, 0.0);
			var dirZ = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, 0.0, 1.0);

			try
			{
				_ignoreManipulatorEvents = true;
				_centerManipulator.ResetCoordSystem(originMeters, dirX, dirY, dirZ);
			}
			catch
			{
			}
			finally
			{
				_ignoreManipulatorEvents = false;
			}

			// Recorded even if ResetCoordSystem threw, so later deltas are measured from the box
			// center.
			_centerManipulatorOriginMeters = originMeters;

			ConfigureCenterManipulator(_centerManipulator);
		}

		private void ResetFaceManipulator(
			WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator manipulator,
			BoxFace face,
			Vector3f minimum,
			Vector3f maximum)
		{
			if (manipulator == null)
				return;

			ConfigureFaceManipulator(manipulator);

			// The axis is rebuilt from the displayed bounds, then the offset is zeroed, so the
			// next drag measures from the current face position.
			var axis = CreateFaceAxis(face, minimum, maximum);
			try
			{
				_ignoreManipulatorEvents = true;
				manipulator.SetAxis(axis);
				manipulator.ResetOffset(0.0);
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
		/// Places the axis at the middle of the face and points it along the face's outward normal.
		/// Example: with min (0,0,0) and max (2,4,6), PositiveY gets origin (1,4,3) and direction
		/// (0,1,0).
		/// </summary>
		private static WelbeTor.Model.Model3D.Geometry.Axis CreateFaceAxis(
			BoxFace face,
			Vector3f minimum,
			Vector3f maximum)
		{
			float centerY = (minimum.Y + maximum.Y) * 0.5f;
			float centerZ = (minimum.Z + maximum.Z) * 0.5f;
			float centerX = (minimum.X + maximum.X) * 0.5f;

			WelbeTor.Model.Model3D.Geometry.Point3D origin;
			WelbeTor.Model.Model3D.Geometry.Direction direction;

			switch (face)
			{
				case BoxFace.NegativeX:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(minimum.X, centerY, centerZ);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(-1.0, 0.0, 0.0);
					break;

				case BoxFace.PositiveX:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(maximum.X, centerY, centerZ);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(1.0, 0.0, 0.0);
					break;

				case BoxFace.NegativeY:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(centerX, minimum.Y, centerZ);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, -1.0, 0.0);
					break;

				case BoxFace.PositiveY:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(centerX, maximum.Y, centerZ);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, 1.0, 0.0);
					break;

				case BoxFace.NegativeZ:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(centerX, centerY, minimum.Z);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, 0.0, -1.0);
					break;

				// Only PositiveZ reaches this branch.
				default:
					origin = new WelbeTor.Model.Model3D.Geometry.Point3D(centerX, centerY, maximum.Z);
					direction = new WelbeTor.Model.Model3D.Geometry.Direction(0.0, 0.0, 1.0);
					break;
			}

			return new WelbeTor.Model.Model3D.Geometry.Axis(origin, direction);
		}

		private WelbeTor.Model.Model3D.Visual.Manipulators.TranslationManipulator GetFaceManipulator(BoxFace face)
		{
			switch (face)
			{
				case BoxFace.NegativeX: return _faceManipulatorNegativeX;
				case BoxFace.PositiveX: return _faceManipulatorPositiveX;
				case BoxFace.NegativeY: return _faceManipulatorNegativeY;
				case BoxFace.PositiveY: return _faceManipulatorPositiveY;
				case BoxFace.NegativeZ: return _faceManipulatorNegativeZ;
				// Only PositiveZ reaches this branch.
				default: return _faceManipulatorPositiveZ;
			}
		}

		/// <summary>
		/// Example: min (0,0,0) and max (2,0,4) give center (1,0,2) and half extents (1,1e-6,2);
		/// the floor keeps a flat axis from having a zero half extent.
		/// </summary>
		private static void GetCenterAndHalfExtents(
			Vector3f minimum,
			Vector3f maximum,
			out Vector3f center,
			out Vector3f halfExtents)
		{
			center = new Vector3f((minimum.X + maximum.X) * 0.5f, (minimum.Y + maximum.Y) * 0.5f, (minimum.Z + maximum.Z) * 0.5f);
			halfExtents = new Vector3f(Math.Max((maximum.X - minimum.X) * 0.5f, 1e-06f), Math.Max((maximum.Y - minimum.Y) * 0.5f, 1e-06f), Math.Max((maximum.Z - minimum.Z) * 0.5f, 1e-06f));
		}

		/// <summary>
		/// Same sorting and 2e-6 minimum width as NormalizePreviewBounds, written back into the
		/// region.
		/// </summary>
		private static void NormalizeRegionBounds(BoundingBoxClippingRegion region)
		{
			if (region == null)
				return;

			float minX = Math.Min(region.Minimum.X, region.Maximum.X);
			float minY = Math.Min(region.Minimum.Y, region.Maximum.Y);
			float minZ = Math.Min(region.Minimum.Z, region.Maximum.Z);

			float maxX = Math.Max(region.Minimum.X, region.Maximum.X);
			float maxY = Math.Max(region.Minimum.Y, region.Maximum.Y);
			float maxZ = Math.Max(region.Minimum.Z, region.Maximum.Z);

			if (maxX - minX < 2e-06) maxX = minX + 2e-06f;
			if (maxY - minY < 2e-06) maxY = minY + 2e-06f;
			if (maxZ - minZ < 2e-06) maxZ = minZ + 2e-06f;

			region.Minimum = new Vector3f(minX, minY, minZ);
			region.Maximum = new Vector3f(maxX, maxY, maxZ);
		}

		// Decoration wireframe box

		private void UpdateWireframeDecorations()
		{
			// Without a decoration manager or displayable bounds, the old lines are left as they
			// are.
			if (_decorationManager == null || !TryGetDisplayBounds(out var minimum, out var maximum))
				return;
			// All decorations are cleared before redrawing, so repeated updates during a drag do
			// not pile up lines.
			ClearWireframeDecorations();

			// Each digit marks one axis in x, y, z order: 0 takes the minimum coordinate and 1 the
			// maximum.
			var v000 = ToFloatVector(minimum);
			var v100 = ToFloatVector(new Vector3f(maximum.X, minimum.Y, minimum.Z));
			var v010 = ToFloatVector(new Vector3f(minimum.X, maximum.Y, minimum.Z));
			var v110 = ToFloatVector(new Vector3f(maximum.X, maximum.Y, minimum.Z));
			var v001 = ToFloatVector(new Vector3f(minimum.X, minimum.Y, maximum.Z));
			var v101 = ToFloatVector(new Vector3f(maximum.X, minimum.Y, maximum.Z));
			var v011 = ToFloatVector(new Vector3f(minimum.X, maximum.Y, maximum.Z));
			var v111 = ToFloatVector(maximum);

			// The four edges of the face at minimum Z.
			CreateWireframeLine(v000, v100);
			CreateWireframeLine(v100, v110);
			CreateWireframeLine(v110, v010);
			CreateWireframeLine(v010, v000);
			// The four edges of the face at maximum Z.
			CreateWireframeLine(v001, v101);
			CreateWireframeLine(v101, v111);
			CreateWireframeLine(v111, v011);
			CreateWireframeLine(v011, v001);
			// The four edges joining the two Z faces.
			CreateWireframeLine(v000, v001);
			CreateWireframeLine(v100, v101);
			CreateWireframeLine(v110, v111);
			CreateWireframeLine(v010, v011);
		}

		private void CreateWireframeLine(WelbeTor.Model.Model3D.FloatVector start, WelbeTor.Model.Model3D.FloatVector end)
		{
			// A fresh GUID gives each line a unique name, since every update recreates all twelve.
			var line = new WelbeTor.Model.Model3D.Visual.DecorationLine($"BB_Clip_{Guid.NewGuid():N}", start, end) { Color = Color.White };
			_decorationManager.AddDecoration(line);
		}

		private void ClearWireframeDecorations()
		{
			// Failures are ignored, so Detach and each redraw continue even if removal fails.
			try { _decorationManager?.RemoveAllDecorations(); } catch { }
		}

		private double ConvertModelUnitsToWorld(double valueInModelUnits)
		{
			return valueInModelUnits * GetLinearUnitCoefficient();
		}

		/// <summary>
		/// Falls back to 1 whenever the document, its properties or its linear unit is missing.
		/// </summary>
		private double GetLinearUnitCoefficient() => _context?.Document?.Properties?.LinearUnit?.CoefficientToBase ?? 1.0;

		private static WelbeTor.Model.Model3D.FloatVector ToFloatVector(Vector3f point) => new WelbeTor.Model.Model3D.FloatVector(point.X, point.Y, point.Z);

		private void ForceViewUpdate()
		{
			// Without a document there is nothing to redraw; each step below has its own catch so
			// one failure does not skip the rest.
			if (_context?.Document == null)
				return;

			try
			{
				_context.Document.Redraw();

				foreach (var view3D in _context.Document.Views.OfType<WelbeTor.Model.Model3D.View3D>())
				{
					try
					{
						// GetMethod by name finds public members only; a missing method yields
						// null and is skipped, while an overloaded name or a method that needs
						// arguments throws and is caught.
						var updateMethod = view3D.GetType().GetMethod("Update");
						updateMethod?.Invoke(view3D, null);
					}
					catch { }

					try
					{
						var refreshMethod = view3D.GetType().GetMethod("Refresh");
						refreshMethod?.Invoke(view3D, null);
					}
					catch { }

					try
					{
						// FromHandle returns null when the handle does not belong to a Windows
						// Forms control, and the refresh is then skipped.
						if (view3D.HWnd != IntPtr.Zero)
							System.Windows.Forms.Control.FromHandle(view3D.HWnd)?.Refresh();
					}
					catch { }
				}
			}
			catch { }
		}

		/// <summary>
		/// Negative faces sit at the minimum coordinate of their axis and positive faces at the
		/// maximum, as CreateFaceAxis places them.
		/// </summary>
		private enum BoxFace
		{
			NegativeX,
			PositiveX,
			NegativeY,
			PositiveY,
			NegativeZ,
			PositiveZ
		}
		private enum DragMode
		{
			/// <summary>
			/// Between drags; set by DisposeManipulators and EndDrag.
			/// </summary>
			None,
			Center,
			Face
		}
	}
}
