// Stand-in for the CAD host (not the host itself): see the README.

namespace WelbeTor.Drawing
{
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public struct Rectangle
    {
        public Rectangle(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public Point Center => new Point((MinX + MaxX) / 2, (MinY + MaxY) / 2);
    }
}

namespace WelbeTor.Dialogs
{
    // An icon as the host's dialogs take it.
    public class Icon
    {
        public Icon(System.Drawing.Icon source)
        {
            Source = source;
        }

        public System.Drawing.Icon Source { get; }
    }
}
