using System;
using System.Collections.Generic;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// A render of one point cloud, placed by a model matrix (column-major float[16], metres),
    /// cut by sections and clipped by a clipping region. Results are in metres.
    /// </summary>
    public sealed unsafe class RenderWrapper : IDisposable
    {
        private RenderWrapper(Qbitec.Render native)
        {
            Native = native;
        }

        /// <summary>The view id the plug-in ties this render to.</summary>
        public string ID { get; set; }

        /// <summary>The colouring mode; null = not drawn.</summary>
        public RenderMode Mode { get; set; }

        /// <summary>The sections in order; UpdateSections applies them.</summary>
        public List<SectionInfo> Sections { get; } = new List<SectionInfo>();

        public string ActiveClippingRegionName { get; set; }

        public float PointSize { get => Native.PointSize; set => Native.PointSize = value; }

        public float Brightness { get => Native.Brightness; set => Native.Brightness = value; }

        public float Contrast { get => Native.Contrast; set => Native.Contrast = value; }

        public float Transparency { get => Native.Transparency; set => Native.Transparency = value; }

        public float MaxPointSize => Native.Cloud.MaxPointSize;

        public float DefaultPointSize => Native.Cloud.PointSize;

        public Box OriginalBox => ToBox(Native.Cloud.Minimum, Native.Cloud.Maximum);

        public Box TransformedBox
        {
            get
            {
                float[] minimum = new float[3];
                float[] maximum = new float[3];
                fixed (float* matrix = Native.GetModel(), localMinimum = Native.Cloud.Minimum, localMaximum = Native.Cloud.Maximum)
                fixed (float* worldMinimum = minimum, worldMaximum = maximum)
                {
                    BridgeUtils.TransformBounds(matrix, localMinimum, localMaximum, worldMinimum, worldMaximum);
                }

                return ToBox(minimum, maximum);
            }
        }

        internal Qbitec.Render Native { get; }

        /// <summary>The clipping region last handed over (a copy), or null.</summary>
        internal ClippingRegion ClippingRegion => (ClippingRegion)Native.Clipping;

        internal float[] ClippingMatrix => Native.ClippingMatrix;

        public void SetModelTransformation(float[] matrix)
        {
            Native.SetModel(matrix);
        }

        /// <summary>
        /// Copies the model matrix into matrix, which is replaced by a new float[16] when null.
        /// </summary>
        public void GetModelTransformation(ref float[] matrix)
        {
            if (matrix == null || matrix.Length != 16)
            {
                matrix = new float[16];
            }

            Array.Copy(Native.GetModel(), matrix, 16);
        }

        /// <summary>The reference position stored with the source, or null.</summary>
        public Point3D GetReferencePosition()
        {
            return ToPoint(Native.Cloud.Reference);
        }

        /// <summary>
        /// Cuts the render by the planes of the listed Section3D or Workplane objects of the
        /// document (converted from user units to metres). Ids that resolve to neither are
        /// skipped; without a document the current cuts stay.
        /// </summary>
        public void UpdateSections(Document document)
        {
            if (document == null)
            {
                return;
            }

            double metres = document.Properties.LinearUnit.CoefficientToBase;
            Native.ClearSections();
            foreach (SectionInfo section in Sections)
            {
                ModelObject target = section == null ? null : document.GetObjectById((ObjectId)section.Id);
                Plane plane = target is Section3D cut ? cut.Plane : (target as Workplane)?.Plane;
                if (plane != null)
                {
                    Point3D origin = plane.Origin;
                    Direction normal = plane.Normal;
                    Native.AddSection(new[] { origin.X * metres, origin.Y * metres, origin.Z * metres }, new[] { normal.X, normal.Y, normal.Z }, section.Reverse);
                }
            }
        }

        /// <summary>
        /// Replaces the clipping volume (null = none) with a copy of region; modelMatrix maps it
        /// into the cloud's space.
        /// </summary>
        public void UpdateClippingRegions(ClippingRegion region, float[] modelMatrix = null)
        {
            Native.SetClipping(region == null ? null : ClippingRegion.Clone(region), modelMatrix);
        }

        public Point3D PickPoint(int x, int y, int tolerance)
        {
            Native.Pick(x, y, tolerance, out double[] point);
            return ToPoint(point);
        }

        /// <summary>
        /// The nearest visible point within tolerance pixels of (x, y) and its distance from the
        /// eye; a negative distance (and a null point) when nothing is hit.
        /// </summary>
        public double PickPointWithDistance(int x, int y, int tolerance, out Point3D point)
        {
            double distance = Native.Pick(x, y, tolerance, out double[] hit);
            point = ToPoint(hit);
            return distance;
        }

        /// <summary>
        /// Picks a point and the plane fitted through the points around it (normal towards the
        /// eye).
        /// </summary>
        public bool PickPlane(int x, int y, int tolerance, out Point3D point, out Plane plane)
        {
            bool hit = Native.PickPlane(x, y, tolerance, out double[] origin, out double[] normal, out double[] xAxis);
            point = hit ? ToPoint(origin) : null;
            plane = hit ? new Plane(point, new Direction(normal[0], normal[1], normal[2]), new Direction(xAxis[0], xAxis[1], xAxis[2])) : null;
            return hit;
        }

        /// <summary>
        /// The viewport and view-projection of the view this render is inserted into; false when
        /// it is not inserted there. A null viewport is replaced by a new one.
        /// </summary>
        public bool TryGetScreenClippingContext(View3D view, ref Viewport viewport, ref Matrix4f viewProjection)
        {
            Qbitec.View engineView = Session.FindView(view);
            if (engineView == null || !engineView.Contains(Native))
            {
                return false;
            }

            engineView.Resize(view.Width, view.Height);
            Viewport current = new Viewport();
            *BridgeUtils.ToNativeViewport(current) = engineView.Viewport;
            if (viewport == null)
            {
                viewport = current;
            }
            else
            {
                BridgeUtils.CopyViewport(viewport, current);
            }

            fixed (float* matrix = engineView.GetViewProjection())
            {
                viewProjection = BridgeUtils.ToMatrix4f(matrix);
            }

            return true;
        }

        /// <summary>Writes the visible points; false when there are none.</summary>
        public bool ExportPointsToFile(string path)
        {
            return Native.Export(path);
        }

        /// <summary>
        /// Draws the visible points orthographically onto plane within bounds (plane coordinates,
        /// metres) into a PNG of width x height pixels; false on failure.
        /// </summary>
        public bool CreateProjection(string imagePath, Plane plane, WelbeTor.Drawing.Rectangle bounds, int width, int height, double pointSize)
        {
            if (plane == null || string.IsNullOrEmpty(imagePath))
            {
                return false;
            }

            try
            {
                return Native.DrawProjection(imagePath,
                    new[] { plane.Origin.X, plane.Origin.Y, plane.Origin.Z },
                    new[] { plane.Normal.X, plane.Normal.Y, plane.Normal.Z },
                    new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z },
                    bounds.MinX, bounds.MinY, bounds.MaxX, bounds.MaxY, width, height, pointSize);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Takes the render out of its view.</summary>
        public void Dispose()
        {
            Native.View?.Remove(Native);
        }

        internal static RenderWrapper Open(Qbitec.Cloud cloud, float[] transformation)
        {
            if (cloud == null)
            {
                return null;
            }

            RenderWrapper render = new RenderWrapper(new Qbitec.Render(cloud));
            if (transformation != null)
            {
                render.SetModelTransformation(transformation);
            }

            return render;
        }

        private static Point3D ToPoint(double[] point)
        {
            return point == null ? null : new Point3D(point[0], point[1], point[2]);
        }

        private static Box ToBox(float[] minimum, float[] maximum)
        {
            return new Box(new Point3D(minimum[0], minimum[1], minimum[2]), new Point3D(maximum[0], maximum[1], maximum[2]));
        }
    }
}
