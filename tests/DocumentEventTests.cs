/*
 * Each test builds a saved document through PluginHost and makes a cloud folder from point lines
 * with MakeCloud. It adds that folder as an ExternalOperation and attaches RenderWrapper objects
 * to 3D views. It then fires one host event through Host and checks what the plug-in's handler
 * did. The checks look at a render's Sections, the points it still shows (host.VisiblePoints),
 * whether the session still holds its GL render, and the cloud's Renders list. Every test runs
 * inside a using block, so PluginHost is disposed even when an assert fails.
 */
using System;
using System.Linq;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    /// <summary>
    /// What the host's document events do to the renders of point-cloud objects, and the
    /// object's geometry rebuild.
    /// </summary>
    public class DocumentEventTests
    {
        // A section or a workplane in the XY plane: it cuts away the points above z = 0.
        private static Object3D MakeCut(Document document, bool workplane) =>
            workplane ? new Workplane(document) : (Object3D)new Section3D(document);

        /// <summary>
        /// The two points lie on either side of z = 0, so while the cut applies only the one at z =
        /// -1 shows. Seeing both afterwards in every render shows the cut was taken away in both
        /// views, not only in the active one.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ADeletedSectionOrWorkplaneLeavesEveryRenderOfEveryView(bool workplane)
        {
            using (var host = new PluginHost())
            {
                var (document, active, other) = host.NewSavedDocumentWithTwoViews();
                Object3D cut = MakeCut(document, workplane);
                string folder = host.MakeCloud("cloud", "0 0 -1", "0 0 1");
                var renders = new[]
                {
                    PluginHost.AddRender(host.AddCloud(document, folder), active),
                    PluginHost.AddRender(host.AddCloud(document, folder), other)
                };
                // UpdateSections applies the section, so the delete is tested on renders that are
                // really cut.
                foreach (RenderWrapper render in renders)
                {
                    render.Sections.Add(new SectionInfo((uint)cut.ObjectId, false));
                    render.UpdateSections(document);
                }

                Host.DeleteObject(document, cut);

                Assert.All(renders, render => Assert.Empty(render.Sections));
                Assert.All(renders, render => Assert.Equal(2, host.VisiblePoints(render).Length));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AChangedSectionOrWorkplaneRegeneratesTheDrawingAndTheRendersTakeItsNewPlace(bool workplane)
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                Object3D cut = MakeCut(document, workplane);
                RenderWrapper render = PluginHost.AddRender(host.AddCloud(document, host.MakeCloud("cloud", "0 0 -1", "0 0 1")), (View3D)document.ActiveView);
                render.Sections.Add(new SectionInfo((uint)cut.ObjectId, false));
                render.UpdateSections(document);
                // Raising the plane to z = 2000 leaves both points (z = -1 and z = 1) below it, so
                // two visible points prove the render reads the new plane. With the old plane at z
                // = 0, only one point would show.
                var raised = new Plane(new Point3D(0, 0, 2000), new Direction(0, 0, 1), new Direction(1, 0, 0));
                if (cut is Section3D section)
                    section.Plane = raised;
                else
                    ((Workplane)cut).Plane = raised;

                Host.ChangeObject(document, cut);

                // The change event makes the document regenerate exactly once.
                Assert.Equal(1, document.RegenerateCount);
                Assert.Equal(2, host.VisiblePoints(render).Length);
            }
        }

        [Fact]
        public void AChangedVisibilityOfTheOperationReachesItsCloud()
        {
            using (var host = new PluginHost())
            {
                var (document, active, other) = host.NewSavedDocumentWithTwoViews();
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper shown = PluginHost.AddRender(operation, active);
                // "No render" in the other view: the render stays, without a mode and out of the view.
                RenderWrapper noRender = PluginHost.AddRender(operation, other);
                noRender.Mode = null;
                // Taken out of its view by hand, so the later show can be checked not to put a
                // render with no mode back.
                Session.RemoveGLRender(other, noRender);

                operation.Visible = false;
                Host.ChangeObject(document, operation);

                Assert.False(cloud.Visible);
                Assert.False(Session.HasGLRender(active, shown));

                operation.Visible = true;
                Host.ChangeObject(document, operation);

                Assert.True(cloud.Visible);
                Assert.True(Session.HasGLRender(active, shown));
                // Showing the operation again restores only the render that has a mode. Both
                // renders stay on the cloud throughout, as the next line checks.
                Assert.False(Session.HasGLRender(other, noRender));
                Assert.Equal(2, cloud.Renders.Count);
            }
        }

        [Fact]
        public void ADeletedPointCloudTakesItsRendersOutOfEveryView()
        {
            using (var host = new PluginHost())
            {
                var (document, active, other) = host.NewSavedDocumentWithTwoViews();
                string folder = host.MakeCloud("cloud", "0 0 0");
                ExternalOperation deleted = host.AddCloud(document, folder);
                RenderWrapper[] renders = { PluginHost.AddRender(deleted, active), PluginHost.AddRender(deleted, other) };
                // A second cloud from the same folder keeps its render, which shows the handler
                // removes only the deleted object's renders, not everything built from that
                // folder.
                RenderWrapper kept = PluginHost.AddRender(host.AddCloud(document, folder), active);

                Host.DeleteObject(document, deleted);

                Assert.False(Session.HasGLRender(active, renders[0]));
                Assert.False(Session.HasGLRender(other, renders[1]));
                Assert.True(Session.HasGLRender(active, kept));
            }
        }

        [Fact]
        public void ADestroyedViewReleasesTheRendersOfEveryCloudInIt()
        {
            using (var host = new PluginHost())
            {
                var (document, active, destroyed) = host.NewSavedDocumentWithTwoViews();
                string folder = host.MakeCloud("cloud", "0 0 0");
                ExternalOperation first = host.AddCloud(document, folder);
                RenderWrapper kept = PluginHost.AddRender(first, active);
                RenderWrapper released = PluginHost.AddRender(first, destroyed);
                ExternalOperation second = host.AddCloud(document, folder);
                PluginHost.AddRender(second, destroyed);

                // Only renders in the destroyed view are released. The first cloud keeps its
                // render in the active view, and the second cloud, rendered only in the destroyed
                // view, ends with none.
                Host.DestroyView(document, destroyed);

                Assert.Equal(new[] { kept }, ((PointCloudObject)first.ConstObject).Renders);
                Assert.Empty(((PointCloudObject)second.ConstObject).Renders);
                Assert.False(Session.HasGLRender(destroyed, released));
            }
        }

        [Fact]
        public void RebuildingTheGeometryAppliesSectionsModelTransformAndHiddenClasses()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                var section = new Section3D(document);
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 -1 255 0 0 2", "0 0 -2 255 0 0 6", "0 0 1 255 0 0 2"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper render = PluginHost.AddRender(operation, (View3D)document.ActiveView);
                render.Sections.Add(new SectionInfo((uint)section.ObjectId, false));
                // A translation of 1000 on X. The asserts below see it as 1, both in element 12 of
                // the model matrix and in the x of the visible point.
                cloud.Data.Transformations.Add(new TransformationStep(TransformationType.Translation, TransformationAxis.X, 1000));
                // Hides class 6, which is the point whose last field is 6 in the lines above.
                cloud.Data.HiddenClassIndices.Add(6);

                // Under Mono MakeGeometry stops at UpdateClippingRegions, whose command-preview
                // check names a WPF control; its last step is reached directly here.
                Record.Exception(() => Host.Regenerate(document));
                cloud.UpdateClassification();

                float[] model = null;
                // model starts as null and is passed by ref, so GetModelTransformation supplies
                // the array.
                render.GetModelTransformation(ref model);
                Assert.Equal(1f, model[12]);
                // Of the three points, the one at z = 1 is cut by the section at z = 0 and the one
                // in class 6 is hidden. That leaves one point, with x moved from 0 to 1.
                Assert.Equal(new[] { "1 0 -1 255 0 0 2" }, host.VisiblePoints(render));
            }
        }
    }
}
