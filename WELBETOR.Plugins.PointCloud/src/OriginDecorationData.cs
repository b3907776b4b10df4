/*
 * Groups a decoration point with a 3D position and a float size, without any logic.
 */
namespace WELBETOR.Plugins.PointCloud
{
    class OriginDecorationData
    {
        public WelbeTor.Model.Model3D.Visual.DecorationPoint Decoration { get; set; }
        public WelbeTor.Model.Model3D.Geometry.Point3D Position { get; set; }
        public float Size { get; set; }
    }
}
