/*
 * Runs a two-click placement of a circular clipping region in a 3D view and draws a gold wireframe
 * preview of it as world-space decorations. Attach checks the region and sets the starting step
 * from the region's current radius. It also installs a message filter on the view window so that
 * mouse moves reach the manipulator. Mouse-downs pass through OnViewClick, which dispatches on
 * _placementStep: the first click records a preview center, and the second commits a radius after
 * validation. Viewport, view-projection and world-units-per-pixel are cached in fields that later
 * steps read, and Detach must run to remove the filter and decorations.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.AcisControl;
using WelbeTor.Model.Model3D.Visual;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Circular clipping region with click-to-place: first click sets center, second sets radius.
    /// </summary>
    internal sealed class CircularClippingRegionManipulator : IClippingRegionManipulator, IClippingRegionScreenInputHandler
    {
        /// <summary>
        /// Minimum radius in render-space pixels. It also serves as the threshold below which a
        /// region counts as unplaced and as the margin allowed around the viewport when the center
        /// is validated.
        /// </summary>
        private const float MinRadius = 4f;
        /// <summary>
        /// Length in pixels of each arm of the center cross, measured from the center.
        /// GetCenterMarkerWorldSize turns it into world units.
        /// </summary>
        private const float CenterMarkerPixels = 10f;
        /// <summary>
        /// Segment count of the circle polyline, so consecutive points are 360/24 = 15 degrees
        /// apart.
        /// </summary>
        private const int CirclePointCount = 24;

        private readonly CircularClippingRegion _region;
        private ClippingRegionManipulatorContext _context;
        private DecorationManager _decorationManager;
        private ViewMouseFilter _mouseFilter;

        /// <summary>
        /// Enum default is NeedCenter, so a new instance stays in that step until
        /// InitializePlacementState has a render and a view to inspect.
        /// </summary>
        private PlacementStep _placementStep;
        /// <summary>
        /// Preview center and radius are in render-space pixels and exist only while placement is
        /// in progress. ApplyPreviewToRegion clears them once they are copied into _region.
        /// </summary>
        private Vector2f? _previewCenter;
        private float? _previewRadius;
        /// <summary>
        /// Cached screen context; its values are only used where _hasScreenContext is true.
        /// </summary>
        private Viewport _screenViewport;
        private Matrix4f _screenViewProjection;
        private bool _hasScreenContext;
        /// <summary>
        /// World units per render pixel measured at the current center, or null when the
        /// measurement failed. It scales pixel sizes into world sizes for drawing.
        /// </summary>
        private float? _worldUnitsPerPixel;
        /// <summary>
        /// Last radius edge in render space; it gives the direction used when a pixel radius is
        /// measured in world space.
        /// </summary>
        private Vector2f? _lastRadiusEdgeScreen;
        /// <summary>
        /// World point resolved under the center click. While set, the wireframe is centered here
        /// instead of re-projecting the screen center.
        /// </summary>
        private Vector3f? _worldCenterAnchor;
        /// <summary>
        /// Environment.TickCount when NeedRadius began, used to ignore a duplicate mouse-down.
        /// </summary>
        private int _enteredNeedRadiusTick;

        public CircularClippingRegionManipulator(CircularClippingRegion region)
        {
            _region = region ?? throw new ArgumentNullException(nameof(region));
        }

        public ClippingRegion Region => _region;

        /// <summary>
        /// True in both NeedCenter and NeedRadius.
        /// </summary>
        internal bool IsPlacementInProgress => _placementStep != PlacementStep.Placed;

        internal CircularPlacementPhase PlacementPhase
        {
            get
            {
                switch (_placementStep)
                {
                    case PlacementStep.NeedCenter:
                        return CircularPlacementPhase.NeedCenter;
                    case PlacementStep.NeedRadius:
                        return CircularPlacementPhase.NeedRadius;
                    default:
                        return CircularPlacementPhase.Placed;
                }
            }
        }

        /// <summary>
        /// The region must be the same instance given to the constructor. The context is stored
        /// before InitializePlacementState, which needs its render and active view. The decoration
        /// manager is fetched before UpdateWireframeDecorations, which draws nothing without one,
        /// so a context with no document gets no wireframe.
        /// </summary>
        public void Attach(ClippingRegionManipulatorContext context, ClippingRegion region)
        {
            var circular = region as CircularClippingRegion;
            if (circular == null || !ReferenceEquals(circular, _region))
                throw new ArgumentException("Circular region mismatch.", nameof(region));

            _context = context ?? throw new ArgumentNullException(nameof(context));
            InitializePlacementState();

            if (_context.Document != null)
                _decorationManager = DecorationManager.GetManager(_context.Document);

            SubscribeToView(_context.ActiveView);
            UpdateWireframeDecorations();
            // Only a committed region asks the host for a preview and redraw here; during
            // placement ApplyLivePreview does that.
            if (_placementStep == PlacementStep.Placed)
                NotifyPreviewChanged();
        }

        /// <summary>
        /// Decorations are cleared while _decorationManager is still set, because
        /// ClearWireframeDecorations goes through it; the context is dropped last.
        /// </summary>
        public void Detach()
        {
            UnsubscribeFromView();
            ClearWireframeDecorations();
            ClearPreviewState();
            _decorationManager = null;
            _context = null;
        }

        /// <summary>
        /// Mid-placement with a center already chosen, InitializePlacementState keeps the step and
        /// preview, so a refresh does not lose the first click.
        /// </summary>
        public void UpdateVisuals()
        {
            InitializePlacementState();
            UpdateWireframeDecorations();
            if (_placementStep == PlacementStep.Placed)
                NotifyPreviewChanged();
        }

        public void Dispose()
        {
            Detach();
        }

        /// <summary>
        /// Returns true when the click was consumed. ActiveView is reassigned because IsSameView
        /// also accepts a different object with the same view ID.
        /// </summary>
        public bool HandleViewMouseDown(View3D view, int x, int y)
        {
            if (_context == null || view == null || !IsSameView(view))
                return false;

            _context.ActiveView = view;
            return OnViewClick(x, y);
        }

        /// <summary>
        /// Moves are consumed only while waiting for the radius; in the other steps the host keeps
        /// handling them.
        /// </summary>
        public bool HandleViewMouseMove(View3D view, int x, int y)
        {
            if (_context == null || view == null || !IsSameView(view) || _placementStep != PlacementStep.NeedRadius)
                return false;

            _context.ActiveView = view;
            OnViewMouseMove(x, y);
            return true;
        }

        /// <summary>
        /// Placement is driven by mouse-down alone, so mouse-up is never consumed.
        /// </summary>
        public bool HandleViewMouseUp(View3D view, int x, int y)
        {
            return false;
        }

        /// <summary>
        /// Without a render or an active view, nothing changes. A placeholder region or one with a
        /// radius under MinRadius restarts at NeedCenter; any other region is treated as placed,
        /// its screen regions are synced, and the scale is measured at its center. NeedRadius
        /// without a preview center falls through to these checks.
        /// </summary>
        private void InitializePlacementState()
        {
            if (_context?.Render == null || _context.ActiveView == null)
                return;

            if (_placementStep == PlacementStep.NeedRadius && _previewCenter.HasValue)
                return;

            if (ClippingRegionFactory.IsPlaceholderCircular(_region) || _region.Radius < MinRadius)
            {
                _placementStep = PlacementStep.NeedCenter;
                ClearPreviewState();
                SyncScreenContext();
                return;
            }

            _placementStep = PlacementStep.Placed;
            ClearPreviewState();
            SyncScreenContext();
            ScreenClippingRegionHelper.SyncScreenRegions(_region, _context.Render, _context.ActiveView);
            UpdateWorldUnitsPerPixel(_region.Center);
        }

        /// <summary>
        /// Refreshes the cached viewport and view-projection from the current render and view, and
        /// records and returns whether they were obtained.
        /// </summary>
        private bool SyncScreenContext()
        {
            _hasScreenContext = ScreenClippingRegionHelper.TryGetScreenContext(
                _context.Render,
                _context.ActiveView,
                out _screenViewport,
                out _screenViewProjection);
            return _hasScreenContext;
        }

        /// <summary>
        /// Any earlier filter is removed first, so at most one is installed per manipulator. A view
        /// without a window handle gets no filter and receives moves only through
        /// HandleViewMouseMove.
        /// </summary>
        private void SubscribeToView(View3D view)
        {
            UnsubscribeFromView();

            var viewHwnd = view?.HWnd;
            if (viewHwnd == null || viewHwnd == IntPtr.Zero)
                return;

            _mouseFilter = new ViewMouseFilter(viewHwnd.Value, this);
            Application.AddMessageFilter(_mouseFilter);
        }

        private void UnsubscribeFromView()
        {
            if (_mouseFilter != null)
            {
                Application.RemoveMessageFilter(_mouseFilter);
                _mouseFilter = null;
            }
        }

        private bool OnViewClick(int x, int y)
        {
            if (_context == null)
                return false;

            // The screen context is refreshed on each click so that camera changes since the last
            // click are used.
            SyncScreenContext();

            switch (_placementStep)
            {
                case PlacementStep.NeedCenter:
                    return TrySetCenterFromClick(x, y);
                case PlacementStep.NeedRadius:
                    return TrySetRadiusFromClick(x, y);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The helper's center and optional world anchor are preferred. Otherwise the client point
        /// is mapped to render space, and a world anchor is attempted from that point. Either way
        /// the step becomes NeedRadius with no radius yet, the time is recorded for the debounce,
        /// and the preview is drawn.
        /// </summary>
        private bool TrySetCenterFromClick(int x, int y)
        {
            _worldCenterAnchor = null;

            if (_hasScreenContext
                && ScreenClippingRegionHelper.TryResolveScreenCenterFromClick(
                    _context.Render,
                    _context.ActiveView,
                    _screenViewport,
                    _screenViewProjection,
                    x,
                    y,
                    out Vector2f edgeSnapCenter,
                    out Vector3f worldAnchor,
                    out bool hasWorldAnchor))
            {
                _previewCenter = edgeSnapCenter;
                if (hasWorldAnchor)
                    _worldCenterAnchor = worldAnchor;
            }
            else
            {
                _previewCenter = ResolveRenderPoint(x, y);
                _worldCenterAnchor = TryResolveWorldAnchorFallback(_previewCenter.Value);
            }

            _previewRadius = null;
            _lastRadiusEdgeScreen = null;
            _placementStep = PlacementStep.NeedRadius;
            _enteredNeedRadiusTick = Environment.TickCount;
            ApplyLivePreview();
            _context?.NotifyScreenClickHandled?.Invoke();
            return true;
        }

        private bool TrySetRadiusFromClick(int x, int y)
        {
            // The step says NeedRadius but no center exists, so this click is used as the center
            // instead.
            if (!_previewCenter.HasValue)
            {
                _placementStep = PlacementStep.NeedCenter;
                return TrySetCenterFromClick(x, y);
            }

            // Ignore the same click buffered from entering NeedRadius.
            if (Environment.TickCount - _enteredNeedRadiusTick < 250)
                return true;

            // Radius is the screen distance from the center, floored at MinRadius. With center
            // (100,100), a click at (103,104) gives 5, and a click at (101,101) gives about 1.41,
            // which is raised to 4.
            var edgeScreen = ResolveRenderPoint(x, y);
            _lastRadiusEdgeScreen = edgeScreen;
            _previewRadius = Math.Max(
                Distance(_previewCenter.Value, edgeScreen),
                MinRadius);

            // The step is set to Placed before committing, and ApplyPreviewToRegion sets it back
            // to NeedRadius if validation fails.
            _placementStep = PlacementStep.Placed;
            ApplyPreviewToRegion();
            _context?.NotifyScreenClickHandled?.Invoke();
            return true;
        }

        /// <summary>
        /// Works only with a cached screen context. A null result makes drawing re-project the
        /// screen center instead of using an anchor.
        /// </summary>
        private Vector3f? TryResolveWorldAnchorFallback(Vector2f screenPoint)
        {
            if (!_hasScreenContext)
                return null;

            if (ScreenClippingRegionHelper.TryResolveWorldCenterFromScreen(
                _context.Render,
                _screenViewport,
                _screenViewProjection,
                screenPoint.X,
                screenPoint.Y,
                out Vector3f worldCenter))
            {
                return worldCenter;
            }

            return null;
        }

        /// <summary>
        /// Same radius rule as the committing click, but it only updates the preview, so each move
        /// redraws the wireframe without touching _region.
        /// </summary>
        private void OnViewMouseMove(int x, int y)
        {
            if (_placementStep != PlacementStep.NeedRadius || !_previewCenter.HasValue || _context == null)
                return;

            var edgeScreen = ResolveRenderPoint(x, y);
            _lastRadiusEdgeScreen = edgeScreen;
            _previewRadius = Math.Max(
                Distance(_previewCenter.Value, edgeScreen),
                MinRadius);

            ApplyLivePreview();
        }

        /// <summary>
        /// Maps view client coordinates into render space through the viewport. Without a screen
        /// context, or if mapping fails, the client coordinates are used unchanged.
        /// </summary>
        private Vector2f ResolveRenderPoint(int clientX, int clientY)
        {
            if (_hasScreenContext
                && ScreenClippingRegionHelper.TryMapClientPointToRender(
                    _context.ActiveView,
                    _screenViewport,
                    clientX,
                    clientY,
                    out Vector2f renderPoint))
            {
                return renderPoint;
            }

            return new Vector2f(clientX, clientY);
        }

        /// <summary>
        /// The scale is re-measured at the preview center before the decorations are rebuilt, so
        /// the wireframe's pixel-to-world conversion matches the current camera.
        /// </summary>
        private void ApplyLivePreview()
        {
            if (!_previewCenter.HasValue)
                return;

            SyncScreenContext();
            UpdateWorldUnitsPerPixel(_previewCenter.Value);
            _context?.RequestPreviewUpdate?.Invoke();
            UpdateWireframeDecorations();
        }

        private void UpdateWorldUnitsPerPixel(Vector2f center)
        {
            // Reset first so that a failed measurement cannot leave a scale from an earlier camera
            // or center.
            _worldUnitsPerPixel = null;
            if (_context?.Render == null)
                return;

            if (ScreenClippingRegionHelper.TryMeasureWorldUnitsPerPixel(
                _context.Render,
                center.X,
                center.Y,
                out float unitsPerPixel))
            {
                _worldUnitsPerPixel = unitsPerPixel;
            }
        }

        /// <summary>
        /// On validation failure the preview stays and the step returns to NeedRadius, so the next
        /// move or click retries. On success only the center and radius are cleared; the world
        /// anchor and last edge stay and keep shaping the wireframe of the placed region.
        /// </summary>
        private void ApplyPreviewToRegion()
        {
            if (!_previewCenter.HasValue || !_previewRadius.HasValue)
                return;

            if (!TryValidatePreviewCoordinates(_previewCenter.Value, _previewRadius.Value))
            {
                _placementStep = PlacementStep.NeedRadius;
                UpdateWireframeDecorations();
                _context?.Document?.Redraw();
                return;
            }

            ScreenClippingRegionHelper.SyncScreenRegions(_region, _context.Render, _context.ActiveView);
            _region.Center = _previewCenter.Value;
            _region.Radius = _previewRadius.Value;
            UpdateWorldUnitsPerPixel(_region.Center);
            ClearPreviewCoordinates();
            NotifyPreviewChanged();
            UpdateWireframeDecorations();
        }

        /// <summary>
        /// Accepts only when the screen context can be obtained, the radius lies between MinRadius
        /// and twice the larger viewport side, and the center lies inside the viewport widened by
        /// MinRadius. For an 800x600 viewport at origin, the radius may reach 1600 and the center x
        /// may run from -4 to 804.
        /// </summary>
        private bool TryValidatePreviewCoordinates(Vector2f center, float radius)
        {
            if (!SyncScreenContext() || _screenViewport == null)
                return false;

            if (radius < MinRadius)
                return false;

            float maxScreenExtent = Math.Max(_screenViewport.Width, _screenViewport.Height);
            if (radius > maxScreenExtent * 2f)
                return false;

            float localX = center.X - _screenViewport.X;
            float localY = center.Y - _screenViewport.Y;
            float margin = MinRadius;
            if (localX < -margin || localY < -margin)
                return false;

            if (localX > _screenViewport.Width + margin || localY > _screenViewport.Height + margin)
                return false;

            return true;
        }

        private void NotifyPreviewChanged()
        {
            _context?.RequestPreviewUpdate?.Invoke();
            _context?.Document?.Redraw();
        }

        /// <summary>
        /// The preview center wins over the region center. The radius comes from the preview, else
        /// from a placed region (shown only if it is at least MinRadius), else it is absent, as in
        /// NeedRadius before the first move.
        /// </summary>
        private void GetDisplayState(out Vector2f center, out float radius, out bool hasRadius)
        {
            center = _previewCenter ?? _region.Center;

            if (_previewRadius.HasValue)
            {
                radius = _previewRadius.Value;
                hasRadius = true;
            }
            else if (_placementStep == PlacementStep.Placed)
            {
                radius = _region.Radius;
                hasRadius = _region.Radius >= MinRadius;
            }
            else
            {
                radius = 0f;
                hasRadius = false;
            }
        }

        private void ClearPreviewCoordinates()
        {
            _previewCenter = null;
            _previewRadius = null;
        }

        /// <summary>
        /// Full reset, also dropping the scale, edge direction and world anchor, used by Attach,
        /// refresh and Detach.
        /// </summary>
        private void ClearPreviewState()
        {
            ClearPreviewCoordinates();
            _worldUnitsPerPixel = null;
            _lastRadiusEdgeScreen = null;
            _worldCenterAnchor = null;
        }

        /// <summary>
        /// Decorations are rebuilt from scratch on each call. NeedCenter draws nothing, while
        /// NeedRadius shows the center cross even before a radius exists.
        /// </summary>
        private void UpdateWireframeDecorations()
        {
            if (_decorationManager == null || _context?.Render == null)
                return;

            ClearWireframeDecorations();

            if (_placementStep == PlacementStep.NeedCenter)
                return;

            GetDisplayState(out Vector2f center, out float radius, out bool hasRadius);
            DrawCenterMarker(center);

            if (hasRadius && radius >= MinRadius)
                DrawCircleWireframe(center, radius);
        }

        /// <summary>
        /// Converts the pixel radius to world units and builds a basis in the plane facing the
        /// camera. It then places 24 points at 15-degree steps and joins them into a closed loop,
        /// with the modulo linking point 23 back to point 0.
        /// </summary>
        private void DrawCircleWireframe(Vector2f center, float radius)
        {
            if (!TryGetWorldCircleGeometry(center, radius, out Vector3f worldCenter, out float worldRadius, out Vector3f planeNormal))
                return;

            CylindricalClipManipulatorMath.BuildOrthonormalBasis(planeNormal, out Vector3f u, out Vector3f v);

            var points = new FloatVector[CirclePointCount];
            for (int i = 0; i < CirclePointCount; i++)
            {
                float angle = (float)(i * (2d * Math.PI / CirclePointCount));
                points[i] = ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.PointOnCircle(worldCenter, u, v, worldRadius, angle));
            }

            for (int i = 0; i < CirclePointCount; i++)
            {
                int next = (i + 1) % CirclePointCount;
                ClippingRegionManipulatorViewHelper.CreateWireframeLine(
                    _decorationManager,
                    points[i],
                    points[next],
                    Color.Gold,
                    2f);
            }
        }

        /// <summary>
        /// Draws two white lines through the world center along the basis axes, each spanning twice
        /// the marker size.
        /// </summary>
        private void DrawCenterMarker(Vector2f center)
        {
            if (!TryGetWorldCenterGeometry(center, out Vector3f worldCenter, out Vector3f normal))
                return;

            float markerSize = GetCenterMarkerWorldSize(center);
            CylindricalClipManipulatorMath.BuildOrthonormalBasis(normal, out Vector3f u, out Vector3f v);

            ClippingRegionManipulatorViewHelper.CreateWireframeLine(
                _decorationManager,
                ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.Add(worldCenter, CylindricalClipManipulatorMath.Scale(u, -markerSize))),
                ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.Add(worldCenter, CylindricalClipManipulatorMath.Scale(u, markerSize))),
                Color.White,
                2f);
            ClippingRegionManipulatorViewHelper.CreateWireframeLine(
                _decorationManager,
                ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.Add(worldCenter, CylindricalClipManipulatorMath.Scale(v, -markerSize))),
                ClippingRegionManipulatorViewHelper.ToFloatVector(
                    CylindricalClipManipulatorMath.Add(worldCenter, CylindricalClipManipulatorMath.Scale(v, markerSize))),
                Color.White,
                2f);
        }

        /// <summary>
        /// With a cached scale of 0.02 world units per pixel, the arm is 10 x 0.02 = 0.2. Otherwise
        /// the size is measured, and if that fails a fixed 1 world unit is used.
        /// </summary>
        private float GetCenterMarkerWorldSize(Vector2f center)
        {
            if (_worldUnitsPerPixel.HasValue)
                return CenterMarkerPixels * _worldUnitsPerPixel.Value;

            if (TryGetWorldRadiusForScreenPixels(center, CenterMarkerPixels, out float worldSize))
                return worldSize;

            return 1f;
        }

        /// <summary>
        /// The click anchor takes priority. Without it the screen center is re-projected using the
        /// cached context, synced first if absent. In both cases the normal faces the camera, or +Z
        /// when that direction cannot be found.
        /// </summary>
        private bool TryGetWorldCenterGeometry(
            Vector2f center,
            out Vector3f worldCenter,
            out Vector3f planeNormal)
        {
            worldCenter = default;
            planeNormal = new Vector3f(0f, 0f, 1f);

            if (_worldCenterAnchor.HasValue)
            {
                worldCenter = _worldCenterAnchor.Value;
                if (!ClippingRegionManipulatorViewHelper.TryGetViewDirectionTowardCamera(
                        worldCenter, _context.Document, out planeNormal))
                {
                    planeNormal = new Vector3f(0f, 0f, 1f);
                }

                return true;
            }

            if (!_hasScreenContext && !SyncScreenContext())
                return false;

            if (!ScreenClippingRegionHelper.TryResolveWorldCenterFromScreen(
                _context.Render,
                _screenViewport,
                _screenViewProjection,
                center.X,
                center.Y,
                out worldCenter))
            {
                return false;
            }

            if (!ClippingRegionManipulatorViewHelper.TryGetViewDirectionTowardCamera(
                    worldCenter, _context.Document, out planeNormal))
            {
                planeNormal = new Vector3f(0f, 0f, 1f);
            }

            return true;
        }

        private bool TryGetWorldCircleGeometry(
            Vector2f center,
            float radius,
            out Vector3f worldCenter,
            out float worldRadius,
            out Vector3f planeNormal)
        {
            worldCenter = default;
            worldRadius = 0f;
            planeNormal = new Vector3f(0f, 0f, 1f);

            if (!TryGetWorldCenterGeometry(center, out worldCenter, out planeNormal))
                return false;

            // Uses the cached scale if there is one, else measures it. The result is then raised
            // to the world-space minimum of CylindricalClipManipulatorMath, which is separate from
            // this class's pixel MinRadius.
            if (_worldUnitsPerPixel.HasValue)
            {
                worldRadius = radius * _worldUnitsPerPixel.Value;
            }
            else if (!TryGetWorldRadiusForScreenPixels(center, radius, out worldRadius))
            {
                return false;
            }

            if (worldRadius < CylindricalClipManipulatorMath.MinRadius)
                worldRadius = CylindricalClipManipulatorMath.MinRadius;

            return true;
        }

        /// <summary>
        /// Measures by finding a screen point screenPixels away from the center and projecting it
        /// onto the plane through the world center with the camera-facing normal. The world radius
        /// is the distance between the two points, and anything below the world-space minimum
        /// counts as failure.
        /// </summary>
        private bool TryGetWorldRadiusForScreenPixels(Vector2f center, float screenPixels, out float worldRadius)
        {
            worldRadius = 0f;
            if (screenPixels <= 0f)
                return false;

            if (_worldUnitsPerPixel.HasValue)
            {
                worldRadius = screenPixels * _worldUnitsPerPixel.Value;
                return worldRadius >= CylindricalClipManipulatorMath.MinRadius;
            }

            if (!TryGetWorldCenterGeometry(center, out Vector3f worldCenter, out Vector3f planeNormal))
                return false;

            if (!TryGetRadiusEdgeScreenPoint(center, screenPixels, out Vector2f edgeScreen))
                return false;

            if (!ScreenClippingRegionHelper.TryResolveWorldPointOnViewPlane(
                _context.Render,
                _screenViewport,
                _screenViewProjection,
                edgeScreen.X,
                edgeScreen.Y,
                worldCenter,
                planeNormal,
                out Vector3f edgeWorld))
            {
                return false;
            }

            worldRadius = CylindricalClipManipulatorMath.Length(
                CylindricalClipManipulatorMath.Subtract(edgeWorld, worldCenter));
            return worldRadius >= CylindricalClipManipulatorMath.MinRadius;
        }

        /// <summary>
        /// Keeps the direction of the last edge point and rescales it to the requested length. For
        /// center (100,100), last edge (130,140) (length 50) and radius 10, the scale is 0.2,
        /// giving (106,108).
        /// </summary>
        private bool TryGetRadiusEdgeScreenPoint(Vector2f center, float radius, out Vector2f edgeScreen)
        {
            edgeScreen = default;
            if (radius <= 0f)
                return false;

            if (_lastRadiusEdgeScreen.HasValue)
            {
                float dx = _lastRadiusEdgeScreen.Value.X - center.X;
                float dy = _lastRadiusEdgeScreen.Value.Y - center.Y;
                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                if (length > 1e-3f)
                {
                    float scale = radius / length;
                    edgeScreen = new Vector2f(center.X + dx * scale, center.Y + dy * scale);
                    return true;
                }
            }

            // Fallback only when direction from center to commit point is unavailable.
            edgeScreen = new Vector2f(center.X + radius, center.Y);
            return true;
        }

        /// <summary>
        /// Accepts the same object, or a different one with the same Session view ID.
        /// </summary>
        private bool IsSameView(View3D view)
        {
            if (_context?.ActiveView == null || view == null)
                return false;

            if (ReferenceEquals(_context.ActiveView, view))
                return true;

            return Session.GetViewID(view) == Session.GetViewID(_context.ActiveView);
        }

        /// <summary>
        /// Cleanup exceptions are swallowed so that Detach and redraws continue.
        /// </summary>
        private void ClearWireframeDecorations()
        {
            try
            {
                _decorationManager?.RemoveAllDecorations();
            }
            catch
            {
                // Ignore decoration cleanup failures.
            }
        }

        private static float Distance(Vector2f a, Vector2f b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private enum PlacementStep
        {
            NeedCenter,
            NeedRadius,
            Placed
        }

        /// <summary>
        /// Watches WM_MOUSEMOVE in the application message loop for the view window and its child
        /// controls. It returns false on every path, so the view still receives each message.
        /// </summary>
        private sealed class ViewMouseFilter : IMessageFilter
        {
            private const int WmMouseMove = 0x0200;

            private readonly IntPtr _viewHwnd;
            private readonly CircularClippingRegionManipulator _owner;

            public ViewMouseFilter(IntPtr viewHwnd, CircularClippingRegionManipulator owner)
            {
                _viewHwnd = viewHwnd;
                _owner = owner;
            }

            [DllImport("user32.dll")]
            private static extern bool ScreenToClient(IntPtr hWnd, ref Point lpPoint);

            [DllImport("user32.dll")]
            private static extern bool ClientToScreen(IntPtr hWnd, ref Point lpPoint);

            /// <summary>
            /// Checks run from cheapest to most costly, and the step is checked last so that only
            /// NeedRadius forwards the point to OnViewMouseMove.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (_owner._context == null || m.Msg != WmMouseMove)
                    return false;

                if (!BelongsToView(m.HWnd))
                    return false;

                if (!TryGetViewClientPoint(m.HWnd, m.LParam, out int x, out int y))
                    return false;

                if (_owner._placementStep != PlacementStep.NeedRadius)
                    return false;

                _owner.OnViewMouseMove(x, y);
                return false;
            }

            /// <summary>
            /// Walks up the managed parent chain. A window that Control.FromHandle cannot resolve
            /// matches only when it is the view handle itself.
            /// </summary>
            private bool BelongsToView(IntPtr hwnd)
            {
                if (hwnd == _viewHwnd)
                    return true;

                var control = Control.FromHandle(hwnd);
                while (control != null)
                {
                    if (control.Handle == _viewHwnd)
                        return true;
                    control = control.Parent;
                }

                return false;
            }

            /// <summary>
            /// The low word of lParam is x and the high word is y, each cast to short so
            /// coordinates left of or above the client area come out negative: a low word of 0xFFFE
            /// gives x = -2. Points from child windows go through screen coordinates into view
            /// client coordinates.
            /// </summary>
            private bool TryGetViewClientPoint(IntPtr messageHwnd, IntPtr lParam, out int x, out int y)
            {
                x = (short)(lParam.ToInt64() & 0xFFFF);
                y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);

                if (messageHwnd == _viewHwnd)
                    return true;

                var point = new Point(x, y);
                ClientToScreen(messageHwnd, ref point);
                if (!ScreenToClient(_viewHwnd, ref point))
                    return false;

                x = point.X;
                y = point.Y;
                return true;
            }
        }
    }
}
