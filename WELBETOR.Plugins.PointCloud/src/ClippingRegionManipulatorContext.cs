/*
 * Bundles what a region manipulator works against: the document, point cloud object, external
 * operation, renderer and active view. It also holds callbacks for requesting a preview refresh
 * and for reporting a handled screen click.
 */
using System;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal sealed class ClippingRegionManipulatorContext
    {
        public Document Document { get; set; }
        public PointCloudObject PointCloudObject { get; set; }
        public ExternalOperation ExternalOperation { get; set; }
        public RenderWrapper Render { get; set; }
        public View3D ActiveView { get; set; }
        public Action RequestPreviewUpdate { get; set; }
        public Action NotifyScreenClickHandled { get; set; }
    }
}
