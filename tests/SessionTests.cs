using System;
using System.IO;
using System.Linq;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    /// <summary>
    /// The bridge's Session, RenderWrapper and RenderMode over the engine stand-in, on point-cloud
    /// folders made here.
    /// </summary>
    public class SessionTests : IDisposable
    {
        private static readonly string[] Points =
        {
            "0 0 0 255 0 0 2",
            "1 0 0 0 255 0 2",
            "0 2 0 0 0 255 6",
            "1 2 3 10 20 30 6"
        };

        private static readonly float[] Shift = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 10, 20, 30, 1 };

        private readonly string root = Path.Combine(Path.GetTempPath(), "pointcloud-tests-" + Guid.NewGuid().ToString("N"));

        public SessionTests()
        {
            Session.Init();
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string MakeFolder()
        {
            string folder = Path.Combine(root, "cloud");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "metadata.json"),
                "{ \"name\": \"Test cloud\", \"pointSize\": 3, \"maxPointSize\": 12, \"brightness\": 0.25, \"contrast\": 1.5, \"reference\": [100, 200, 10] }");
            File.WriteAllLines(Path.Combine(folder, "points.txt"), Points);
            return folder;
        }

        private static void AssertPoint(double x, double y, double z, BasePoint3D point)
        {
            Assert.NotNull(point);
            Assert.Equal(x, point.X, 4);
            Assert.Equal(y, point.Y, 4);
            Assert.Equal(z, point.Z, 4);
        }

        [Fact]
        public void CreateReadsBoxesAndDefaultsFromTheFolder()
        {
            RenderWrapper render = Session.Create(MakeFolder(), Shift);

            AssertPoint(0, 0, 0, render.OriginalBox.Minimum);
            AssertPoint(1, 2, 3, render.OriginalBox.Maximum);
            AssertPoint(10, 20, 30, render.TransformedBox.Minimum);
            AssertPoint(11, 22, 33, render.TransformedBox.Maximum);
            Assert.Equal(3f, render.DefaultPointSize);
            Assert.Equal(12f, render.MaxPointSize);
            Assert.Equal(0.25f, render.Brightness);
            Assert.Equal(1.5f, render.Contrast);
            AssertPoint(100, 200, 10, render.GetReferencePosition());
            Assert.Null(Session.Create(root));
        }

        [Fact]
        public void PickFindsThePointAtItsPixelAndNothingFarAway()
        {
            View3D view = (View3D)Host.NewDocument().ActiveView;
            RenderWrapper render = Session.Create(MakeFolder(), Shift);
            Session.InsertGLRender(view, render);
            // The shifted last point.
            (int pixelX, int pixelY) = PluginHost.PixelOf(render, view, 11, 22, 33);

            AssertPoint(11, 22, 33, render.PickPoint(pixelX, pixelY, 2));
            Assert.True(render.PickPointWithDistance(pixelX, pixelY, 2, out Point3D hit) > 0);
            AssertPoint(11, 22, 33, hit);
            Assert.Null(render.PickPoint(0, 0, 2));
            Assert.True(render.PickPointWithDistance(0, 0, 2, out hit) < 0);
        }

        [Fact]
        public void ExportWritesTheLoadedPoints()
        {
            RenderWrapper render = Session.Create(MakeFolder());
            string path = Path.Combine(root, "export.txt");

            Assert.True(render.ExportPointsToFile(path));
            Assert.Equal(Points, File.ReadAllLines(path));
        }

        [Fact]
        public void SectionsAndHiddenClassesLeavePointsOut()
        {
            Document document = Host.NewDocument();
            Section3D section = new Section3D(document)
            {
                Plane = new Plane(new Point3D(500, 0, 0), new Direction(1, 0, 0), new Direction(0, 1, 0))
            };
            RenderWrapper render = Session.Create(MakeFolder());
            render.Sections.Add(new SectionInfo((uint)section.ObjectId, false));
            render.UpdateSections(document);
            ClassificationCatalog.Apply(render, ClassificationCatalog.LoadFolder(MakeFolder()).Classes, new[] { 6 });
            string path = Path.Combine(root, "export.txt");

            Assert.True(render.ExportPointsToFile(path));
            Assert.Equal(new[] { Points[0] }, File.ReadAllLines(path));
        }

        [Fact]
        public void LoadFolderCountsClassesAndNullGivesAnEmptyCatalog()
        {
            ClassificationCatalog catalog = ClassificationCatalog.LoadFolder(MakeFolder());

            Assert.True(catalog.HasClassification);
            Assert.Equal(new[] { 2, 6 }, catalog.Classes.Select(info => info.Index));
            Assert.Equal(new long[] { 2, 2 }, catalog.Classes.Select(info => info.Count));
            Assert.Empty(ClassificationCatalog.LoadFolder(null).Classes);
        }

        [Fact]
        public void ConvertMakesAFolderFromAPlainPointsFileAndRefusesOtherFormats()
        {
            string input = Path.Combine(root, "scan.xyz");
            File.WriteAllLines(input, Points);
            string processing = Directory.CreateDirectory(Path.Combine(root, "processing")).FullName;
            string output = Path.Combine(root, "out");

            Assert.Null(Session.Convert(input, processing, output));
            Assert.True(Session.CheckPath(output));
            Assert.Contains("\"scan\"", File.ReadAllText(Path.Combine(output, "metadata.json")));

            string scan = Path.Combine(root, "scan.e57");
            File.WriteAllText(scan, "not points");
            Assert.False(string.IsNullOrWhiteSpace(Session.Convert(scan, processing, Path.Combine(root, "other"))));
            Assert.False(Session.CheckPath(Path.Combine(root, "other")));
        }

        [Fact]
        public void RenderModesReadBackWhatTheyWrite()
        {
            RenderMode[] modes =
            {
                RenderMode.CreateColor("colour"),
                RenderMode.CreateTomographicDark("dark"),
                RenderMode.CreateTomographicBright("bright"),
                RenderMode.CreateColorizeByNormal("normal"),
                RenderMode.CreateColorizeByClassification("classes")
            };
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            foreach (RenderMode mode in modes)
            {
                mode.Write(writer);
            }

            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            foreach (RenderMode expected in modes)
            {
                RenderMode mode = new RenderMode();
                mode.Read(reader, 15);
                Assert.Equal(expected.Name, mode.Name);
                Assert.Equal(expected.IsColorizeByClassification(), mode.IsColorizeByClassification());
            }

            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void LicenceStaysRefused()
        {
            Assert.True(string.IsNullOrEmpty(Session.Init()));
            Assert.False(Session.IsLicenseValid());
            Assert.False(string.IsNullOrWhiteSpace(Session.GetLicenseMessage()));
        }
    }
}
