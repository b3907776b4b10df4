// Stand-in for the CAD host (not the host itself): see the README.
using System.IO;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;

namespace WelbeTor.Model.Model2D
{
    // A drawing-page view.
    public class View2D : View
    {
        internal View2D(Document document, Page page)
            : base(document)
        {
            Page = page;
        }

        public Page Page { get; }
    }

    public class Object2D : ModelObject
    {
        public Object2D(Document document)
            : base(document)
        {
        }

        public override ObjectType GroupType => ObjectType.Object2D;
        public Page Page { get; set; }

        internal override void WriteData(BinaryWriter writer) => writer.WriteRef(Page);
        internal override void ReadData(ObjectReader reader) => reader.ReadRef<Page>(page => Page = page);
    }

    public class Node : Object2D
    {
        public Node(Document document)
            : base(document)
        {
        }
    }

    public class FreeNode : Node
    {
        public FreeNode(Document document)
            : base(document)
        {
        }

        public double X { get; set; }
        public double Y { get; set; }

        internal override void WriteData(BinaryWriter writer)
        {
            base.WriteData(writer);
            writer.Write(X);
            writer.Write(Y);
        }

        internal override void ReadData(ObjectReader reader)
        {
            base.ReadData(reader);
            X = reader.Reader.ReadDouble();
            Y = reader.Reader.ReadDouble();
        }
    }

    // A raster picture placed between two nodes.
    public class Picture : Object2D
    {
        public enum FixingMode
        {
            FitWhole
        }

        public Picture(Document document)
            : base(document)
        {
        }

        public string FilePath { get; set; }
        public Node Node1 { get; set; }
        public Node Node2 { get; set; }
        public FixingMode PictureFixingMode { get; set; }

        internal override void WriteData(BinaryWriter writer)
        {
            base.WriteData(writer);
            writer.Write(FilePath ?? string.Empty);
            writer.WriteRef(Node1);
            writer.WriteRef(Node2);
            writer.Write((int)PictureFixingMode);
        }

        internal override void ReadData(ObjectReader reader)
        {
            base.ReadData(reader);
            FilePath = reader.Reader.ReadString();
            reader.ReadRef<Node>(node => Node1 = node);
            reader.ReadRef<Node>(node => Node2 = node);
            PictureFixingMode = (FixingMode)reader.Reader.ReadInt32();
        }
    }

    // A work plane tied to a drawing page: BaseNode on the page shows TargetNode of the model, and
    // the two corners bound it.
    public class Model2DWorkplane : Workplane
    {
        public Model2DWorkplane(Document document)
            : base(document)
        {
        }

        public Node BaseNode { get; set; }
        public Node FirstBoundCorner { get; set; }
        public Node SecondBoundCorner { get; set; }
        public Node3D TargetNode { get; set; }

        internal override void WriteData(BinaryWriter writer)
        {
            base.WriteData(writer);
            writer.WriteRef(BaseNode);
            writer.WriteRef(FirstBoundCorner);
            writer.WriteRef(SecondBoundCorner);
            writer.WriteRef(TargetNode);
        }

        internal override void ReadData(ObjectReader reader)
        {
            base.ReadData(reader);
            reader.ReadRef<Node>(node => BaseNode = node);
            reader.ReadRef<Node>(node => FirstBoundCorner = node);
            reader.ReadRef<Node>(node => SecondBoundCorner = node);
            reader.ReadRef<Node3D>(node => TargetNode = node);
        }
    }

    // A work plane of one of the standard views, through the origin.
    public class StandardWorkplane : Model2DWorkplane
    {
        public enum StandardType
        {
            Front,
            Back,
            Left,
            Right,
            Top,
            Bottom,
            Wp_Front
        }

        public StandardWorkplane(Document document, StandardType type)
            : base(document)
        {
            Type = type;
            Plane = StandardPlane(type);
        }

        public StandardType Type { get; private set; }

        internal override void WriteData(BinaryWriter writer)
        {
            writer.Write((int)Type);
            base.WriteData(writer);
        }

        internal override void ReadData(ObjectReader reader)
        {
            Type = (StandardType)reader.Reader.ReadInt32();
            base.ReadData(reader);
        }

        // Normal toward the viewer, X axis to the viewer's right.
        private static Plane StandardPlane(StandardType type)
        {
            var origin = new Point3D(0, 0, 0);
            switch (type)
            {
                case StandardType.Back:
                    return new Plane(origin, new Direction(0, 1, 0), new Direction(-1, 0, 0));
                case StandardType.Left:
                    return new Plane(origin, new Direction(-1, 0, 0), new Direction(0, -1, 0));
                case StandardType.Right:
                    return new Plane(origin, new Direction(1, 0, 0), new Direction(0, 1, 0));
                case StandardType.Top:
                    return new Plane(origin, new Direction(0, 0, 1), new Direction(1, 0, 0));
                case StandardType.Bottom:
                    return new Plane(origin, new Direction(0, 0, -1), new Direction(1, 0, 0));
                default:
                    return new Plane(origin, new Direction(0, -1, 0), new Direction(1, 0, 0));
            }
        }
    }
}
