/*
 * Builds clipping regions in two ways: as fixed default shapes for each ClippingRegionKind, or as
 * shapes fitted to a render's transformed bounding box. The IsPlaceholder methods test for exactly
 * the default values that Create passes, so callers can tell an untouched default from a fitted or
 * edited region. GetKind maps a region instance back to a kind. ClippingRegionPreviewRules decides
 * whether a region should affect the preview, skipping placeholder or small circular regions and
 * looking through union, intersection and inverted regions to their children.
 */
using System;

namespace WELBETOR.Plugins.PointCloud
{
    using WelbeTor.Plugins.PointCloud;

    /// <summary>
    /// Stateless helpers; the only shared value is the read-only identity matrix given to every
    /// screen-space region.
    /// </summary>
    internal static class ClippingRegionFactory
    {
        /// <summary>
        /// Returns a new instance on each call, so callers may change the result without affecting
        /// later defaults.
        /// </summary>
        public static ClippingRegion Create(ClippingRegionKind kind)
        {
            switch (kind)
            {
                case ClippingRegionKind.BoundingBox:
                    // The box from -1 to 1 on each axis is the value that IsPlaceholderBoundingBox
                    // recognises.
                    return CreateDefaultBoundingBox();
                case ClippingRegionKind.Spherical:
                    return new SphericalClippingRegion(new Vector3f(0, 0, 0), 1.0f);
                // The two vectors are passed in this order: (0,0,1) first and the origin second.
                case ClippingRegionKind.HalfSpace:
                    return new HalfSpaceClippingRegion(new Vector3f(0, 0, 1), new Vector3f(0, 0, 0));
                case ClippingRegionKind.Cylindrical:
                    return new CylindricalClippingRegion(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1), 1.0f);
                case ClippingRegionKind.FiniteCylindrical:
                    return new FiniteCylindricalClippingRegion(new Vector3f(0, 0, 0), new Vector3f(0, 0, 1), 1.0f);
                case ClippingRegionKind.Rectangular:
                    // The screen-space kinds all get an 800 by 600 viewport and the identity
                    // matrix. CreateScreenRegion returns its argument unchanged.
                    return CreateScreenRegion(new RectangularClippingRegion(new Vector2f(0, 0), new Vector2f(100, 100), CreateDefaultViewport(), IdentityMatrix));
                case ClippingRegionKind.Circular:
                    // Centre (50,50) and radius 25 are the exact values IsPlaceholderCircular
                    // tests for, which makes this default ignored by the preview rules.
                    return CreateScreenRegion(new CircularClippingRegion(new Vector2f(50, 50), 25, CreateDefaultViewport(), IdentityMatrix));
                case ClippingRegionKind.Polygonal:
                    return CreateScreenRegion(new PolygonalClippingRegion(new[]
                    {
                        new Vector2f(0, 0),
                        new Vector2f(100, 0),
                        new Vector2f(50, 100)
                    }, CreateDefaultViewport(), IdentityMatrix));
                case ClippingRegionKind.Union:
                    // Union and intersection are created with no child regions passed in.
                    return new UnionClippingRegion();
                case ClippingRegionKind.Intersection:
                    return new IntersectionClippingRegion();
                case ClippingRegionKind.Inverted:
                    // The recursive call wraps a fresh default bounding box, so a new inverted
                    // region starts as "everything outside the unit box".
                    return new InvertedClippingRegion(Create(ClippingRegionKind.BoundingBox));
                default:
                    // Any kind not listed above falls back to the default bounding box instead of
                    // throwing.
                    return CreateDefaultBoundingBox();
            }
        }

        public static BoundingBoxClippingRegion CreateDefaultBoundingBox()
        {
            return new BoundingBoxClippingRegion(new Vector3f(-1, -1, -1), new Vector3f(1, 1, 1));
        }

        /// <summary>
        /// Returns null when the render, its transformed box, or either corner is missing, so
        /// callers must handle a null result.
        /// </summary>
        public static BoundingBoxClippingRegion CreateBoundingBoxFromRender(RenderWrapper render)
        {
            if (render?.TransformedBox == null)
            {
                return null;
            }

            var box = render.TransformedBox;
            var min = box.Minimum;
            var max = box.Maximum;
            if (min == null || max == null)
            {
                return null;
            }

            // The corners are narrowed to float, so very large coordinates lose precision.
            return new BoundingBoxClippingRegion(
                new Vector3f((float)min.X, (float)min.Y, (float)min.Z),
                new Vector3f((float)max.X, (float)max.Y, (float)max.Z));

        }

        /// <summary>
        /// Uses exact float equality, so a box dragged back to roughly -1..1 by hand will not count
        /// as a placeholder.
        /// </summary>
        public static bool IsPlaceholderBoundingBox(BoundingBoxClippingRegion region)
        {
            if (region == null)
            {
                return false;
            }

            return region.Minimum.X == -1.0f && region.Minimum.Y == -1.0f && region.Minimum.Z == -1.0f
                && region.Maximum.X == 1.0f && region.Maximum.Y == 1.0f && region.Maximum.Z == 1.0f;
        }

