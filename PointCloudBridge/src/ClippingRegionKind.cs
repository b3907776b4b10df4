namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// Kind of a clipping region. The eleven shapes are written into drawings as (int)kind, so
    /// their numbers must never change. The plug-in spells one kind in up to three ways (short,
    /// class name, and the toolbar and menu names); every spelling of a kind has the same value.
    /// </summary>
    public enum ClippingRegionKind
    {
        Inverted = 0,
        Union = 1,
        Intersection = 2,
        Rectangular = 3,
        Circular = 4,
        Polygonal = 5,
        BoundingBox = 6,
        HalfSpace = 7,
        Cylindrical = 8,
        FiniteCylindrical = 9,
        Spherical = 10,

        InvertedClippingRegion = Inverted,
        UnionClippingRegion = Union,
        IntersectionClippingRegion = Intersection,
        RectangularClippingRegion = Rectangular,
        CircularClippingRegion = Circular,
        PolygonalClippingRegion = Polygonal,
        BoundingBoxClippingRegion = BoundingBox,
        HalfSpaceClippingRegion = HalfSpace,
        CylindricalClippingRegion = Cylindrical,
        FiniteCylindricalClippingRegion = FiniteCylindrical,
        SphericalClippingRegion = Spherical,

        Inverter = Inverted,
        CompositeUnion = Union,
        CompositeIntersection = Intersection,
        Rectangle = Rectangular,
        Polygon = Polygonal,
        Box = BoundingBox,
        Cylinder = FiniteCylindrical,
        Sphere = Spherical,

        // Kinds without a region class; nothing can be created from them.
        Polyhedron = 11,
        AlignedCone = 12,
        RadialPolygon = 13,
        DirectionalPolygon = 14,
        FrustumPolygon = 15
    }
}
