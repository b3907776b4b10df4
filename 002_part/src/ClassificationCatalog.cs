using System.Collections.Generic;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// One classification class of a point cloud: its class code, colour and number of points.
    /// </summary>
    public class PointClassInfo
    {
        public int Index { get; set; }

        public byte Red { get; set; }

        public byte Green { get; set; }

        public byte Blue { get; set; }

        public long Count { get; set; }
    }

    /// <summary>
    /// The classes of a point cloud.
    /// </summary>
    public class ClassificationCatalog
    {
        public bool HasClassification { get; set; }

        public List<PointClassInfo> Classes { get; set; }
    }
}
