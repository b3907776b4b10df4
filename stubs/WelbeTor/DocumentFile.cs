// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelbeTor.Model.Model2D;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;

namespace WelbeTor.Model
{
    // The stand-in's own document file, a plain binary file (BinaryWriter, UTF-8):
    //   string  "WelbeTor stand-in document", int 1 (format version)
    //   double  linear unit (metres per user unit)
    //   int     object count, then per object in document order:
    //           string kind (type name), uint object id, int length, that many bytes of data
    //           (ExternalOperation: string name, bool visible, string plug-in id, int type id,
    //            int version, int length + the bytes the proxy object's Write gave;
    //            other kinds: their geometry and the ids of the objects they refer to)
    //   int     view count, then per view: byte 3 (View3D: int width, int height) or
    //           byte 2 (View2D: uint page id)
    //   int     index of the active view (-1: none)
    internal static class DocumentFile
    {
        private const string Magic = "WelbeTor stand-in document";
        private const int FormatVersion = 1;

        internal static Plane XYPlane() => new Plane(new Point3D(0, 0, 0), new Direction(0, 0, 1), new Direction(1, 0, 0));

        // Raises the saving-document event in the attached plug-ins, then writes the file.
        internal static void Save(Document document, string path)
        {
            document.Raise(p => p.InvokeSavingDocument(new DocumentEventArgs(document)));
            using (var writer = new BinaryWriter(File.Create(path), Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(document.Properties.LinearUnit.CoefficientToBase);
                var objects = document.Objects.Where(o => Kinds.ContainsKey(o.GetType().Name) || o is ExternalOperation).ToList();
                writer.Write(objects.Count);
                foreach (var obj in objects)
                {
                    using (var data = new MemoryStream())
                    using (var dataWriter = new BinaryWriter(data, Encoding.UTF8))
                    {
                        if (obj is ExternalOperation operation)
                            WriteOperation(dataWriter, operation);
                        else
                            obj.WriteData(dataWriter);
                        dataWriter.Flush();
                        writer.Write(obj.GetType().Name);
                        writer.Write((uint)obj.ObjectId);
                        writer.Write((int)data.Length);
                        writer.Write(data.ToArray());
                    }
                }

                writer.Write(document.Views.Count);
                foreach (var view in document.Views)
                {
                    if (view is View2D view2D)
                    {
                        writer.Write((byte)2);
                        writer.WriteRef(view2D.Page);
                    }
                    else
                    {
                        var view3D = (View3D)view;
                        writer.Write((byte)3);
                        writer.Write(view3D.Width);
                        writer.Write(view3D.Height);
                    }
                }
                writer.Write(document.Views.ToList().IndexOf(document.ActiveView));
            }
            document.FilePath = path;
            document.Changed = false;
        }

        private static void WriteOperation(BinaryWriter writer, ExternalOperation operation)
        {
            writer.Write(operation.Name ?? string.Empty);
            writer.Write(operation.Visible);
            ProxyObject proxy = operation.ConstObject;
            writer.Write((operation.Plugin?.ID ?? Guid.Empty).ToString());
            writer.Write(proxy?.TypeIdValue ?? 0);
            writer.Write(proxy?.VersionValue ?? 0);
            using (var stream = new MemoryStream())
            {
                proxy?.InvokeWrite(stream);
                writer.Write((int)stream.Length);
                writer.Write(stream.ToArray());
            }
        }

        // Reads a document; proxy objects are made again by their plug-ins (among the loaded ones)
        // through CreateObject and Read. Raises no events: the caller does.
        internal static Document Open(string path, IEnumerable<Plugin> plugins)
        {
            var document = new Document();
            var fixups = new List<Action>();
            var proxyReads = new List<Action>();
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                if (reader.ReadString() != Magic || reader.ReadInt32() != FormatVersion)
                    throw new InvalidDataException($"'{path}' is not a document of this host.");
                document.Properties.LinearUnit.CoefficientToBase = reader.ReadDouble();
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string kind = reader.ReadString();
                    var id = (ObjectId)reader.ReadUInt32();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    var dataReader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
                    if (kind == nameof(ExternalOperation))
                    {
                        ReadOperation(dataReader, document, id, plugins, proxyReads);
                        continue;
                    }
                    document.ForcedId = id;
                    ModelObject obj = Kinds.TryGetValue(kind, out var create) ? create(document) : null;
                    document.ForcedId = null;
                    if (obj == null)
                        document.Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Warning, $"Object {(uint)id} of unknown kind '{kind}' was left out."));
                    else
                        obj.ReadData(new ObjectReader(dataReader, document, fixups));
                }