        /// <summary>
        /// Fits a cylinder standing along Z that spans the box's full height. For example, min
        /// (0,0,0) and max (4,2,10) give a centre of (2,1), a start of (2,1,0), an end of (2,1,10)
        /// and a radius of max(4,2)*0.5 = 2.
        /// </summary>
        public static FiniteCylindricalClippingRegion CreateFiniteCylindricalFromRender(RenderWrapper render)
        {
            if (render?.TransformedBox == null)
            {
                return null;
            }

            var box = render.TransformedBox;
            var min = box.Minimum;
            var max = box.Maximum;
            if (min == null || max == null)
            {
                return null;
            }

            float centerX = (float)((min.X + max.X) * 0.5);
            float centerY = (float)((min.Y + max.Y) * 0.5);
            float sizeX = (float)(max.X - min.X);
            float sizeY = (float)(max.Y - min.Y);
            // The radius is half the larger XY extent, not the XY diagonal, so corners of a
            // non-square box can fall outside the cylinder. The 0.001 floor keeps a flat or empty
            // box from giving a zero radius.
            float radius = Math.Max(Math.Max(sizeX, sizeY) * 0.5f, 0.001f);

            return new FiniteCylindricalClippingRegion(
                new Vector3f(centerX, centerY, (float)min.Z),
                new Vector3f(centerX, centerY, (float)max.Z),
                radius);
        }

        /// <summary>
        /// Reuses the finite fit. Its start becomes the axis point and its start-to-end vector
        /// becomes the direction. In the example above that vector is (0,0,10), which is normalised
        /// through CylindricalClipManipulatorMath.
        /// </summary>
        public static CylindricalClippingRegion CreateCylindricalFromRender(RenderWrapper render)
        {
            var finite = CreateFiniteCylindricalFromRender(render);
            if (finite == null)
            {
                return null;
            }

            return new CylindricalClippingRegion(
                finite.Start,
                NormalizeVector(CylindricalClipManipulatorMath.Subtract(finite.End, finite.Start)),
                finite.Radius);
        }

        public static bool IsPlaceholderFiniteCylindrical(FiniteCylindricalClippingRegion region)
        {
            if (region == null)
            {
                return false;
            }

            // Start at the origin, End at (0,0,1) and radius 1 are exactly the values Create
            // passes for FiniteCylindrical.
            return IsZeroVector(region.Start)
                && region.End.X == 0 && region.End.Y == 0 && region.End.Z == 1
                && region.Radius == 1.0f;
        }

        public static bool IsPlaceholderCylindrical(CylindricalClippingRegion region)
        {
            if (region == null)
            {
                return false;
            }

            // These are the same three values Create passes for Cylindrical: the origin, the unit
            // Z direction and radius 1.
            return IsZeroVector(region.Point)
                && region.Direction.X == 0 && region.Direction.Y == 0 && region.Direction.Z == 1
                && region.Radius == 1.0f;
        }

        /// <summary>
        /// Returns null in the same cases as the other render-fitting methods.
        /// </summary>
        public static SphericalClippingRegion CreateSphericalFromRender(RenderWrapper render)
        {
            if (render?.TransformedBox == null)
            {
                return null;
            }

            var box = render.TransformedBox;
            var min = box.Minimum;
            var max = box.Maximum;
            if (min == null || max == null)
            {
                return null;
            }

            float centerX = (float)((min.X + max.X) * 0.5);
            float centerY = (float)((min.Y + max.Y) * 0.5);
            float centerZ = (float)((min.Z + max.Z) * 0.5);

            float sizeX = (float)(max.X - min.X);
            float sizeY = (float)(max.Y - min.Y);
            float sizeZ = (float)(max.Z - min.Z);
            // The radius is half the largest extent, not half the diagonal. Min (0,0,0) and max
            // (4,2,10) give a centre of (2,1,5) and a radius of 5.
            float radius = Math.Max(Math.Max(sizeX, sizeY), sizeZ) * 0.5f;
            // The floor keeps a zero-size box from producing a zero radius.
            radius = Math.Max(radius, 0.001f);

            return new SphericalClippingRegion(new Vector3f(centerX, centerY, centerZ), radius);
        }

        public static bool IsPlaceholderSpherical(SphericalClippingRegion region)
        {
            if (region == null)
            {
                return false;
            }

            // Matches Create's Spherical default of the origin with radius 1.
            return IsZeroVector(region.Center) && region.Radius == 1.0f;
        }

        public static bool IsPlaceholderCircular(CircularClippingRegion region)
        {
            if (region == null)
            {
                return false;
            }

            // Checks only the centre and radius, not the viewport or matrix.
            return region.Center.X == 50.0f && region.Center.Y == 50.0f && region.Radius == 25.0f;
        }

