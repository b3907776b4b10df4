/*
 * Checks the point-cloud plugin's section toggle, clipping-region menu, region switching and
 * export on documents built by PluginHost, reaching the plugin's members by name through
 * PluginHost.Call. Each case makes clouds from point lines with MakeCloud and attaches them with
 * AddCloud. AddRender shows a cloud in a view, and host.VisiblePoints then says which points
 * survive sections and clipping. Every case opens its own host in a using block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using Xunit;
using Menu = WelbeTor.Model.Model3D.Menu;

namespace PointCloud.Tests
{
    /// <summary>
    /// What the point-cloud object's menu and the section popup do, behind the licence gate that
    /// guards them: the members their commands call, on renders made as the gate would allow.
    /// </summary>
    public class ObjectMenuTests
    {
        /// <summary>
        /// Every region made here is the same unit sphere at the origin, so the cases tell regions
        /// apart by name alone.
        /// </summary>
        private static NamedClippingRegion Named(string name) =>
            new NamedClippingRegion { Name = name, Region = new SphericalClippingRegion(new Vector3f(0, 0, 0), 1) };

        [Fact]
        public void ApplySectionTogglesItOnEveryRenderOfTheActiveViewInOneDirection()
        {
            using (var host = new PluginHost())
            {
                var (document, active, other) = host.NewSavedDocumentWithTwoViews();
                var section = new Section3D(document);
                string folder = host.MakeCloud("cloud", "0 0 -1", "0 0 1");
                // Both clouds read the same folder. The second one has a render in each view, so
                // the other view shows whether the toggle stays inside the active one.
                RenderWrapper first = PluginHost.AddRender(host.AddCloud(document, folder), active);
                ExternalOperation second = host.AddCloud(document, folder);
                RenderWrapper secondActive = PluginHost.AddRender(second, active);
                RenderWrapper secondOther = PluginHost.AddRender(second, other);

                PluginHost.Call(host.Plugin, "OnApplySection", document, section);

                Assert.True(document.Changed);
                // The section hides the z = 1 point and keeps the z = -1 point on both active-view
                // renders. The render in the other view gets no section at all.
                Assert.Equal(new[] { "0 0 -1" }, host.VisiblePoints(first));
                Assert.Equal(new[] { "0 0 -1" }, host.VisiblePoints(secondActive));
                Assert.Empty(secondOther.Sections);

                // One render holding the section makes the toggle a removal for all of them.
                secondActive.Sections.Clear();
                PluginHost.Call(host.Plugin, "OnApplySection", document, section);

                // After the second call no render of the active view keeps the section, and the
                // first cloud shows both of its points again.
                Assert.Empty(first.Sections);
                Assert.Empty(secondActive.Sections);
                Assert.Equal(2, host.VisiblePoints(first).Length);
            }
        }

        [Fact]
        public void TheRegionMenuCountsOnlyNamedRegions()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper render = PluginHost.AddRender(operation, (View3D)document.ActiveView);
                render.ActiveClippingRegionName = "Ball";
                // The empty name and the null entry get no menu item and use no command index, so
                // index 1 maps to Ball and not to the empty region.
                cloud.Data.ClippingRegions.AddRange(new[] { Named("Box"), Named(""), null, Named("Ball") });
                var menu = new Menu();

                PluginHost.Call(cloud, "AppendClippingRegionsContextMenu", menu, render);

                IReadOnlyList<MenuEntry> entries = menu.Items.Single().SubMenu.Items;
                // Ids run on from 1016 with no gaps. The third entry carries no region name,
                // because index 2 returns null.
                Assert.Equal(new[] { 1016, 1017, 1018 }, entries.Select(e => e.Id));
                Assert.Equal(new[] { false, false, true }, entries.Select(e => e.Checked));
                Assert.Equal(new[] { "Box", "Ball", null },
                    Enumerable.Range(0, 3).Select(i => (string)PluginHost.Call(cloud, "GetClippingRegionNameByCommandIndex", i)));
            }
        }

        [Fact]
        public void ARegionChosenForAViewClipsItsRenderAndOffBringsTheSectionsBack()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                View3D view = (View3D)document.ActiveView;
                var section = new Section3D(document);
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 -1", "0 0 1"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper render = PluginHost.AddRender(operation, view);
                render.Sections.Add(new SectionInfo((uint)section.ObjectId, false));
                cloud.Data.ClippingRegions.Add(Named("Ball"));
                // A translation of 2000 along X. It shows up as 2 at element 12 of the clipping
                // matrix and as x = 2 in the visible points, a factor of 1000 between the two.
                cloud.Data.Transformations.Add(new TransformationStep(TransformationType.Translation, TransformationAxis.X, 2000));
                int redraws = document.RedrawCount;

                Assert.True((bool)PluginHost.Call(cloud, "SetActiveClippingRegion", view, "Ball"));

                Assert.Equal("Ball", render.ActiveClippingRegionName);
                Assert.IsType<SphericalClippingRegion>(render.ClippingRegion);
                Assert.Equal(2f, render.ClippingMatrix[12]);
                // Choosing a region asks for exactly one redraw of the document.
                Assert.Equal(redraws + 1, document.RedrawCount);

                // Null turns the region off. The render's clipping is cleared and its section
                // applies again, so only the z = -1 point stays visible, shifted to x = 2.
                Assert.True((bool)PluginHost.Call(cloud, "SetActiveClippingRegion", view, null));

                Assert.Null(render.ActiveClippingRegionName);
                Assert.Null(render.ClippingRegion);
                Assert.Equal(new[] { "2 0 -1" }, host.VisiblePoints(render));
                // A view that holds no render of this cloud gives false.
                Assert.False((bool)PluginHost.Call(cloud, "SetActiveClippingRegion", Host.CreateView3D(document), "Ball"));
            }
        }

        [Fact]
        public void ExportWritesTheCloudsPointsToTheFileChosenInTheSaveDialog()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0 255 0 0 2", "1 2 3 0 255 0 6"));
                // The path is answered without an extension. The export adds .txt, writes the
                // point lines exactly as they were made, and reports the file in a single Info
                // message.
                string chosen = Path.Combine(host.Folder, "exported");
                using (PluginHost.AnswerDialogs(PluginHost.Ok(chosen)))
                    PluginHost.Call(operation.ConstObject, "ExportPointCloud");

                Assert.Equal(new[] { "0 0 0 255 0 0 2", "1 2 3 0 255 0 6" }, File.ReadAllLines(chosen + ".txt"));
                DiagnosticsMessage message = Assert.Single(document.Diagnostics);
                Assert.Equal(DiagnosticsMessageType.Info, message.Type);
                Assert.Contains(chosen + ".txt", message.Text);
            }
        }
    }
}
