/*
 * Three screen clipping shapes (rectangle, circle and polygon), each given in render pixels
 * together with the viewport and view-projection matrix it was drawn under. Every ClipViewport
 * setter passes its value through BridgeUtils.CloneViewport before storing it in the private
 * field. The constructors assign through that property, so construction and later assignments take
 * the same path.
 */
namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// A screen rectangle in render pixels.
    /// </summary>
    public class RectangularClippingRegion : ClippingRegion
    {
        private Viewport clipViewport;

        public RectangularClippingRegion(Vector2f minimum, Vector2f maximum, Viewport viewport, Matrix4f viewProjection)
        {
            Minimum = minimum;
            Maximum = maximum;
            // Goes through the property rather than the field so the viewport passes through
            // BridgeUtils.CloneViewport here too.
            ClipViewport = viewport;
            ViewProjection = viewProjection;
        }

        /// <summary>
        /// Minimum and Maximum are fixed after construction, unlike the circle's Center and Radius,
        /// which have setters.
        /// </summary>
        public Vector2f Minimum { get; }

        public Vector2f Maximum { get; }

        public Viewport ClipViewport
        {
            get => clipViewport;
            set => clipViewport = BridgeUtils.CloneViewport(value);
        }

        /// <summary>
        /// Stored as given, with no helper call, unlike the viewport.
        /// </summary>
        public Matrix4f ViewProjection { get; set; }
    }

    /// <summary>
    /// A screen circle in render pixels.
    /// </summary>
    public class CircularClippingRegion : ClippingRegion
    {
        private Viewport clipViewport;

        public CircularClippingRegion(Vector2f center, float radius, Viewport viewport, Matrix4f viewProjection)
        {
            Center = center;
            Radius = radius;
            ClipViewport = viewport;
            ViewProjection = viewProjection;
        }

        public Vector2f Center { get; set; }

        public float Radius { get; set; }

        public Viewport ClipViewport
        {
            get => clipViewport;
            set => clipViewport = BridgeUtils.CloneViewport(value);
        }

        public Matrix4f ViewProjection { get; set; }
    }

    /// <summary>
    /// A screen polygon in render pixels.
    /// </summary>
    public class PolygonalClippingRegion : ClippingRegion
    {
        private Viewport clipViewport;

        public PolygonalClippingRegion(Vector2f[] vertices, Viewport viewport, Matrix4f viewProjection)
        {
            // Vertices has no setter, so the array returned by BridgeUtils.CopyVertices is the
            // only one this region holds, though its elements can still be changed through the
            // getter.
            Vertices = BridgeUtils.CopyVertices(vertices);
            ClipViewport = viewport;
            ViewProjection = viewProjection;
        }

        public Vector2f[] Vertices { get; }

        public Viewport ClipViewport
        {
            get => clipViewport;
            set => clipViewport = BridgeUtils.CloneViewport(value);
        }

        public Matrix4f ViewProjection { get; set; }
    }
}
