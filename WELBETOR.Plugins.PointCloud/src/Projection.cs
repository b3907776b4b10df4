/*
 * Turns a point cloud into a raster picture on a 2D page for one standard view. UpdateParameters
 * must run first: it opens a render session, sets the render mode, and derives the view plane, the
 * cloud's 2D bounds on it, the page center, a standard scale and the output DPI. CreateProjection
 * then places a workplane and two corner nodes on the page from those values. It asks the render
 * to write an image file and adds a Picture spanning the corners if that file exists.
 */
using System;
using System.Drawing;
using System.IO;
using WelbeTor.Model;
using WelbeTor.Model.Model2D;
using WelbeTor.Model.Model3D;
using WelbeTor.Drawing;
using WelbeTor.Plugins.PointCloud;
using Rectangle = WelbeTor.Drawing.Rectangle;
using Point = WelbeTor.Drawing.Point;
using Geometry = WelbeTor.Model.Model3D.Geometry;

namespace WELBETOR.Plugins.PointCloud
{
    internal class Projection
    {
        public Projection(in ProjectionLayout i_layout, StandardWorkplane.StandardType i_type)
        {
            Layout = i_layout;
            StandardType = i_type;
        }

        public ProjectionLayout Layout { get; set; }
        public StandardWorkplane.StandardType StandardType { get; set; } = StandardWorkplane.StandardType.Front;
        public Rectangle Bounds {get; set;}
        public RenderWrapper Render {get; set;}
        public Geometry.Plane Plane {get; set;}
        public Point Center {get; set;}

        /// <summary>
        /// Prefers the data folder, made absolute relative to the document's file path, over the
        /// link; with neither, or when Session.Create gives null, an error is shown and null is
        /// returned.
        /// </summary>
        internal RenderWrapper CreateRender()
        {
            var document = Layout.Document;
            var pointCloudObject = Layout.PointCloudOperation.ConstObject as PointCloudObject;
            if (pointCloudObject == null)
            {
                AlertUtils.ShowError(document, Properties.Resources.IDS_IncompleteDataForProjection);
                return null;
            }

            RenderWrapper render = null;
            if (!string.IsNullOrWhiteSpace(pointCloudObject.Data.Folder))
            {
                var documentPath = (document != null) ? document.FilePath : null;
                var absolutePath = PointCloudObject.ToAbsolutePath(pointCloudObject.Data.Folder, documentPath);
                render = Session.Create(absolutePath);
            }
            else if (pointCloudObject.Data.Link != null)
                render = Session.Create(pointCloudObject.Data.Link);

            if (render == null)
            {
                AlertUtils.ShowError(document, Properties.Resources.IDS_WrongLink);
                return null;
            }

            return render;
        }

