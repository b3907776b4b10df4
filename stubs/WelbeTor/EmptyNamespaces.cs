// Stand-in for the CAD host (not the host itself): see the README.
// Host namespaces that the plug-in imports but takes nothing from: one small type each, so that
// its using directives resolve.

namespace WelbeTor.Common
{
    // Target of the plug-in's unused alias `using Icons = WelbeTor.Common.Icons;`.
    public static class Icons
    {
    }
}

namespace WelbeTor.Common.Extensions
{
    public static class ExtensionsNamespace
    {
    }
}

namespace WelbeTor.Geometry
{
    public static class GeometryNamespace
    {
    }
}

namespace WelbeTor.Interop
{
    public static class InteropNamespace
    {
    }
}

namespace WelbeTor.Model.CoordinateSystem
{
    public static class CoordinateSystemNamespace
    {
    }
}

namespace WelbeTor.Model.Schema
{
    public static class SchemaNamespace
    {
    }
}

namespace WelbeTor.Model.Model3D.Transforms
{
    public static class TransformsNamespace
    {
    }
}

namespace WelbeTor.Model.Model3D.AcisControl
{
    public static class AcisControlNamespace
    {
    }
}

namespace WelbeTor.Primitives.Math
{
    public static class MathNamespace
    {
    }
}

namespace WelbeTor.Utilities.UI
{
    public static class UINamespace
    {
    }
}

namespace WelbeTor.Utilities.Native
{
    public static class NativeNamespace
    {
    }
}

namespace WelbeTor.Utilities.Base
{
    public static class BaseNamespace
    {
    }
}
