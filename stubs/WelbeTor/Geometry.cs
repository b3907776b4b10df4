// Stand-in for the CAD host (not the host itself): see the README.
using System;

namespace WelbeTor.Model.Model3D.Geometry
{
    public class BasePoint3D
    {
        public BasePoint3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class Point3D : BasePoint3D
    {
        public Point3D(double x, double y, double z)
            : base(x, y, z)
        {
        }

        // The vector from b to a, with its length kept.
        public static BaseDirection operator -(Point3D a, Point3D b)
        {
            return new BaseDirection(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }

    // A vector; its length is kept as given (Direction is the unit-length kind).
    public class BaseDirection
    {
        public BaseDirection(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    // A unit direction: the constructor normalises (a zero vector stays zero).
    public class Direction : BaseDirection
    {
        public Direction(double x, double y, double z)
            : this(Normalise(x, y, z))
        {
        }

        private Direction((double X, double Y, double Z) v)
            : base(v.X, v.Y, v.Z)
        {
        }

        private static (double, double, double) Normalise(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return length > 0 ? (x / length, y / length, z / length) : (x, y, z);
        }

        public Direction CrossProduct(Direction other)
        {
            return new Direction(
                Y * other.Z - Z * other.Y,
                Z * other.X - X * other.Z,
                X * other.Y - Y * other.X);
        }

        // Dot product.
        public static double operator *(Direction a, BaseDirection b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }

    public class Plane
    {
        public Plane(Point3D origin, Direction normal, Direction xAxis)
        {
            Origin = origin;
            Normal = normal;
            XAxis = xAxis;
        }

        public Point3D Origin { get; }
        public Direction Normal { get; }
        public Direction XAxis { get; }

        // Orthogonal projection of the point onto the plane.
        public Point3D PointProjection(Point3D point)
        {
            double distance = Normal * (point - Origin);
            return new Point3D(
                point.X - Normal.X * distance,
                point.Y - Normal.Y * distance,
                point.Z - Normal.Z * distance);
        }
    }

    public class Box
    {
        public Box(Point3D minimum, Point3D maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public BasePoint3D Minimum { get; }
        public BasePoint3D Maximum { get; }
    }

    public class Axis
    {
        public Axis(Point3D origin, Direction direction)
        {
            Origin = origin;
            Direction = direction;
        }

        public Point3D Origin { get; }
        public Direction Direction { get; }
    }
}
