/*
 * Lists the three possible results of an attempt to create a boolean.
 */
namespace WELBETOR.Plugins.PointCloud;

internal enum BooleanCreateStatus
{
    Created,
    Recursion,
    Rejected,
}
