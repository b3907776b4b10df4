/*
 * Distinguishes the four kinds of node in a clipping region tree.
 */
namespace WELBETOR.Plugins.PointCloud;

public enum ClippingRegionTreeNodeKind
{
    NamedRoot,
    Boolean,
    Inverter,
    Terminal,
}
