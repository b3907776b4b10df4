using System;
using WelbeTor;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// View point cloud plugin factory.
    /// </summary>
    public class PointCloudPluginFactory : PluginFactory
    {
        /// <summary>
        /// Get plugin name.
        /// </summary>
        public override string Name => Resources.IDS_Plugin_Name;

        /// <summary>
        /// Get plugin ID.
        /// </summary>
        public override Guid ID => new Guid("3078DBEF-6396-4F56-BE07-EFA7FE3FD47F");

        /// <summary>
        /// Create plugin instance.
        /// </summary>
        /// <returns>Point cloud plugin.</returns>
        public override Plugin CreateInstance()
        {
            // Each call creates a separate plugin that keeps a reference to this factory. The ID
            // above is fixed so the host sees the same plugin identity each time, while the name
            // follows the resource culture.
            return new PointCloudPlugin(this);
        }
    }
}
