using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Rakentaa nimetyistä clipping alueista TreeView -puun. Juurisolmu = nimetty alue.
    /// </summary>
    internal static class ClippingRegionTreeBuilder
    {
        /// <summary>
        /// Nimetty alue on juurisolmu.
        /// </summary>
        public static IList<ClippingRegionTreeItem> BuildRoots(IEnumerable<NamedClippingRegion> namedRegions)
        {
            var roots = new List<ClippingRegionTreeItem>();
            // A null input yields an empty list rather than an exception.
            if (namedRegions == null)
                return roots;

            foreach (var named in namedRegions)
            {
                // Null entries are skipped so one missing region does not stop the rest.
                if (named == null)
                    continue;
                // Passing a null parent makes each named region a root.
                roots.Add(ClippingRegionTreeEditor.CreateRootItem(named, parent: null));
            }

            return roots;
        }
    }
}
