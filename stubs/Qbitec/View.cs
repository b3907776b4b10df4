// Stand-in for the native point-cloud engine (Qbitec), not the engine itself: see the README.
using System;
using System.Collections.Generic;

namespace Qbitec
{
    /// <summary>
    /// A drawing view, known by the caller's view id: the renders inserted into it and an
    /// orthographic camera looking from the south-east above (view direction (-1, 1, -1)),
    /// fitted like "zoom all" to the transformed points of those renders whenever they or the
    /// view size change. Pixels count from the top-left corner, y down.
    /// </summary>
    public sealed class View
    {
        private static readonly Dictionary<string, View> Views = new Dictionary<string, View>();
        private static readonly double[] Right = Render.Normalize(new double[] { 1, 1, 0 });
        private static readonly double[] Up = Render.Normalize(new double[] { -1, 1, 2 });

        private readonly List<Render> renders = new List<Render>();

        // Row-major view-projection into OpenGL clip space, and the eye's depth along Forward.
        private readonly double[] rows = new double[16];
        private double eyeDepth;
        private Viewport viewport;

        private View(string id)
        {
            Id = id;
        }

        public static double[] Forward { get; } = Render.Normalize(new double[] { -1, 1, -1 });

        public string Id { get; }

        public Viewport Viewport => viewport;

        /// <summary>The view with this id, or null when no render is inserted into it.</summary>
        public static View Find(string id)
        {
            Views.TryGetValue(id, out View view);
            return view;
        }

        /// <summary>Inserts the render (again) into the view with this id and refits the camera.</summary>
        public static View Insert(string id, Render render, int width, int height)
        {
            View view = Find(id);
            if (view == null)
            {
                view = new View(id);
                Views.Add(id, view);
            }

            render.View?.Remove(render);
            view.renders.Add(render);
            render.View = view;
            view.viewport = new Viewport { Width = (ulong)Math.Max(1, width), Height = (ulong)Math.Max(1, height) };
            view.Fit();
            return view;
        }

        public bool Contains(Render render)
        {
            return renders.Contains(render);
        }

        /// <summary>Takes the render out and refits the camera; a view left empty is forgotten.</summary>
        public void Remove(Render render)
        {
            if (renders.Remove(render))
            {
                render.View = null;
                if (renders.Count == 0)
                {
                    Views.Remove(Id);
                }
                else
                {
                    Fit();
                }
            }
        }

        public void Resize(int width, int height)
        {
            if (viewport.Width != (ulong)Math.Max(1, width) || viewport.Height != (ulong)Math.Max(1, height))
            {
                viewport.Width = (ulong)Math.Max(1, width);
                viewport.Height = (ulong)Math.Max(1, height);
                Fit();
            }
        }

        /// <summary>The view-projection matrix, column-major float[16].</summary>
        public float[] GetViewProjection()
        {
            float[] matrix = new float[16];
            for (int i = 0; i < 16; i++)
            {
                matrix[(i % 4) * 4 + i / 4] = (float)rows[i];
            }

            return matrix;
        }

        /// <summary>Pixel position of world[offset..offset + 2] and its distance from the eye.</summary>
        internal void Project(double[] world, int offset, out double x, out double y, out double depth)
        {
            double[] ndc = new double[2];
            for (int row = 0; row < 2; row++)
            {
                ndc[row] = rows[row * 4] * world[offset] + rows[row * 4 + 1] * world[offset + 1] + rows[row * 4 + 2] * world[offset + 2] + rows[row * 4 + 3];
            }

            x = viewport.X + (ndc[0] + 1) / 2 * viewport.Width;
            y = viewport.Y + (1 - ndc[1]) / 2 * viewport.Height;
            depth = Forward[0] * world[offset] + Forward[1] * world[offset + 1] + Forward[2] * world[offset + 2] - eyeDepth;
        }

        private void Fit()
        {
            double[] minimum = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] maximum = { double.MinValue, double.MinValue, double.MinValue };
            double[][] axes = { Right, Up, Forward };
            foreach (Render render in renders)
            {
                double[] world = render.World();
                for (int i = 0; i < world.Length; i += 3)
                {
                    for (int a = 0; a < 3; a++)
                    {
                        double value = axes[a][0] * world[i] + axes[a][1] * world[i + 1] + axes[a][2] * world[i + 2];
                        minimum[a] = Math.Min(minimum[a], value);
                        maximum[a] = Math.Max(maximum[a], value);
                    }
                }
            }

            if (minimum[0] > maximum[0])
            {
                minimum = new double[] { -1, -1, -1 };
                maximum = new double[] { 1, 1, 1 };
            }

            // Half the size of the view in metres: the points' extent plus a 10 % margin, at
            // equal scale on both screen axes (at least 1 mm).
            double pixelsPerMetre = Math.Min(viewport.Width / Math.Max(maximum[0] - minimum[0], 1e-3), viewport.Height / Math.Max(maximum[1] - minimum[1], 1e-3)) / 1.1;
            double halfWidth = viewport.Width / pixelsPerMetre / 2;
            double halfHeight = viewport.Height / pixelsPerMetre / 2;
            eyeDepth = minimum[2] - 1;
            double near = 1;
            double far = maximum[2] - minimum[2] + 2;
            double[] scales = { 1 / halfWidth, 1 / halfHeight, 2 / (far - near) };
            double[] offsets =
            {
                -(minimum[0] + maximum[0]) / 2 / halfWidth,
                -(minimum[1] + maximum[1]) / 2 / halfHeight,
                (-2 * eyeDepth - far - near) / (far - near)
            };
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    rows[row * 4 + column] = axes[row][column] * scales[row];
                }

                rows[row * 4 + 3] = offsets[row];
            }

            rows[12] = rows[13] = rows[14] = 0;
            rows[15] = 1;
        }
    }
}
