/*
 * A JSON tree node: objects and arrays fill Children, and leaves fill Value.
 */
using System.Collections.Generic;

namespace WELBETOR.Plugins.PointCloud
{
    public class MetadataNode
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public List<MetadataNode> Children { get; } = new List<MetadataNode>();
    }
}
