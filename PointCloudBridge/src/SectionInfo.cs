namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// One cutting element of a render: the object id of a host section or work plane, and
    /// whether the kept side is reversed.
    /// </summary>
    public class SectionInfo
    {
        public SectionInfo(uint id, bool reverse)
        {
            Id = id;
            Reverse = reverse;
        }

        public uint Id { get; }

        public bool Reverse { get; }
    }
}
