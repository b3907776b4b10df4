namespace WELBETOR.Plugins.PointCloud;

/// <summary>
/// Where the origin/anchor of an object's insertion point should be placed relative
/// to the object's bounding box. The short names follow the convention used in
/// WelbeTor's Bounding Box Properties panel: the first part is the min or max of the
/// X axis, the second part is min or max of the Y axis, and the third part is
/// min or max of the Z axis.
/// </summary>
public enum BoundingBoxOrigin
{
    /// <summary>No change to the existing origin or orientation.</summary>
    None = -1,
    /// <summary>Center of the bounding box.</summary>
    Center,
    /// <summary>
    /// The names read as X, then Y, then Z, each min or max. MinMinMin is the low corner on all
    /// three axes and MaxMaxMax is the high corner.
    /// </summary>
    MinMinMin,
    MaxMinMin,
    MinMaxMin,
    MaxMaxMin,
    MinMinMax,
    MaxMinMax,
    MinMaxMax,
    MaxMaxMax,
    /// <summary>
    /// Each of these is the center of one face of the box, the one at the min or max of the named
    /// axis.
    /// </summary>
    CenterMinX,
    CenterMaxX,
    CenterMinY,
    CenterMaxY,
    CenterMinZ,
    CenterMaxZ,
}
