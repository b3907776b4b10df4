using System.Linq;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    /// <summary>
    /// The classes command (10) behind the licence gate. Its panel (ClassesControl) is WPF: its
    /// preview (ClassificationCatalog.Apply on each render), OK (CommitEdits) and Cancel
    /// (RestoreEdits) are made here through the same calls.
    /// </summary>
    public class ClassesTests
    {
        [Fact]
        public void HiddenClassesArePreviewedStoredAndRevertedToWhatIsStored()
        {
            using (var host = new PluginHost())
            {
                var (document, _, pointCloud, render) = host.NewCloudInView("0 0 0 9 9 9 2", "1 0 0 9 9 9 2", "0 1 0 9 9 9 6");

                ClassificationCatalog catalog = pointCloud.GetClassificationCatalog();
                Assert.Equal(new[] { (2, 2L), (6, 1L) }, catalog.Classes.Select(c => (c.Index, c.Count)));

                ClassificationCatalog.Apply(render, catalog.Classes, new[] { 6 });
                Assert.Equal(2, host.VisiblePoints(render).Length);
                pointCloud.UpdateClassification();
                Assert.Equal(3, host.VisiblePoints(render).Length);

                pointCloud.SetHiddenClassIndices(new[] { 2 });
                pointCloud.UpdateClassification();
                Assert.Equal(new[] { "0 1 0 9 9 9 6" }, host.VisiblePoints(render));

                Host.SaveDocument(document, document.FilePath);
                var reopened = (PointCloudObject)Document3D.GetExternalOperations(Host.OpenDocument(document.FilePath)).Single().ConstObject;
                Assert.Equal(new[] { 2 }, reopened.Data.HiddenClassIndices);
            }
        }

        // PointCloudObject.OnCommand refuses its colour-by-class mode (with a warning) when this is
        // false; OnCommand itself sits behind the licence gate.
        [Theory]
        [InlineData("0 0 0", false)]
        [InlineData("0 0 0 9 9 9 2", true)]
        public void ColourByClassNeedsAClassifiedCloud(string point, bool classified)
        {
            using (var host = new PluginHost())
            {
                var pointCloud = host.NewCloudInView(point).PointCloud;

                Assert.Single(pointCloud.Modes, mode => mode.IsColorizeByClassification());
                Assert.Equal(classified, pointCloud.HasPointClassification());
            }
        }
    }
}