                int viewCount = reader.ReadInt32();
                for (int i = 0; i < viewCount; i++)
                {
                    if (reader.ReadByte() == 2)
                        document.AddView(new View2D(document, document.GetObjectById((ObjectId)reader.ReadUInt32()) as Page));
                    else
                        document.AddView(new View3D(document) { Width = reader.ReadInt32(), Height = reader.ReadInt32() });
                }
                int active = reader.ReadInt32();
                document.ActiveView = active >= 0 && active < document.Views.Count ? document.Views[active] : null;
            }
            fixups.ForEach(fixup => fixup());
            proxyReads.ForEach(read => read());
            document.FilePath = path;
            document.Changed = false;
            return document;
        }

        private static void ReadOperation(BinaryReader reader, Document document, ObjectId id, IEnumerable<Plugin> plugins, List<Action> proxyReads)
        {
            string name = reader.ReadString();
            bool visible = reader.ReadBoolean();
            Guid pluginId = Guid.Parse(reader.ReadString());
            int typeId = reader.ReadInt32();
            int version = reader.ReadInt32();
            byte[] data = reader.ReadBytes(reader.ReadInt32());

            Plugin plugin = plugins.FirstOrDefault(p => p.ID == pluginId);
            ProxyObject proxy = plugin?.InvokeCreateObject(document, new IntPtr((long)(uint)id), typeId);
            if (proxy == null)
            {
                document.Diagnostics.Add(new DiagnosticsMessage(DiagnosticsMessageType.Warning,
                    $"Object {(uint)id} ('{name}') of plug-in {pluginId}, type {typeId}, could not be made again."));
                return;
            }
            document.ForcedId = id;
            new ExternalOperation(proxy, document, plugin) { Name = name, Visible = visible };
            proxyReads.Add(() => proxy.InvokeRead(new MemoryStream(data), version));
        }

        // The kinds of model object (type names) this file keeps besides ExternalOperation.
        private static readonly Dictionary<string, Func<Document, ModelObject>> Kinds = new Dictionary<string, Func<Document, ModelObject>>
        {
            [nameof(Object3D)] = d => new Object3D(d),
            [nameof(Section3D)] = d => new Section3D(d),
            [nameof(Workplane)] = d => new Workplane(d),
            [nameof(OnPointsWorkplane)] = d => new OnPointsWorkplane(d, null),
            [nameof(Model2DWorkplane)] = d => new Model2DWorkplane(d),
            [nameof(StandardWorkplane)] = d => new StandardWorkplane(d, StandardWorkplane.StandardType.Front),
            [nameof(Node3D)] = d => new Node3D(d),
            [nameof(CoordinateNode3D)] = d => new CoordinateNode3D(d),
            [nameof(LCS)] = d => new LCS(d),
            [nameof(Page)] = d => new Page(d),
            [nameof(Node)] = d => new Node(d),
            [nameof(FreeNode)] = d => new FreeNode(d),
            [nameof(Picture)] = d => new Picture(d),
        };

        internal static void WriteRef(this BinaryWriter writer, ModelObject obj) => writer.Write(obj == null ? 0u : (uint)obj.ObjectId);

        internal static void WritePoint(this BinaryWriter writer, BasePoint3D point)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }

        internal static void WriteDirection(this BinaryWriter writer, BaseDirection direction)
        {
            writer.Write(direction.X);
            writer.Write(direction.Y);
            writer.Write(direction.Z);
        }

        internal static void WritePlane(this BinaryWriter writer, Plane plane)
        {
            writer.WritePoint(plane.Origin);
            writer.WriteDirection(plane.Normal);
            writer.WriteDirection(plane.XAxis);
        }
    }

    // Reads one object's data; references to other objects are set once all are read.
    internal class ObjectReader
    {
        private readonly List<Action> _fixups;

        internal ObjectReader(BinaryReader reader, Document document, List<Action> fixups)
        {
            Reader = reader;
            Document = document;
            _fixups = fixups;
        }

        internal BinaryReader Reader { get; }
        internal Document Document { get; }

        internal void ReadRef<T>(Action<T> set) where T : ModelObject
        {
            var id = (ObjectId)Reader.ReadUInt32();
            _fixups.Add(() => set(Document.GetObjectById(id) as T));
        }

        internal double? ReadNullable()
        {
            bool hasValue = Reader.ReadBoolean();
            double value = Reader.ReadDouble();
            return hasValue ? value : (double?)null;
        }

        internal Point3D ReadPoint() => new Point3D(Reader.ReadDouble(), Reader.ReadDouble(), Reader.ReadDouble());

        internal Direction ReadDirection() => new Direction(Reader.ReadDouble(), Reader.ReadDouble(), Reader.ReadDouble());

        internal Plane ReadPlane() => new Plane(ReadPoint(), ReadDirection(), ReadDirection());
    }
}
