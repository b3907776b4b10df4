/*
 * Plain data holders: SelectedPlane stores a plane's frame and its points, and
 * SelectedPlaneEventArgs carries one through plane events.
 */
using WelbeTor.Model.Model3D.Geometry;
using System;
using System.Collections.Generic;
namespace WELBETOR.Plugins.PointCloud;

public class SelectedPlane
{
    public Point3D Origin { get; set; }
    public Direction Normal { get; set; }
    public Direction XAxis { get; set; }
    public Plane Plane { get; set; }
    /// <summary>
    /// Starts as an empty list, not null.
    /// </summary>
    public List<Point3D> Points { get; set; } = new List<Point3D>();
}

public class SelectedPlaneEventArgs : EventArgs
{
    public SelectedPlane Plane { get; set; }
}
