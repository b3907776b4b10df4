/*
 * Holds an external operation, its point cloud object and a display name, passed along when the
 * selection changes.
 */
using WelbeTor.Model.Model3D;
using System.ComponentModel;

namespace WELBETOR.Plugins.PointCloud
{
    public class PointCloudObjectItem
    {
        public ExternalOperation ExternalOperation { get; set; }
        internal PointCloudObject PointCloudObject { get; set; }
        public string DisplayName { get; set; }
    }
}
