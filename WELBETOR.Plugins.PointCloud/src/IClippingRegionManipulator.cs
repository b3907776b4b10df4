/*
 * Defines two interfaces: one for an object bound to a clipping region through Attach and Detach,
 * which also updates visuals and is disposable, and one for mouse down, move and up in a 3D view.
 */
using WelbeTor.Model.Model3D;
using WelbeTor.Primitives.Math;

namespace WELBETOR.Plugins.PointCloud;

internal interface IClippingRegionManipulator
{
    WelbeTor.Plugins.PointCloud.ClippingRegion Region { get; }

    void Attach( ClippingRegionManipulatorContext context, WelbeTor.Plugins.PointCloud.ClippingRegion region );

    void Detach();

    void UpdateVisuals();

    void Dispose();
}

internal interface IClippingRegionScreenInputHandler
{
    bool HandleViewMouseDown( View3D view, int x, int y );

    bool HandleViewMouseMove( View3D view, int x, int y );

    bool HandleViewMouseUp( View3D view, int x, int y );
}