        /// <summary>
        /// Only the diagonal entries are set; the other entries keep their default value.
        /// </summary>
        private static readonly Matrix4f IdentityMatrix = new Matrix4f { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

        private static bool IsZeroVector(Vector3f vector)
        {
            return vector.X == 0.0f && vector.Y == 0.0f && vector.Z == 0.0f;
        }

        /// <summary>
        /// A thin wrapper, so both cylinder fits normalise in the same way.
        /// </summary>
        private static Vector3f NormalizeVector(Vector3f vector)
        {
            return CylindricalClipManipulatorMath.Normalize(vector);
        }

        /// <summary>
        /// Tests types in a fixed order, and the first match wins. Null or any other type gives
        /// BoundingBox.
        /// </summary>
        public static ClippingRegionKind GetKind(ClippingRegion region)
        {
            if (region is InvertedClippingRegion)
            {
                return ClippingRegionKind.Inverted;
            }

            if (region is UnionClippingRegion)
            {
                return ClippingRegionKind.Union;
            }

            if (region is IntersectionClippingRegion)
            {
                return ClippingRegionKind.Intersection;
            }

            if (region is RectangularClippingRegion)
            {
                return ClippingRegionKind.Rectangular;
            }

            if (region is CircularClippingRegion)
            {
                return ClippingRegionKind.Circular;
            }

            if (region is PolygonalClippingRegion)
            {
                return ClippingRegionKind.Polygonal;
            }

            if (region is BoundingBoxClippingRegion)
            {
                return ClippingRegionKind.BoundingBox;
            }

            if (region is HalfSpaceClippingRegion)
            {
                return ClippingRegionKind.HalfSpace;
            }

            if (region is CylindricalClippingRegion)
            {
                return ClippingRegionKind.Cylindrical;
            }

            if (region is FiniteCylindricalClippingRegion)
            {
                return ClippingRegionKind.FiniteCylindrical;
            }

            if (region is SphericalClippingRegion)
            {
                return ClippingRegionKind.Spherical;
            }

            return ClippingRegionKind.BoundingBox;
        }

        /// <summary>
        /// Returns the region as given; all screen-space kinds in Create pass through here.
        /// </summary>
        private static ClippingRegion CreateScreenRegion(ClippingRegion region)
        {
            return region;
        }

        /// <summary>
        /// Every call returns a new 800 by 600 viewport at the origin.
        /// </summary>
        private static Viewport CreateDefaultViewport()
        {
            return new Viewport
            {
                X = 0,
                Y = 0,
                Width = 800,
                Height = 600
            };
        }
    }

    /// <summary>
    /// The rules only read a region and never change it.
    /// </summary>
    internal static class ClippingRegionPreviewRules
    {
        /// <summary>
        /// Determines if a clipping region should be applied for preview.
        /// Circular regions with a radius smaller than 4 are ignored (treated as if they don't exist).
        /// </summary>
        public static bool IsEffectiveForRender(ClippingRegion region)
        {
            if (region == null)
                return false;

            // Of the concrete shapes, only circular regions are filtered; every other leaf shape
            // counts as effective.
            if (region is CircularClippingRegion circular)
            {
                if (ClippingRegionFactory.IsPlaceholderCircular(circular))
                    return false;

                // This check runs after the placeholder test. A radius of 3.9 is dropped here,
                // while 4.0 goes on to the viewport check.
                if (circular.Radius < 4.0f)
                    return false;

                return IsCircularCenterInsideViewport(circular);
            }

            if (region is UnionClippingRegion union)
            {
                // Effective if at least one child is effective. A null array or an empty array
                // gives false.
                return union.Regions != null && Array.Exists(union.Regions, IsEffectiveForRender);
            }

            if (region is IntersectionClippingRegion intersection)
            {
                // Uses the same any-child rule as union.
                return intersection.Regions != null && Array.Exists(intersection.Regions, IsEffectiveForRender);
            }

            if (region is InvertedClippingRegion inverted)
            {
                // The inverted region counts as effective exactly when its inner region does,
                // through recursion.
                return IsEffectiveForRender(inverted.Region);
            }

            return true;
        }

        /// <summary>
        /// Requires a non-empty viewport, a center inside 0..width and 0..height,
        /// and a radius no larger than the viewport's larger dimension.
        /// </summary>
        private static bool IsCircularCenterInsideViewport(CircularClippingRegion circular)
        {
            var vp = circular.ClipViewport;
            if (vp == null || vp.Width == 0 || vp.Height == 0)
                return false;

            var center = circular.Center;
            // The bounds are inclusive, so a centre on the viewport edge still passes. For
            // example, (800,600) passes in an 800 by 600 viewport, but (801,10) fails.
            if (center.X < 0.0f || center.Y < 0.0f)
                return false;

            if (center.X > vp.Width || center.Y > vp.Height)
                return false;

            // In an 800 by 600 viewport the limit is 800, so a radius of 800 passes and 801 fails.
            float clipRange = Math.Max((float)vp.Width, (float)vp.Height);
            return circular.Radius <= clipRange;
        }
    }
}