        /// <summary>
        /// Projects all eight box corners onto the plane and measures each one in plane
        /// coordinates: x along XAxis and y along Normal × XAxis, both as scalar products with the
        /// offset from the plane origin. For the Front plane the y axis works out to (0, 0, 1), so
        /// the world corner (2, 7, 3) lands at (2, 3). The rectangle spans the minimum and maximum
        /// of those values, in the box's own units.
        /// </summary>
        internal Rectangle ProjBox(Geometry.Box i_box, Geometry.Plane i_plane)
        {
            var min = i_box.Minimum;
            var max = i_box.Maximum;

            var corners = new [] {
                new Geometry.Point3D (min.X, min.Y, min.Z),
                new Geometry.Point3D (max.X, min.Y, min.Z),
                new Geometry.Point3D (min.X, max.Y, min.Z),
                new Geometry.Point3D (max.X, max.Y, min.Z),
                new Geometry.Point3D (min.X, min.Y, max.Z),
                new Geometry.Point3D (max.X, min.Y, max.Z),
                new Geometry.Point3D (min.X, max.Y, max.Z),
                new Geometry.Point3D (max.X, max.Y, max.Z)
            };

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;

            foreach (var it in corners)
            {
                var projected = i_plane.PointProjection(it);
                var delta = projected - i_plane.Origin;
                var yAxis = i_plane.Normal.CrossProduct(i_plane.XAxis);
                var x = i_plane.XAxis * delta;
                var y = yAxis * delta;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }

            return new Rectangle(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Each plane passes through the world origin, and its normal and X axis decide how ProjBox
        /// maps world coordinates; views not listed here yield null.
        /// </summary>
        internal Geometry.Plane CalculatePlane(StandardWorkplane.StandardType i_view)
        {
            var origin = new Geometry.Point3D(0.0, 0.0, 0.0);
            Geometry.Direction normal = null;
            Geometry.Direction axis = null;

            switch (i_view)
            {
                case StandardWorkplane.StandardType.Front:
                    normal = new Geometry.Direction(0.0, -1.0, 0.0);
                    axis   = new Geometry.Direction(1.0, 0.0, 0.0);
                    break;

                case StandardWorkplane.StandardType.Left:
                    normal = new Geometry.Direction(-1.0, 0.0, 0.0);
                    axis   = new Geometry.Direction(0.0, 1.0, 0.0);
                    break;

                case StandardWorkplane.StandardType.Back:
                    normal = new Geometry.Direction(0.0, 1.0, 0.0);
                    axis   = new Geometry.Direction(-1.0, 0.0, 0.0);
                    break;

                case StandardWorkplane.StandardType.Right:
                    normal = new Geometry.Direction(1.0, 0.0, 0.0);
                    axis   = new Geometry.Direction(0.0, 1.0, 0.0);
                    break;

                case StandardWorkplane.StandardType.Bottom:
                    normal = new Geometry.Direction(0.0, 0.0, -1.0);
                    axis   = new Geometry.Direction(-1.0, 0.0, 0.0);
                    break;

                case StandardWorkplane.StandardType.Top:
                    normal = new Geometry.Direction(0.0, 0.0, 1.0);
                    axis   = new Geometry.Direction(-1.0, 0.0, 0.0);
                    break;
            }

            if ((normal == null) || (axis == null)) return null;
            return new Geometry.Plane(origin, normal, axis);
        }

        /// <summary>
        /// Wires the new workplane to the 2D base node, the 3D target node and the page through its
        /// base-class properties.
        /// </summary>
        internal Model2DWorkplane CreateWorkplane(StandardWorkplane.StandardType i_view, Node i_baseNode, Node3D i_node, Page i_page)
        {
            var workplane = new StandardWorkplane(Layout.Document, i_view);
            ((Model2DWorkplane)workplane).BaseNode = i_baseNode;
            ((Model2DWorkplane)workplane).TargetNode = i_node;
            ((WorkSurface)workplane).Page = i_page;
            return workplane;
        }

        /// <summary>
        /// Tries the base name, then the base name with 1, 2, 3 and so on, and returns the first
        /// path with no existing file; the directory is the document's, or the current directory
        /// for an unsaved document.
        /// </summary>
        private string CreatePicturePath()
        {
            var documentPath = Layout.Document.FilePath;
            var directory = string.IsNullOrWhiteSpace(documentPath) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(documentPath);
            var name = Path.Combine(directory, Constants.PictureFileNameBlank + Constants.PictureFileExtension);

            uint index = 1;
            while (File.Exists(name))
            {
                name = Path.Combine(directory, Constants.PictureFileNameBlank + index.ToString() + Constants.PictureFileExtension);
                ++index;
            }

            return name;
        }

        internal void CreateProjection()
        {
            // Render is set by UpdateParameters; without it, or without a 2D view, only an error
            // is shown.
            if ((Render == null) || (Layout.View2D == null))
            {
                AlertUtils.ShowError(Layout.Document, Properties.Resources.IDS_IncompleteDataForProjection);
                return;
            }

            var page = Layout.View2D.Page;

            var baseNode = new FreeNode(Layout.Document);
            ((Object2D)baseNode).Page = page;
            baseNode.X = Center.X;
            baseNode.Y = Center.Y;

            var node = new CoordinateNode3D(Layout.Document);
            var box = Render.TransformedBox;
            var min = box.Minimum;
            var max = box.Maximum;
            // The 3D target is the center of the render's transformed box, converted with
            // Constants.Mm.
            node.X = (min.X + max.X) * 0.5 * Constants.Mm;
            node.Y = (min.Y + max.Y) * 0.5 * Constants.Mm;
            node.Z = (min.Z + max.Z) * 0.5 * Constants.Mm;
            var workplane = CreateWorkplane(StandardType, baseNode, node, page);

            // Page size of the image: the bounds converted with Constants.Mm and multiplied by the
            // chosen scale, centered on Center by the two corner nodes.
            var width = Bounds.Width * Constants.Mm * Layout.Scale;
            var height = Bounds.Height * Constants.Mm * Layout.Scale;

            var min2D = new FreeNode(Layout.Document);
            ((Object2D)min2D).Page = page;
            min2D.X = Center.X - (width * 0.5);
            min2D.Y = Center.Y - (height * 0.5);

            var max2D = new FreeNode(Layout.Document);
            ((Object2D)max2D).Page = page;
            max2D.X = Center.X + (width * 0.5);
            max2D.Y = Center.Y + (height * 0.5);

            workplane.FirstBoundCorner = min2D;
            workplane.SecondBoundCorner = max2D;
            ((Workplane)workplane).Scale = Layout.Scale;

            // Pixel size follows from the page size times ResolutionDPI divided by Constants.Inch,
            // truncated to whole pixels.
            var pixelsPerMm = ProjectionLayout.ResolutionDPI / Constants.Inch;
            int bitmapWidth = (int)(width * pixelsPerMm);
            int bitmapHeight = (int)(height * pixelsPerMm);
            var path = CreatePicturePath();

            // The workplane and corner nodes above already exist, so they stay in the document
            // even when rendering fails or no file appears; only the Picture depends on success.
            if (Render.CreateProjection(path, Plane, Bounds, bitmapWidth, bitmapHeight, ProjectionLayout.PointSize))
            {
                if (File.Exists(path))
                {
                    var picture = new Picture(Layout.Document);
                    ((Object2D)picture).Page = page;
                    picture.Node1 = min2D;
                    picture.Node2 = max2D;
                    picture.FilePath = path;
                    picture.PictureFixingMode = Picture.FixingMode.FitWhole;
                }
            }
        }

        /// <summary>
        /// With no point-cloud operation or no render it returns early, leaving Plane, Bounds and
        /// Center as they were; a missing render mode shows an error, but the rest still runs.
        /// </summary>
        internal void UpdateParameters()
        {
            if (Layout.PointCloudOperation == null) return;
            Render = CreateRender();
            if (Render == null) return;

            if (Layout.RenderMode == null)
                AlertUtils.ShowError(Layout.Document, Properties.Resources.IDS_UndefinedRenderMode);
            else
                Render.Mode = Layout.RenderMode;

            if ((Render != null) && (Layout.View2D != null))
            {
                Plane = CalculatePlane(StandardType);

                var box = Render.TransformedBox;
                Bounds = ProjBox(box, Plane);

                var page = Layout.View2D.Page;
                var rect = page.Rectangle;

                var sourceWidth = Bounds.Width * Constants.Mm;
                var sourceHeight = Bounds.Height * Constants.Mm;

                Center = rect.Center;

                var viewScale = page.Scale.Value;
                // The largest scale at which the bounds still fit the page in both directions,
                // times the page's own scale; a 400 × 100 source on a 200 × 100 page at page scale
                // 1 gives min(0.5, 1) = 0.5.
                var maxScale = Math.Min(rect.Width / sourceWidth, rect.Height / sourceHeight) * viewScale;

                int scaleIndex;
                // The standard scale picked from Scales for maxScale is stored on the layout
                // together with its index.
                Layout.Scale = Scales.FindMostSuitableScale(maxScale, out scaleIndex);
                Layout.ScaleIndex = scaleIndex;

                if ((rect.Width > 0.0) && (rect.Height > 0.0))
                {
                    // Screen DPI of the desktop, with 96 kept if reading it fails.
                    var dpi = 96;
                    try
                    {
                        using (var graph = Graphics.FromHwnd(IntPtr.Zero))
                        {
                            dpi = (int)graph.DpiX;
                        }
                    }
                    catch
                    {
                    }

                    // ResolutionDPI is static on ProjectionLayout, so this sets it for every
                    // projection. It grows with page scales above 1, so 96 DPI at scale 2 gives
                    // 192, while scales below 1 keep the screen DPI.
                    ProjectionLayout.ResolutionDPI = (int)(dpi * Math.Max(1.0, viewScale));
                }
            }
        }
    }
}
