/*
 * Pairs a name with a clipping region. Clone copies the name and passes the region through
 * ClippingRegion.Clone, keeping a null region as null.
 */
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    public class NamedClippingRegion
    {
        #region Public properties
        public string Name { get; set; }

        public ClippingRegion Region { get; set; }
        #endregion

        public NamedClippingRegion Clone()
        {
            return new NamedClippingRegion
            {
                Name = Name,
                Region = Region != null? ClippingRegion.Clone(Region) : null,
            };
        }
    }
}
