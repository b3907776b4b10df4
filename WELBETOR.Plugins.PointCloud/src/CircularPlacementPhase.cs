/*
 * Names the three phases of circular placement: center, radius, then placed.
 */
namespace WELBETOR.Plugins.PointCloud;

internal enum CircularPlacementPhase
{
    NeedCenter,
    NeedRadius,
    Placed,
}
