/*
 * Pairs a display name with a numeric scale factor in a plain value type.
 */
namespace WELBETOR.Plugins.PointCloud
{
    public struct StandardScale
    {
        public string Name;
        public double Scale;

        public StandardScale (string name, double scale)
        {
            Name = name;
            Scale = scale;
        }
    }
}
