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
    /// Keeps the points inside any of its regions.
    /// </summary>
    public class UnionClippingRegion : ClippingRegion
    {
        private ClippingRegion[] regions;

        public UnionClippingRegion()
            : this(new ClippingRegion[0])
        {
        }

        public UnionClippingRegion(ClippingRegion[] regions)
        {
            Regions = regions;
        }

        public ClippingRegion[] Regions
        {
            get => regions;
            set => regions = Module1.CopyClippingRegions(value);
        }

        public void AddRegion(ClippingRegion region)
        {
            Regions = Module1.AppendClippingRegion(regions, region);
        }
    }

    /// <summary>
    /// Keeps the points inside all of its regions.
    /// </summary>
    public class IntersectionClippingRegion : ClippingRegion
    {
        private ClippingRegion[] regions;

        public IntersectionClippingRegion()
            : this(new ClippingRegion[0])
        {
        }

        public IntersectionClippingRegion(ClippingRegion[] regions)
        {
            Regions = regions;
        }

        public ClippingRegion[] Regions
        {
            get => regions;
            set => regions = Module1.CopyClippingRegions(value);
        }

        public void AddRegion(ClippingRegion region)
        {
            Regions = Module1.AppendClippingRegion(regions, region);
        }
    }
}
