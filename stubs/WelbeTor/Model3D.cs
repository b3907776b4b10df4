// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model.Model3D.Visual;

namespace WelbeTor.Model.Model3D
{
    public struct FloatVector
    {
        public float x;
        public float y;
        public float z;

        public FloatVector(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class View3D : View
    {
        internal View3D(Document document)
            : base(document)
        {
        }

        // The stand-in opens no window.
        public IntPtr HWnd => IntPtr.Zero;

        // Host side: size of the view in pixels.
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;

        // Host side: maps a model point to view pixels (x, y; z = depth). The stand-in has no
        // camera of its own, so without this nothing can be picked.
        public Func<FloatVector, FloatVector?> WorldToScreen { get; set; }

        // The stand-in has no camera to fit.
        public void ZoomAll()
        {
        }

        // Returns the decoration when its position lies within tolerance pixels of (x, y), else null;
        // screenPoint receives the decoration's position in view pixels.
        public object Pick(int x, int y, float tolerance, DecorationPoint decoration, ref FloatVector screenPoint)
        {
            if (decoration == null || WorldToScreen == null)
                return null;
            FloatVector? projected = WorldToScreen(decoration.Position);
            if (projected == null)
                return null;
            screenPoint = projected.Value;
            double dx = screenPoint.x - x;
            double dy = screenPoint.y - y;
            return dx * dx + dy * dy <= (double)tolerance * tolerance ? decoration : null;
        }
    }

    public class MenuEntry
    {
        internal MenuEntry(int id, string text, bool enabled, bool isChecked, Plugin plugin, Menu subMenu)
        {
            Id = id;
            Text = text;
            Enabled = enabled;
            Checked = isChecked;
            Plugin = plugin;
            SubMenu = subMenu;
        }

        public int Id { get; }
        public string Text { get; }
        public bool Enabled { get; }
        public bool Checked { get; }
        public Plugin Plugin { get; }
        public Menu SubMenu { get; }
    }

    public class Menu
    {
        private readonly List<MenuEntry> _items = new List<MenuEntry>();

        public Menu()
        {
        }

        public IReadOnlyList<MenuEntry> Items => _items.AsReadOnly();

        public void CreatePopup()
        {
        }

        public void Append(int id, string text, Plugin plugin) => Append(id, text, true, false, plugin);

        public void Append(int id, string text, bool enabled, bool isChecked, Plugin plugin)
        {
            _items.Add(new MenuEntry(id, text, enabled, isChecked, plugin, null));
        }

        public Menu AppendSubMenu(string text)
        {
            var subMenu = new Menu();
            _items.Add(new MenuEntry(0, text, true, false, null, subMenu));
            return subMenu;
        }

        // One entry a line, sub-menus indented: "[x] 12 Text" (x = checked, - = disabled).
        public override string ToString()
        {
            var text = new StringBuilder();
            Print(text, 0);
            return text.ToString();
        }

        private void Print(StringBuilder text, int depth)
        {
            foreach (var item in _items)
            {
                text.Append(' ', depth * 2);
                if (item.SubMenu != null)
                {
                    text.AppendLine(item.Text + " >");
                    item.SubMenu.Print(text, depth + 1);
                }
                else
                {
                    string mark = !item.Enabled ? "-" : item.Checked ? "x" : " ";
                    text.AppendLine($"[{mark}] {item.Id} {item.Text}");
                }
            }
        }
    }

    public class PropertyArray
    {
        public enum ReasonType
        {
            Properties
        }

        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        public PropertyArray(ReasonType reason)
        {
            Reason = reason;
        }

        public ReasonType Reason { get; }

        // Property name -> description, in the order added.
        public IReadOnlyList<KeyValuePair<string, string>> Items => _items.AsReadOnly();

        public void Add(string name, string description)
        {
            _items.Add(new KeyValuePair<string, string>(name, description));
        }
    }

    // An object type that a plug-in defines; the host keeps it inside an ExternalOperation.
    public abstract class ProxyObject
    {
        public enum PropertyChange
        {
            NoChanges,
            Update
        }

        protected ProxyObject()
        {
        }

        protected ProxyObject(IntPtr ownerHandle)
        {
            OwnerHandle = ownerHandle;
        }

        public IntPtr OwnerHandle { get; internal set; }
        public ExternalOperation Operation { get; internal set; }
        public ModelObject Owner { get; internal set; }
        public Plugin Plugin { get; internal set; }

        protected virtual int TypeID => 0;
        protected virtual string TypeName => GetType().Name;
        protected virtual int IconID => 0;
        protected virtual int Version => 0;

        protected virtual void Read(Stream stream, int version)
        {
        }

        protected virtual void Write(Stream stream)
        {
        }

        protected virtual void Draw(Graphics graphics)
        {
        }

        protected virtual bool Equals(ProxyObject obj) => ReferenceEquals(this, obj);

        protected virtual bool MakeGeometry() => true;

        protected virtual bool Edit(View view) => false;

        protected virtual bool OnCommand(int commandId, View view) => false;

        // True when the menu has entries to show.
        protected virtual bool GetContextMenu(Menu menu) => menu != null && menu.Items.Count > 0;

        protected virtual PropertyChange EditProperties() => PropertyChange.NoChanges;

        protected virtual void GetPropList(PropertyArray list)
        {
        }

        protected virtual string GetTextProp(string name) => string.Empty;

        // A new object of the same type from the owning plug-in, given this object's state
        // through Write and Read; without a plug-in object, a member-wise copy.
        protected virtual ProxyObject Clone(IntPtr ownerHandle)
        {
            ProxyObject copy = Plugin?.InvokeCreateObject(Owner?.Document, ownerHandle, TypeID);
            if (copy != null)
            {
                using (var stream = new MemoryStream())
                {
                    Write(stream);
                    stream.Position = 0;
                    copy.Read(stream, Version);
                }
            }
            else
            {
                copy = (ProxyObject)MemberwiseClone();
                copy.Operation = null;
                copy.Owner = null;
            }
            copy.OwnerHandle = ownerHandle;
            copy.Plugin = Plugin;
            return copy;
        }

        // The host's own calls into the protected members.
        internal int TypeIdValue => TypeID;
        internal string TypeNameValue => TypeName;
        internal int VersionValue => Version;
        internal void InvokeRead(Stream stream, int version) => Read(stream, version);
        internal void InvokeWrite(Stream stream) => Write(stream);
        internal bool InvokeMakeGeometry() => MakeGeometry();
        internal void InvokeGetPropList(PropertyArray list) => GetPropList(list);
        internal string InvokeGetTextProp(string name) => GetTextProp(name);
        internal ProxyObject InvokeClone(IntPtr ownerHandle) => Clone(ownerHandle);
    }

    public abstract class ProxyOperation : ProxyObject
    {
        protected ProxyOperation()
        {
        }

        protected ProxyOperation(IntPtr ownerHandle)
            : base(ownerHandle)
        {
        }
    }

    public class Object3D : ModelObject
    {
        public Object3D(Document document)
            : base(document)
        {
        }

        public override ObjectType GroupType => ObjectType.Object3D;
    }

    // A section cuts the model along its plane.
    public class Section3D : Object3D
    {
        public Section3D(Document document)
            : base(document)
        {
        }

        public Plane Plane { get; set; } = DocumentFile.XYPlane();

        internal override void WriteData(BinaryWriter writer) => writer.WritePlane(Plane);
        internal override void ReadData(ObjectReader reader) => Plane = reader.ReadPlane();
    }

    public class WorkSurface : Object3D
    {
        public WorkSurface(Document document)
            : base(document)
        {
        }

        public Page Page { get; set; }

        internal override void WriteData(BinaryWriter writer) => writer.WriteRef(Page);
        internal override void ReadData(ObjectReader reader) => reader.ReadRef<Page>(page => Page = page);
    }

    // A work plane (construction plane); as a section it cuts along its plane.
    public class Workplane : WorkSurface
    {
        public Workplane(Document document)
            : base(document)
        {
        }

        public override ObjectType GroupType => ObjectType.ConstructionPlane;
        public Plane Plane { get; set; } = DocumentFile.XYPlane();
        public double Scale { get; set; } = 1.0;

        internal override void WriteData(BinaryWriter writer)
        {
            base.WriteData(writer);
            writer.WritePlane(Plane);
            writer.Write(Scale);
        }

        internal override void ReadData(ObjectReader reader)
        {
            base.ReadData(reader);
            Plane = reader.ReadPlane();
            Scale = reader.Reader.ReadDouble();
        }
    }

    // A work plane through three points: the first is its origin, the second gives its X axis.
    public class OnPointsWorkplane : Workplane
    {
        private Point3D _first;
        private Point3D _second;
        private Point3D _third;

        public OnPointsWorkplane(Document document, Page page)
            : base(document)
        {
            Page = page;
        }

        public Point3D FirstPointOnWorkplane
        {
            get => _first;
            set { _first = value; UpdatePlane(); }
        }

        public Point3D SecondPointOnWorkplane
        {
            get => _second;
            set { _second = value; UpdatePlane(); }
        }

        public Point3D ThirdPointOnWorkplane
        {
            get => _third;
            set { _third = value; UpdatePlane(); }
        }

        private void UpdatePlane()
        {
            if (_first == null || _second == null || _third == null)
                return;
            BaseDirection a = _second - _first;
            BaseDirection b = _third - _first;
            var xAxis = new Direction(a.X, a.Y, a.Z);
            var normal = new Direction(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            // Points on one line give no plane; the previous plane stays.
            if (xAxis.Length > 0 && normal.Length > 0)
                Plane = new Plane(_first, normal, xAxis);
        }
    }

    public class Node3D : Object3D
    {
        public Node3D(Document document)
            : base(document)
        {
        }
    }

    public class CoordinateNode3DGeometry
    {
        internal CoordinateNode3DGeometry(Point3D point)
        {
            Point = point;
        }

        public Point3D Point { get; }
    }

    public class CoordinateNode3D : Node3D
    {
        public CoordinateNode3D(Document document)
            : base(document)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public CoordinateNode3DGeometry Geometry => new CoordinateNode3DGeometry(new Point3D(X, Y, Z));

        internal override void WriteData(BinaryWriter writer) => writer.WritePoint(Geometry.Point);

        internal override void ReadData(ObjectReader reader)
        {
            var point = reader.ReadPoint();
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }
    }

    public class LCSGeometry
    {
        public LCSGeometry(Point3D origin, Direction directionX, Direction directionY, Direction directionZ)
        {
            Origin = origin;
            DirectionX = directionX;
            DirectionY = directionY;
            DirectionZ = directionZ;
        }

        public Point3D Origin { get; }
        public Direction DirectionX { get; }
        public Direction DirectionY { get; }
        public Direction DirectionZ { get; }
    }

    // A local coordinate system.
    public class LCS : Object3D
    {
        public LCS(Document document)
            : base(document)
        {
        }

        public LCSGeometry Geometry { get; set; } = new LCSGeometry(
            new Point3D(0, 0, 0), new Direction(1, 0, 0), new Direction(0, 1, 0), new Direction(0, 0, 1));

        internal override void WriteData(BinaryWriter writer)
        {
            writer.WritePoint(Geometry.Origin);
            writer.WriteDirection(Geometry.DirectionX);
            writer.WriteDirection(Geometry.DirectionY);
            writer.WriteDirection(Geometry.DirectionZ);
        }

        internal override void ReadData(ObjectReader reader)
        {
            Geometry = new LCSGeometry(reader.ReadPoint(), reader.ReadDirection(), reader.ReadDirection(), reader.ReadDirection());
        }
    }

    // The document object that holds a plug-in's proxy object.
    public class ExternalOperation : Object3D
    {
        public ExternalOperation(ProxyObject proxyObject, Document document, Plugin plugin)
            : base(document)
        {
            ConstObject = proxyObject;
            Plugin = plugin;
            if (proxyObject != null)
            {
                proxyObject.Operation = this;
                proxyObject.Owner = this;
                proxyObject.Plugin = plugin;
                proxyObject.OwnerHandle = Handle;
                SetUniqueName(proxyObject.TypeNameValue);
            }
        }

        public ProxyObject ConstObject { get; }
        public Plugin Plugin { get; }
        public string Name { get; set; }

        // Host side: shown or hidden by the user.
        public bool Visible { get; set; } = true;

        // "name", or "name (2)", "name (3)" … when another operation of the document has it.
        public void SetUniqueName(string name)
        {
            var taken = new HashSet<string>(Document3D.GetExternalOperations(Document)
                .Where(op => op != this).Select(op => op.Name));
            string unique = name;
            for (int n = 2; taken.Contains(unique); n++)
                unique = $"{name} ({n})";
            Name = unique;
        }
    }

    public static class Document3D
    {
        public static IEnumerable<ExternalOperation> GetExternalOperations(Document document)
        {
            if (document == null)
                return new List<ExternalOperation>();
            return document.Objects.OfType<ExternalOperation>().ToList();
        }
    }
}
