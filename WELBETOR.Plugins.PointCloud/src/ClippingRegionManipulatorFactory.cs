/*
 * Picks an interactive manipulator from a region's runtime type. Types without one, such as
 * rectangular, polygonal and the boolean kinds, get null.
 */
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ClippingRegionManipulatorFactory
    {
        public static IClippingRegionManipulator TryCreate(ClippingRegion region)
        {
            if (region is BoundingBoxClippingRegion bounding)
                return new BoundingBoxClippingRegionManipulator(bounding);

            // Finite cylinder is tested before cylinder. If it derives from
            // CylindricalClippingRegion, swapping the two checks would give it the plain cylinder
            // manipulator.
            if (region is FiniteCylindricalClippingRegion finiteCylinder)
                return new FiniteCylindricalClippingRegionManipulator(finiteCylinder);

            if (region is CylindricalClippingRegion cylinder)
                return new CylindricalClippingRegionManipulator(cylinder);

            if (region is SphericalClippingRegion sphere)
                return new SphericalClippingRegionManipulator(sphere);

            if (region is CircularClippingRegion circular)
                return new CircularClippingRegionManipulator(circular);

            return null;
        }
    }
}
