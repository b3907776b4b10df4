/*
 * Names the three axes and two transformation kinds with explicit values.
 */
namespace WELBETOR.Plugins.PointCloud;

public enum TransformationAxis
{
    X=0,
    Y=1,
    Z=2
}
public enum TransformationType
{
    Rotation=0,
    Translation=1
}
