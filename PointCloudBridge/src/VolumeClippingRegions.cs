namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// An axis-aligned box in world space.
    /// </summary>
    public class BoundingBoxClippingRegion : ClippingRegion
    {
        public BoundingBoxClippingRegion(Vector3f minimum, Vector3f maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public Vector3f Minimum { get; set; }

        public Vector3f Maximum { get; set; }
    }

    /// <summary>
    /// The half of space bounded by the plane through Point with the given Normal.
    /// </summary>
    public class HalfSpaceClippingRegion : ClippingRegion
    {
        public HalfSpaceClippingRegion(Vector3f normal, Vector3f point)
        {
            Normal = normal;
            Point = point;
        }

        public Vector3f Normal { get; }

        public Vector3f Point { get; }
    }

    /// <summary>
    /// An infinite cylinder around the line through Point along Direction.
    /// </summary>
    public class CylindricalClippingRegion : ClippingRegion
    {
        public CylindricalClippingRegion(Vector3f point, Vector3f direction, float radius)
        {
            Point = point;
            Direction = direction;
            Radius = radius;
        }

        public Vector3f Point { get; set; }

        public Vector3f Direction { get; set; }

        public float Radius { get; set; }
    }

    /// <summary>
    /// A cylinder capped at Start and End.
    /// </summary>
    public class FiniteCylindricalClippingRegion : ClippingRegion
    {
        public FiniteCylindricalClippingRegion(Vector3f start, Vector3f end, float radius)
        {
            Start = start;
            End = end;
            Radius = radius;
        }

        public Vector3f Start { get; set; }

        public Vector3f End { get; set; }

        public float Radius { get; set; }
    }

    public class SphericalClippingRegion : ClippingRegion
    {
        public SphericalClippingRegion(Vector3f center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public Vector3f Center { get; set; }

        public float Radius { get; set; }
    }
}
