namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// Keeps the points outside its region.
    /// </summary>
    public class InvertedClippingRegion : ClippingRegion
    {
        public InvertedClippingRegion(ClippingRegion region)
        {
            Region = region;
        }

        public ClippingRegion Region { get; set; }
    }

    /// <summary>
    /// A region made of child regions; the array is copied on every assignment.
    /// </summary>
    public abstract class CompositeClippingRegion : ClippingRegion
    {
        private ClippingRegion[] regions;

        protected CompositeClippingRegion(ClippingRegion[] regions)
        {
            Regions = regions;
        }

        public ClippingRegion[] Regions
        {
            get => regions;
            set => regions = BridgeUtils.CopyClippingRegions(value);
        }

        public void AddRegion(ClippingRegion region)
        {
            ClippingRegion[] grown = new ClippingRegion[regions.Length + 1];
            regions.CopyTo(grown, 0);
            grown[regions.Length] = region;
            Regions = grown;
        }
    }

    /// <summary>
    /// Keeps the points inside any of its regions.
    /// </summary>
    public class UnionClippingRegion : CompositeClippingRegion
    {
        public UnionClippingRegion()
            : base(new ClippingRegion[0])
        {
        }

        public UnionClippingRegion(ClippingRegion[] regions)
            : base(regions)
        {
        }
    }

    /// <summary>
    /// Keeps the points inside all of its regions.
    /// </summary>
    public class IntersectionClippingRegion : CompositeClippingRegion
    {
        public IntersectionClippingRegion()
            : base(new ClippingRegion[0])
        {
        }

        public IntersectionClippingRegion(ClippingRegion[] regions)
            : base(regions)
        {
        }
    }
}
