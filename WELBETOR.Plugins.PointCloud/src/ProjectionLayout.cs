/*
 * Carries the settings for one projection: view, point-cloud operation, scale, render mode and
 * document.
 */
using System.Runtime.CompilerServices;

namespace WELBETOR.Plugins.PointCloud
{
    class ProjectionLayout

    {
        public WelbeTor.Model.Model2D.View2D View2D { get; set; }
        public WelbeTor.Model.Model3D.ExternalOperation PointCloudOperation { get; set; }        
        public double Scale { get; set; } = 1;
        public int ScaleIndex { get; set; } = -1;
        /// <summary>
        /// Static, so one value defaulting to 96 is shared by every layout, as is PointSize.
        /// </summary>
        public static int ResolutionDPI { get; set; } = 96;
        public RenderMode RenderMode { get; set; }
        public WelbeTor.Model.Document Document { get; set; }

        public static double PointSize { get; set; } = 1;
    }
}
