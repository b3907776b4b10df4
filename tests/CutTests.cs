using System.Reflection;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    /// <summary>
    /// The Cut command (8) behind the licence gate. Its panel (CutControl) is WPF: the section list
    /// it writes into the render on each change is written here as its ApplySectionsToPointCloud
    /// does for the active view; the command's own picking, snapshot and Cancel run as they are.
    /// </summary>
    public class CutTests
    {
        [Fact]
        public void ASectionIsTurnedOnAndReversedForTheViewSavedAndUndoneOnCancel()
        {
            using (var host = new PluginHost())
            {
                var (document, operation, pointCloud, render) = host.NewCloudInView("0 0 0", "0 0 1");
                // The plane z = 500 mm keeps the side against its normal.
                var section = new Section3D(document) { Plane = new Plane(new Point3D(0, 0, 500), new Direction(0, 0, 1), new Direction(1, 0, 0)) };
                var command = new CutCommand(host.Plugin, document, operation);

                foreach (var (candidate, taken) in new (ModelObject, bool)[] { (section, true), (new Workplane(document), true), (operation, false) })
                {
                    var select = new SelectEventArgs(candidate);
                    command.OnSelect(select);
                    Assert.Equal(taken, select.Result);
                }

                command.CaptureOriginalSections(pointCloud);
                foreach (var (reverse, kept) in new[] { (false, "0 0 0"), (true, "0 0 1") })
                {
                    render.Sections.Clear();
                    render.Sections.Add(new SectionInfo((uint)section.ObjectId, reverse));
                    render.UpdateSections(document);
                    Assert.Equal(new[] { kept }, host.VisiblePoints(render));
                }

                Host.SaveDocument(document, document.FilePath);
                SectionInfo saved = Assert.Single(Assert.Single(pointCloud.Views).Sections);
                Assert.Equal(((uint)section.ObjectId, true), (saved.Id, saved.Reverse));

                typeof(CutCommand).GetMethod("OnCancel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(command, null);
                Assert.Empty(render.Sections);
                Assert.Equal(new[] { "0 0 0", "0 0 1" }, host.VisiblePoints(render));
            }
        }
    }
}
