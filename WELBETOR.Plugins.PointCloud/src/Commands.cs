/*
 * Declares the delegate signatures for running and checking commands, and the numeric identifiers
 * for commands, icons, proxy objects and per-object commands.
 */
using System;
using System.Windows.Forms;

using WelbeTor.Interop;
using WelbeTor.Model;

namespace WELBETOR.Plugins.PointCloud;

internal delegate void RunCommand( Document document, CommandInfo info);
internal delegate bool CanRunCommand( Document document, CommandInfo info);

internal enum ObjectTypeIcons
{
    PointCloudObject = 0  
}
internal enum TFProxyObjectsId
{
    PointCloudObject = 1 
}

internal enum Commands
{
    Convert = 1 ,
    Open,
    Link,
    Transform,
    Projection,
    CreateNodes,
    CreatePlanes,
    Cut,
    ClippingRegions,
    Classes,
    /// <summary>
    /// Classes implicitly takes 10, so End marks one past the last command.
    /// </summary>
    End = 11
}

internal enum ObjectCommands
{
    NoRender = 11,
    /// <summary>
    /// RenderMode1 through RenderModeN reserve ids 12 to 1012, which is 1001 render modes.
    /// </summary>
    RenderMode1 = 12,
    RenderModeN = 1012,
    ApplySection,
    ExportPoints,
    ShowMetadataInfo,
    NoActiveClippingRegion,
    /// <summary>
    /// Implicitly 1017; with ClippingRegionN at 2017 this reserves 1001 region ids.
    /// </summary>
    ClippingRegion1,
    ClippingRegionN = 2017,
}
