/*
 * Supplies localised display names for clipping region kinds and default names for new named
 * regions. Names are read from the resource manager under Resources.Culture. When a kind has no
 * key, or its string is missing or empty, the enum name is used instead. GenerateUniqueRegionName
 * fills a numbered format until it reaches a name that is not yet used.
 */
using WELBETOR.Plugins.PointCloud.Properties;
using WelbeTor.Plugins.PointCloud;
using System;
using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Clipping -tyyppien näyttönimet UI:ssa (lomakkeisto, valintapainikkeet).
    /// </summary>
    internal static class ClippingRegionTypeNames
    {
        public static string GetDisplayName(ClippingRegion region)
        {
            // A null region gives an empty string rather than a kind name.
            if (region == null)
                return string.Empty;
            return GetDisplayName(ClippingRegionFactory.GetKind(region));
        }

        public static string GetDisplayName(ClippingRegionKind kind)
        {
            var key = GetResourceKey(kind);
            if (string.IsNullOrEmpty(key))
                return kind.ToString();

            string text = Resources.ResourceManager.GetString(key, Resources.Culture);
            return string.IsNullOrEmpty(text) ? kind.ToString() : text;
        }

        /// <summary>Generates a unique UI label for a new named clipping region.</summary>
        public static string GenerateUniqueRegionName(IEnumerable<string> existingNames)
        {
            string format = Resources.ResourceManager.GetString(
                "IDS_ClippingRegions_DefaultNameFormat",
                Resources.Culture);
            // The fallback supplies a {0} placeholder for the number when the resource is absent
            // or empty.
            if (string.IsNullOrEmpty(format))
                format = "Clipping region {0}";

            // Ordinal comparison is case-sensitive, so "clipping region 1" does not block
            // "Clipping region 1". Blank existing names are ignored.
            var used = new HashSet<string>(StringComparer.Ordinal);
            if (existingNames != null)
            {
                foreach (string existingName in existingNames)
                {
                    if (!string.IsNullOrWhiteSpace(existingName))
                        used.Add(existingName);
                }
            }

            // With the default format and existing names "Clipping region 1" and "Clipping region
            // 2", candidates 1 and 2 are taken and "Clipping region 3" is returned. Gaps are
            // filled first, so with only "Clipping region 2" existing, the result is "Clipping
            // region 1".
            int number = 1;
            string candidate;
            do
            {
                candidate = string.Format(format, number);
                number++;
            }
            while (used.Contains(candidate));

            return candidate;
        }

        private static string GetResourceKey(ClippingRegionKind kind)
        {
            // HalfSpaceClippingRegion has a name key here even though ClippingRegionIcons gives it
            // no icon.
            switch (kind)
            {
                case ClippingRegionKind.InvertedClippingRegion:
                    return "IDS_ClippingRegionType_InvertedClippingRegion";
                case ClippingRegionKind.UnionClippingRegion:
                    return "IDS_ClippingRegionType_UnionClippingRegion";
                case ClippingRegionKind.IntersectionClippingRegion:
                    return "IDS_ClippingRegionType_IntersectionClippingRegion";
                case ClippingRegionKind.RectangularClippingRegion:
                    return "IDS_ClippingRegionType_RectangularClippingRegion";
                case ClippingRegionKind.CircularClippingRegion:
                    return "IDS_ClippingRegionType_CircularClippingRegion";
                case ClippingRegionKind.PolygonalClippingRegion:
                    return "IDS_ClippingRegionType_PolygonalClippingRegion";
                case ClippingRegionKind.BoundingBoxClippingRegion:
                    return "IDS_ClippingRegionType_BoundingBoxClippingRegion";
                case ClippingRegionKind.HalfSpaceClippingRegion:
                    return "IDS_ClippingRegionType_HalfSpaceClippingRegion";
                case ClippingRegionKind.CylindricalClippingRegion:
                    return "IDS_ClippingRegionType_CylindricalClippingRegion";
                case ClippingRegionKind.FiniteCylindricalClippingRegion:
                    return "IDS_ClippingRegionType_FiniteCylindricalClippingRegion";
                case ClippingRegionKind.SphericalClippingRegion:
                    return "IDS_ClippingRegionType_SphericalClippingRegion";
                default:
                    return null;
            }
        }
    }
}
