// Stand-in for the native point-cloud engine (Qbitec), not the engine itself: see the README.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Qbitec
{
    /// <summary>
    /// One placed cloud: a model matrix (column-major float[16], metres), cutting planes, hidden
    /// classes, display settings and the clipping handed over by the caller. Points cut away by a
    /// section or in a hidden class are neither picked, exported nor drawn.
    /// </summary>
    public sealed class Render
    {
        private const int PlaneNeighbours = 12;

        private readonly float[] model = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        private readonly List<(double[] Origin, double[] Normal, bool Reverse)> sections = new List<(double[], double[], bool)>();
        private readonly HashSet<int> hiddenClasses = new HashSet<int>();

        public Render(Cloud cloud)
        {
            Cloud = cloud ?? throw new ArgumentNullException("cloud");
            PointSize = cloud.PointSize;
            Brightness = cloud.Brightness;
            Contrast = cloud.Contrast;
        }

        public Cloud Cloud { get; }

        /// <summary>The view the render is inserted into, or null.</summary>
        public View View { get; internal set; }

        public float PointSize { get; set; }

        public float Brightness { get; set; }

        public float Contrast { get; set; }

        public float Transparency { get; set; }

        /// <summary>The clipping volume as handed over (null = none); the stand-in keeps it but does not clip.</summary>
        public object Clipping { get; private set; }

        public float[] ClippingMatrix { get; private set; }

        public void SetClipping(object region, float[] modelMatrix)
        {
            Clipping = region;
            ClippingMatrix = region == null ? null : (float[])modelMatrix?.Clone();
        }

        public float[] GetModel()
        {
            return (float[])model.Clone();
        }

        public void SetModel(float[] matrix)
        {
            if (matrix == null || matrix.Length != 16)
            {
                throw new ArgumentException("A model matrix is 16 floats, column-major.", "matrix");
            }

            Array.Copy(matrix, model, 16);
        }

        public void ClearSections()
        {
            sections.Clear();
        }

        /// <summary>
        /// A cutting plane in world metres: points on the normal's side are cut away, or the
        /// points behind the plane when reverse is set.
        /// </summary>
        public void AddSection(double[] origin, double[] normal, bool reverse)
        {
            sections.Add(((double[])origin.Clone(), (double[])normal.Clone(), reverse));
        }

        public void SetHiddenClasses(IEnumerable<int> codes)
        {
            hiddenClasses.Clear();
            hiddenClasses.UnionWith(codes);
        }

        /// <summary>
        /// Nearest-to-the-eye visible point whose pixel lies within tolerance of (x, y) in the
        /// view the render is inserted into (its pixel position rounded); returns its distance from
        /// the eye, or -1.
        /// </summary>
        public double Pick(int x, int y, int tolerance, out double[] point)
        {
            point = null;
            double nearest = -1;
            if (View == null)
            {
                return nearest;
            }

            double[] world = World();
            foreach (int i in Visible(world))
            {
                View.Project(world, i * 3, out double screenX, out double screenY, out double depth);
                if (Math.Abs(screenX - x) <= tolerance + 0.5 && Math.Abs(screenY - y) <= tolerance + 0.5 && (point == null || depth < nearest))
                {
                    nearest = depth;
                    point = new[] { world[i * 3], world[i * 3 + 1], world[i * 3 + 2] };
                }
            }

            return nearest;
        }

        /// <summary>
        /// Picks a point and fits a plane through it and its nearest visible neighbours (the
        /// normal is the direction of least spread, turned towards the eye).
        /// </summary>
        public bool PickPlane(int x, int y, int tolerance, out double[] point, out double[] normal, out double[] xAxis)
        {
            normal = xAxis = null;
            if (Pick(x, y, tolerance, out point) < 0)
            {
                return false;
            }

            double[] world = World();
            double[] p = point;
            List<int> neighbours = Visible(world).OrderBy(i => Distance2(world, i * 3, p)).Take(PlaneNeighbours).ToList();
            normal = LeastSpread(world, neighbours);
            if (normal == null)
            {
                return false;
            }

            if (Dot(normal, View.Forward) > 0)
            {
                normal = Scale(normal, -1);
            }

            xAxis = Normalize(Cross(Math.Abs(normal[2]) < 0.9 ? new double[] { 0, 0, 1 } : new double[] { 0, 1, 0 }, normal));
            return true;
        }

        /// <summary>
        /// Writes the visible points in world metres in the points file format; false (and no
        /// file) when there is none.
        /// </summary>
        public bool Export(string path)
        {
            double[] world = World();
            List<int> visible = Visible(world).ToList();
            if (visible.Count == 0)
            {
                return false;
            }

            using (StreamWriter writer = new StreamWriter(path))
            {
                foreach (int i in visible)
                {
                    string line = string.Join(" ", Enumerable.Range(0, 3).Select(axis => ((float)world[i * 3 + axis]).ToString("R", CultureInfo.InvariantCulture)));
                    if (Cloud.Colors != null)
                    {
                        line += " " + Cloud.Colors[i * 3] + " " + Cloud.Colors[i * 3 + 1] + " " + Cloud.Colors[i * 3 + 2];
                    }

                    if (Cloud.Classes != null)
                    {
                        line += " " + Cloud.Classes[i];
                    }

                    writer.WriteLine(line);
                }
            }

            return true;
        }

        /// <summary>
        /// Draws the visible points orthographically onto the plane (origin, normal, in-plane X
        /// axis; Y = normal x X) within [minU, maxU] x [minV, maxV] metres of plane coordinates as
        /// a PNG of width x height pixels, the points nearest the normal's side on top.
        /// </summary>
        public bool DrawProjection(string imagePath, double[] origin, double[] normal, double[] xAxis,
            double minU, double minV, double maxU, double maxV, int width, int height, double pointSize)
        {
            if (width <= 0 || height <= 0 || (long)width * height > 100000000L || !(maxU > minU) || !(maxV > minV))
            {
                return false;
            }

            double[] yAxis = Cross(normal, xAxis);
            double[] world = World();
            float size = (float)Math.Max(1.0, pointSize);
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                foreach (int i in Visible(world).OrderBy(i => Dot(world, i * 3, normal, origin)))
                {
                    double u = Dot(world, i * 3, xAxis, origin);
                    double v = Dot(world, i * 3, yAxis, origin);
                    if (u < minU || u > maxU || v < minV || v > maxV)
                    {
                        continue;
                    }

                    brush.Color = PointColor(i);
                    float px = (float)((u - minU) / (maxU - minU) * width);
                    float py = (float)((maxV - v) / (maxV - minV) * height);
                    graphics.FillRectangle(brush, px - size / 2, py - size / 2, size, size);
                }

                bitmap.Save(imagePath, ImageFormat.Png);
            }

            return true;
        }

        /// <summary>All points through the model matrix, x, y, z each.</summary>
        internal double[] World()
        {
            float[] positions = Cloud.Positions;
            double[] world = new double[positions.Length];
            for (int i = 0; i < positions.Length; i += 3)
            {
                for (int row = 0; row < 3; row++)
                {
                    world[i + row] = (double)model[row] * positions[i] + (double)model[4 + row] * positions[i + 1]
                        + (double)model[8 + row] * positions[i + 2] + model[12 + row];
                }
            }

            return world;
        }

        private IEnumerable<int> Visible(double[] world)
        {
            for (int i = 0; i < Cloud.Count; i++)
            {
                if (Cloud.Classes != null && hiddenClasses.Contains(Cloud.Classes[i]))
                {
                    continue;
                }

                bool kept = true;
                foreach (var section in sections)
                {
                    double side = Dot(world, i * 3, section.Normal, section.Origin);
                    kept &= section.Reverse ? side >= 0 : side <= 0;
                }

                if (kept)
                {
                    yield return i;
                }
            }
        }

        private Color PointColor(int i)
        {
            if (Cloud.Colors != null)
            {
                return Color.FromArgb(Cloud.Colors[i * 3], Cloud.Colors[i * 3 + 1], Cloud.Colors[i * 3 + 2]);
            }

            return Cloud.Classes != null ? Color.FromArgb(unchecked((int)0xFF000000) | Cloud.ClassColor(Cloud.Classes[i])) : Color.Black;
        }

        /// <summary>
        /// Unit eigenvector of the neighbours' covariance with the smallest eigenvalue, the dominant
        /// one of (trace * I - covariance); null for fewer than 3 points or no spread.
        /// </summary>
        private static double[] LeastSpread(double[] world, List<int> points)
        {
            if (points.Count < 3)
            {
                return null;
            }

            double[] mean = new double[3];
            foreach (int i in points)
            {
                for (int a = 0; a < 3; a++)
                {
                    mean[a] += world[i * 3 + a] / points.Count;
                }
            }

            double[,] m = new double[3, 3];
            foreach (int i in points)
            {
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        m[a, b] -= (world[i * 3 + a] - mean[a]) * (world[i * 3 + b] - mean[b]);
                    }
                }
            }

            double trace = -(m[0, 0] + m[1, 1] + m[2, 2]);
            if (trace <= 0)
            {
                return null;
            }

            for (int a = 0; a < 3; a++)
            {
                m[a, a] += trace;
            }

            // Repeated squaring leaves a multiple of v * v^T for the dominant eigenvector v.
            for (int step = 0; step < 32; step++)
            {
                double[,] square = new double[3, 3];
                double largest = 0;
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        square[a, b] = m[a, 0] * m[0, b] + m[a, 1] * m[1, b] + m[a, 2] * m[2, b];
                        largest = Math.Max(largest, Math.Abs(square[a, b]));
                    }
                }

                for (int a = 0; a < 9; a++)
                {
                    m[a / 3, a % 3] = square[a / 3, a % 3] / largest;
                }
            }

            double[] v = Enumerable.Range(0, 3).Select(b => new[] { m[0, b], m[1, b], m[2, b] }).OrderByDescending(c => Dot(c, c)).First();
            v = Normalize(v);
            return double.IsNaN(v[0]) ? null : v;
        }

        private static double Distance2(double[] world, int offset, double[] p)
        {
            double dx = world[offset] - p[0], dy = world[offset + 1] - p[1], dz = world[offset + 2] - p[2];
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>direction . (world[offset..] - origin)</summary>
        private static double Dot(double[] world, int offset, double[] direction, double[] origin)
        {
            return direction[0] * (world[offset] - origin[0]) + direction[1] * (world[offset + 1] - origin[1]) + direction[2] * (world[offset + 2] - origin[2]);
        }

        internal static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        internal static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        internal static double[] Scale(double[] a, double factor)
        {
            return new[] { a[0] * factor, a[1] * factor, a[2] * factor };
        }

        internal static double[] Normalize(double[] a)
        {
            return Scale(a, 1 / Math.Sqrt(Dot(a, a)));
        }
    }
}
