/*
 * Provides helper routines for a point-cloud bridge: an opt-in trace log controlled by registry
 * flags, raw-pointer math on 4x4 float matrices, defensive copies of viewports, vertices and
 * region arrays, and a binary format for clipping regions. WriteClippingRegion and
 * ReadClippingRegion must stay mirror images. Each region starts with an int kind tag, then fields
 * in a fixed order, and composite regions recurse into their children. The bounding-box branches
 * of both methods call WriteClipTrace, which checks the registry on every call and appends to a
 * file in the temp directory only when a flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using WelbeTor.Plugins.PointCloud;
using Microsoft.Win32;

internal unsafe partial class BridgeUtils
{
    /// <summary>
    /// Opens the key under HKEY_LOCAL_MACHINE read-only and treats a missing key, a missing value
    /// or any exception as false. A DWORD is returned as an int and is true when nonzero. A string
    /// is true only for "1" or "true", ignoring case. Any other value type also gives false.
    /// </summary>
    internal static bool ReadRegistryFlag(string subKeyPath, string valueName)
    {
        try
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyPath, false);
            if (key == null)
            {
                return false;
            }

            object value = key.GetValue(valueName);
            if (value == null)
            {
                return false;
            }

            if (value.GetType() == typeof(int))
            {
                return (int)value != 0;
            }

            string text = value as string;
            if (text != null)
            {
                return string.Equals(text, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Checks the native key first and then the 32-bit redirected WOW6432Node key, so the flag set
    /// under either one turns tracing on.
    /// </summary>
    internal static bool IsClipRegionTraceEnabled()
    {
        string valueName = "ClipRegionTrace";
        return ReadRegistryFlag("SOFTWARE\\welbeTor\\Applications\\PointCloud", valueName)
            || ReadRegistryFlag("SOFTWARE\\WOW6432Node\\welbeTor\\Applications\\PointCloud", valueName);
    }

    /// <summary>
    /// Tracing is opt-in and re-read from the registry each call, so toggling the flag takes effect
    /// without a restart. Any failure in building the path or appending the text is swallowed so
    /// tracing can never break the caller.
    /// </summary>
    internal static void WriteClipTrace(string stage, string message)
    {
        if (!IsClipRegionTraceEnabled())
        {
            return;
        }

        try
        {
            // TEMP wins over TMP; when neither is set, nothing is written.
            string directory = Environment.GetEnvironmentVariable("TEMP");
            if (string.IsNullOrEmpty(directory))
            {
                directory = Environment.GetEnvironmentVariable("TMP");
            }

            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            string path = Path.Combine(directory, "welbetor-pointcloud-clip-trace.log");
            // Produces a line such as "[14:03:07.125] [cpp-read] min=..." in local time, ending
            // with the platform newline so each call adds exactly one line.
            string line = string.Format(
                "[{0:HH:mm:ss.fff}] [{1}] {2}{3}",
                DateTime.Now,
                stage,
                message,
                Environment.NewLine);
            File.AppendAllText(path, line);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Treats the 16 floats as a column-major matrix, with the translation in elements 12 to 14,
    /// and applies it to a 3-component point. Elements 3, 7, 11 and 15 are never read, so there is
    /// no perspective divide. Products are summed in double and rounded to float once. For example,
    /// with identity and matrix[12]=10, point (1,2,3) gives (11,2,3). The output is written one
    /// component at a time, so output must not alias point.
    /// </summary>
    internal static void TransformPoint(float* matrix, float* point, float* output)
    {
        output[0] = (float)((double)matrix[0] * point[0] + (double)matrix[4] * point[1] + (double)matrix[8] * point[2] + matrix[12]);
        output[1] = (float)((double)matrix[1] * point[0] + (double)matrix[5] * point[1] + (double)matrix[9] * point[2] + matrix[13]);
        output[2] = (float)((double)matrix[2] * point[0] + (double)matrix[6] * point[1] + (double)matrix[10] * point[2] + matrix[14]);
    }

    /// <summary>
    /// Swaps per axis so each minimum component is no greater than its maximum. For example, min
    /// (5,0,2) and max (1,3,2) become (1,0,2) and (5,3,2). Equal components are left as they are.
    /// </summary>
    internal static void OrderMinMax(float* minimum, float* maximum)
    {
        for (int i = 0; i < 3; i++)
        {
            if (minimum[i] > maximum[i])
            {
                float swap = minimum[i];
                minimum[i] = maximum[i];
                maximum[i] = swap;
            }
        }
    }

    /// <summary>
    /// Forwards all five pointers unchanged to TransformBoundingBox.
    /// </summary>
    internal static void TransformBounds(float* matrix, float* localMinimum, float* localMaximum, float* worldMinimum, float* worldMaximum)
    {
        TransformBoundingBox(matrix, localMinimum, localMaximum, worldMinimum, worldMaximum);
    }

    /// <summary>
    /// Copies a column-major 16-float array into Matrix4f, where Mrc is row r, column c:
    /// matrix[0..3] fill column 1 and matrix[12..15] fill column 4. This matches the element order
    /// TransformPoint reads and the order WriteMatrix4f writes.
    /// </summary>
    internal static Matrix4f ToMatrix4f(float* matrix)
    {
        Matrix4f result = default(Matrix4f);
        result.M11 = matrix[0];
        result.M21 = matrix[1];
        result.M31 = matrix[2];
        result.M41 = matrix[3];
        result.M12 = matrix[4];
        result.M22 = matrix[5];
        result.M32 = matrix[6];
        result.M42 = matrix[7];
        result.M13 = matrix[8];
        result.M23 = matrix[9];
        result.M33 = matrix[10];
        result.M43 = matrix[11];
        result.M14 = matrix[12];
        result.M24 = matrix[13];
        result.M34 = matrix[14];
        result.M44 = matrix[15];
        return result;
    }

    /// <summary>
    /// Only validates the argument; the returned pointer comes straight from the managed viewport.
    /// </summary>
    internal static Qbitec.Viewport* ToNativeViewport(Viewport viewport)
    {
        if (viewport == null)
        {
            throw new ArgumentNullException("viewport");
        }

        return viewport.GetNativeViewport();
    }

    /// <summary>
    /// Builds a new Viewport with the four position and size fields copied, so later edits to
    /// either object do not affect the other.
    /// </summary>
    internal static Viewport CloneViewport(Viewport viewport)
    {
        if (viewport == null)
        {
            throw new ArgumentNullException("viewport");
        }

        Viewport copy = new Viewport();
        copy.X = viewport.X;
        copy.Y = viewport.Y;
        copy.Width = viewport.Width;
        copy.Height = viewport.Height;
        return copy;
    }

    /// <summary>
    /// Both arguments are checked before any field is assigned, so a null never leaves the target
    /// half-updated.
    /// </summary>
    internal static void CopyViewport(Viewport target, Viewport source)
    {
        if (target == null)
        {
            throw new ArgumentNullException("target");
        }

        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        target.X = source.X;
        target.Y = source.Y;
        target.Width = source.Width;
        target.Height = source.Height;
    }

    /// <summary>
    /// Rejects null and zero-length arrays. The result is a new array with the same elements, so
    /// resizing or reassigning slots in the caller's array does not affect it.
    /// </summary>
    internal static Vector2f[] CopyVertices(Vector2f[] vertices)
    {
        if (vertices == null)
        {
            throw new ArgumentNullException("vertices");
        }

        if (vertices.Length == 0)
        {
            throw new ArgumentException("Vertices must not be empty.", "vertices");
        }

        Vector2f[] copy = new Vector2f[vertices.Length];
        vertices.CopyTo(copy, 0);
        return copy;
    }

    /// <summary>
    /// An empty array is allowed here, unlike CopyVertices. The null check runs over the copy, so
    /// the result is validated even if the source array changes afterwards. Region objects
    /// themselves are shared, not cloned.
    /// </summary>
    internal static ClippingRegion[] CopyClippingRegions(ClippingRegion[] regions)
    {
        if (regions == null)
        {
            throw new ArgumentNullException("regions");
        }

        ClippingRegion[] copy = new ClippingRegion[regions.Length];
        regions.CopyTo(copy, 0);
        for (int i = 0; i < copy.Length; i++)
        {
            if (copy[i] == null)
            {
                throw new ArgumentException("Region array must not contain null entries.", "regions");
            }
        }

        return copy;
    }

    /// <summary>
    /// Decodes exactly length bytes as UTF-8 and does not stop at a terminating zero.
    /// </summary>
    internal static string ReadNativeString(sbyte* data, ulong length)
    {
        return new string(data, 0, (int)length, Encoding.UTF8);
    }

    /// <summary>
    /// Each component is written as a 4-byte float, X before Y; ReadVector2f reads them in the same
    /// order.
    /// </summary>
    internal static void WriteVector2f(BinaryWriter writer, Vector2f vector)
    {
        writer.Write(vector.X);
        writer.Write(vector.Y);
    }

    internal static Vector2f ReadVector2f(BinaryReader reader)
    {
        float x = reader.ReadSingle();
        float y = reader.ReadSingle();
        return new Vector2f(x, y);
    }

    internal static void WriteVector3f(BinaryWriter writer, Vector3f vector)
    {
        writer.Write(vector.X);
        writer.Write(vector.Y);
        writer.Write(vector.Z);
    }

    internal static Vector3f ReadVector3f(BinaryReader reader)
    {
        Vector3f vector = new Vector3f(0f, 0f, 0f);
        vector.X = reader.ReadSingle();
        vector.Y = reader.ReadSingle();
        vector.Z = reader.ReadSingle();
        return vector;
    }

    /// <summary>
    /// Writes the 16 elements column by column, the same order ToMatrix4f takes from a native
    /// array, for 64 bytes in all; ReadMatrix4f must read them in this sequence.
    /// </summary>
    internal static void WriteMatrix4f(BinaryWriter writer, Matrix4f matrix)
    {
        writer.Write(matrix.M11);
        writer.Write(matrix.M21);
        writer.Write(matrix.M31);
        writer.Write(matrix.M41);
        writer.Write(matrix.M12);
        writer.Write(matrix.M22);
        writer.Write(matrix.M32);
        writer.Write(matrix.M42);
        writer.Write(matrix.M13);
        writer.Write(matrix.M23);
        writer.Write(matrix.M33);
        writer.Write(matrix.M43);
        writer.Write(matrix.M14);
        writer.Write(matrix.M24);
        writer.Write(matrix.M34);
        writer.Write(matrix.M44);
    }

    internal static Matrix4f ReadMatrix4f(BinaryReader reader)
    {
        Matrix4f matrix = default(Matrix4f);
        matrix.M11 = reader.ReadSingle();
        matrix.M21 = reader.ReadSingle();
        matrix.M31 = reader.ReadSingle();
        matrix.M41 = reader.ReadSingle();
        matrix.M12 = reader.ReadSingle();
        matrix.M22 = reader.ReadSingle();
        matrix.M32 = reader.ReadSingle();
        matrix.M42 = reader.ReadSingle();
        matrix.M13 = reader.ReadSingle();
        matrix.M23 = reader.ReadSingle();
        matrix.M33 = reader.ReadSingle();
        matrix.M43 = reader.ReadSingle();
        matrix.M14 = reader.ReadSingle();
        matrix.M24 = reader.ReadSingle();
        matrix.M34 = reader.ReadSingle();
        matrix.M44 = reader.ReadSingle();
        return matrix;
    }

    internal static void WriteViewport(BinaryWriter writer, Viewport viewport)
    {
        writer.Write(viewport.X);
        writer.Write(viewport.Y);
        writer.Write(viewport.Width);
        writer.Write(viewport.Height);
    }

    /// <summary>
    /// Reads each field as an 8-byte unsigned integer, so WriteViewport's writer.Write calls must
    /// resolve to the ulong overload for the stream to line up.
    /// </summary>
    internal static Viewport ReadViewport(BinaryReader reader)
    {
        Viewport viewport = new Viewport();
        viewport.X = reader.ReadUInt64();
        viewport.Y = reader.ReadUInt64();
        viewport.Width = reader.ReadUInt64();
        viewport.Height = reader.ReadUInt64();
        return viewport;
    }

    /// <summary>
    /// Each region is written as its int kind tag followed by its fields. The type tests run in a
    /// fixed order and the first match wins. Composite kinds recurse, so the output is a pre-order
    /// tree. For example, an inverted sphere is Inverted tag, Spherical tag, center X, Y, Z, then
    /// radius.
    /// </summary>
    internal static void WriteClippingRegion(BinaryWriter writer, ClippingRegion region)
    {
        if (region == null)
        {
            throw new ArgumentNullException("region");
        }

        InvertedClippingRegion inverted = region as InvertedClippingRegion;
        if (inverted != null)
        {
            writer.Write((int)ClippingRegionKind.Inverted);
            WriteClippingRegion(writer, inverted.Region);
            return;
        }

        UnionClippingRegion union = region as UnionClippingRegion;
        if (union != null)
        {
            writer.Write((int)ClippingRegionKind.Union);
            ClippingRegion[] unionRegions = union.Regions;
            writer.Write(unionRegions.Length);
            for (int i = 0; i < unionRegions.Length; i++)
            {
                WriteClippingRegion(writer, unionRegions[i]);
            }
            return;
        }

        IntersectionClippingRegion intersection = region as IntersectionClippingRegion;
        if (intersection != null)
        {
            writer.Write((int)ClippingRegionKind.Intersection);
            ClippingRegion[] intersectionRegions = intersection.Regions;
            writer.Write(intersectionRegions.Length);
            for (int i = 0; i < intersectionRegions.Length; i++)
            {
                WriteClippingRegion(writer, intersectionRegions[i]);
            }
            return;
        }

        RectangularClippingRegion rectangular = region as RectangularClippingRegion;
        if (rectangular != null)
        {
            writer.Write((int)ClippingRegionKind.Rectangular);
            WriteVector2f(writer, rectangular.Minimum);
            WriteVector2f(writer, rectangular.Maximum);
            WriteViewport(writer, rectangular.ClipViewport);
            WriteMatrix4f(writer, rectangular.ViewProjection);
            return;
        }

        CircularClippingRegion circular = region as CircularClippingRegion;
        if (circular != null)
        {
            writer.Write((int)ClippingRegionKind.Circular);
            WriteVector2f(writer, circular.Center);
            writer.Write(circular.Radius);
            WriteViewport(writer, circular.ClipViewport);
            WriteMatrix4f(writer, circular.ViewProjection);
            return;
        }

        PolygonalClippingRegion polygonal = region as PolygonalClippingRegion;
        if (polygonal != null)
        {
            writer.Write((int)ClippingRegionKind.Polygonal);
            Vector2f[] vertices = polygonal.Vertices;
            writer.Write(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                WriteVector2f(writer, vertices[i]);
            }
            WriteViewport(writer, polygonal.ClipViewport);
            WriteMatrix4f(writer, polygonal.ViewProjection);
            return;
        }

        BoundingBoxClippingRegion boundingBox = region as BoundingBoxClippingRegion;
        if (boundingBox != null)
        {
            writer.Write((int)ClippingRegionKind.BoundingBox);
            float minX = boundingBox.Minimum.X;
            float minY = boundingBox.Minimum.Y;
            float minZ = boundingBox.Minimum.Z;
            float maxX = boundingBox.Maximum.X;
            float maxY = boundingBox.Maximum.Y;
            float maxZ = boundingBox.Maximum.Z;
            writer.Write(minX);
            writer.Write(minY);
            writer.Write(minZ);
            writer.Write(maxX);
            writer.Write(maxY);
            writer.Write(maxZ);
            string trace = string.Format(
                "min=({0:F6},{1:F6},{2:F6}) max=({3:F6},{4:F6},{5:F6}) stream=({0:F6},{1:F6},{2:F6})..({3:F6},{4:F6},{5:F6})",
                minX, minY, minZ, maxX, maxY, maxZ);
            WriteClipTrace("cpp-write", trace);
            return;
        }

        HalfSpaceClippingRegion halfSpace = region as HalfSpaceClippingRegion;
        if (halfSpace != null)
        {
            writer.Write((int)ClippingRegionKind.HalfSpace);
            WriteVector3f(writer, halfSpace.Normal);
            WriteVector3f(writer, halfSpace.Point);
            return;
        }

        CylindricalClippingRegion cylindrical = region as CylindricalClippingRegion;
        if (cylindrical != null)
        {
            writer.Write((int)ClippingRegionKind.Cylindrical);
            WriteVector3f(writer, cylindrical.Point);
            WriteVector3f(writer, cylindrical.Direction);
            writer.Write(cylindrical.Radius);
            return;
        }

        FiniteCylindricalClippingRegion finiteCylindrical = region as FiniteCylindricalClippingRegion;
        if (finiteCylindrical != null)
        {
            writer.Write((int)ClippingRegionKind.FiniteCylindrical);
            WriteVector3f(writer, finiteCylindrical.Start);
            WriteVector3f(writer, finiteCylindrical.End);
            writer.Write(finiteCylindrical.Radius);
            return;
        }

        SphericalClippingRegion spherical = region as SphericalClippingRegion;
        if (spherical != null)
        {
            writer.Write((int)ClippingRegionKind.Spherical);
            WriteVector3f(writer, spherical.Center);
            writer.Write(spherical.Radius);
            return;
        }

        // Reached when the region matches none of the type tests above; the exception message
        // includes the type name.
        throw new InvalidDataException("Unsupported clipping region type: " + region.TypeName());
    }

    /// <summary>
    /// Rejects a negative count read from the stream so the loops that use it never see a negative
    /// bound; zero is accepted.
    /// </summary>
    private static int ReadElementCount(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0)
        {
            throw new InvalidDataException("Invalid element count.");
        }

        return count;
    }

    /// <summary>
    /// Consumes exactly the bytes WriteClippingRegion produced for one region, recursing for nested
    /// kinds. EnsureSufficientExecutionStack throws InsufficientExecutionStackException when
    /// nesting is too deep, before the stack overflows. Any tag not listed in the switch falls to
    /// the default case and throws. A truncated stream surfaces as an exception from BinaryReader.
    /// </summary>
    internal static ClippingRegion ReadClippingRegion(BinaryReader reader)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // The int tag is cast without a range check; unknown values are caught only by the switch
        // default.
        ClippingRegionKind kind = (ClippingRegionKind)reader.ReadInt32();
        switch (kind)
        {
            case ClippingRegionKind.Inverted:
                return new InvertedClippingRegion(ReadClippingRegion(reader));

            case ClippingRegionKind.Union:
            {
                int count = ReadElementCount(reader);
                // Children are read in order until count is reached, so one malformed child fails
                // the whole union.
                List<ClippingRegion> regions = new List<ClippingRegion>();
                for (int i = 0; i < count; i++)
                {
                    regions.Add(ReadClippingRegion(reader));
                }
                return new UnionClippingRegion(regions.ToArray());
            }

            case ClippingRegionKind.Intersection:
            {
                int count = ReadElementCount(reader);
                List<ClippingRegion> regions = new List<ClippingRegion>();
                for (int i = 0; i < count; i++)
                {
                    regions.Add(ReadClippingRegion(reader));
                }
                return new IntersectionClippingRegion(regions.ToArray());
            }

            case ClippingRegionKind.Rectangular:
            {
                Vector2f minimum = ReadVector2f(reader);
                Vector2f maximum = ReadVector2f(reader);
                // The viewport comes after the two corners and before the matrix, matching the
                // write order.
                Viewport viewport = ReadViewport(reader);
                Matrix4f viewProjection = ReadMatrix4f(reader);
                return new RectangularClippingRegion(minimum, maximum, viewport, viewProjection);
            }

            case ClippingRegionKind.Circular:
            {
                Vector2f center = ReadVector2f(reader);
                float radius = reader.ReadSingle();
                Viewport viewport = ReadViewport(reader);
                Matrix4f viewProjection = ReadMatrix4f(reader);
                return new CircularClippingRegion(center, radius, viewport, viewProjection);
            }

            case ClippingRegionKind.Polygonal:
            {
                int count = ReadElementCount(reader);
                List<Vector2f> vertices = new List<Vector2f>();
                for (int i = 0; i < count; i++)
                {
                    vertices.Add(ReadVector2f(reader));
                }
                Viewport viewport = ReadViewport(reader);
                Matrix4f viewProjection = ReadMatrix4f(reader);
                return new PolygonalClippingRegion(vertices.ToArray(), viewport, viewProjection);
            }

            // Reads the six floats in the writer's order (all of min, then all of max) and logs
            // them under "cpp-read" so they can be compared with the matching "cpp-write" line.
            // Min and max are used as read; nothing here reorders them.
            case ClippingRegionKind.BoundingBox:
            {
                float minX = reader.ReadSingle();
                float minY = reader.ReadSingle();
                float minZ = reader.ReadSingle();
                float maxX = reader.ReadSingle();
                float maxY = reader.ReadSingle();
                float maxZ = reader.ReadSingle();
                Vector3f minimum = new Vector3f(0f, 0f, 0f);
                minimum.X = minX;
                minimum.Y = minY;
                minimum.Z = minZ;
                Vector3f maximum = new Vector3f(0f, 0f, 0f);
                maximum.X = maxX;
                maximum.Y = maxY;
                maximum.Z = maxZ;
                string trace = string.Format(
                    "min=({0:F6},{1:F6},{2:F6}) max=({3:F6},{4:F6},{5:F6}) stream=({0:F6},{1:F6},{2:F6})..({3:F6},{4:F6},{5:F6})",
                    minX, minY, minZ, maxX, maxY, maxZ);
                WriteClipTrace("cpp-read", trace);
                return new BoundingBoxClippingRegion(minimum, maximum);
            }

            case ClippingRegionKind.HalfSpace:
            {
                Vector3f normal = ReadVector3f(reader);
                Vector3f point = ReadVector3f(reader);
                return new HalfSpaceClippingRegion(normal, point);
            }

            case ClippingRegionKind.Cylindrical:
            {
                Vector3f point = ReadVector3f(reader);
                Vector3f direction = ReadVector3f(reader);
                float radius = reader.ReadSingle();
                return new CylindricalClippingRegion(point, direction, radius);
            }

            case ClippingRegionKind.FiniteCylindrical:
            {
                Vector3f start = ReadVector3f(reader);
                Vector3f end = ReadVector3f(reader);
                float radius = reader.ReadSingle();
                return new FiniteCylindricalClippingRegion(start, end, radius);
            }

            case ClippingRegionKind.Spherical:
            {
                Vector3f center = ReadVector3f(reader);
                float radius = reader.ReadSingle();
                return new SphericalClippingRegion(center, radius);
            }

            default:
                throw new InvalidDataException("Unsupported clipping region kind.");
        }
    }

    /// <summary>
    /// Starts with no classification and an empty, non-null class list, so callers can add to
    /// Classes at once.
    /// </summary>
    internal static ClassificationCatalog CreateClassificationCatalog()
    {
        ClassificationCatalog catalog = new ClassificationCatalog();
        catalog.HasClassification = false;
        catalog.Classes = new List<PointClassInfo>();
        return catalog;
    }

    /// <summary>
    /// A null catalog is ignored. The existing list is cleared rather than replaced, so any code
    /// holding a reference to Classes sees it emptied.
    /// </summary>
    internal static void ClearClassificationCatalog(ClassificationCatalog catalog)
    {
        if (catalog == null)
        {
            return;
        }

        catalog.HasClassification = false;
        if (catalog.Classes != null)
        {
            catalog.Classes.Clear();
        }
    }
}
