using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using WELBETOR.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;
using WelbeTor;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    /// <summary>
    /// The clipping-regions command (9) behind the licence gate. Its panel and the tree it edits
    /// are WPF (ClippingRegionTreeItem holds an ImageSource, so ClippingRegionTreeEditor cannot load
    /// here): the regions are made here as the tree makes them, from the kinds its buttons carry,
    /// through the plug-in's factory, names, preview rules and screen sync.
    /// </summary>
    public class ClippingRegionsTests
    {
        // Spelled as the toolbar buttons, icons and names spell them; the factory and GetKind use
        // the short spellings.
        private static readonly (ClippingRegionKind Kind, Type Region)[] Kinds =
        {
            (ClippingRegionKind.BoundingBoxClippingRegion, typeof(BoundingBoxClippingRegion)),
            (ClippingRegionKind.SphericalClippingRegion, typeof(SphericalClippingRegion)),
            (ClippingRegionKind.HalfSpaceClippingRegion, typeof(HalfSpaceClippingRegion)),
            (ClippingRegionKind.CylindricalClippingRegion, typeof(CylindricalClippingRegion)),
            (ClippingRegionKind.FiniteCylindricalClippingRegion, typeof(FiniteCylindricalClippingRegion)),
            (ClippingRegionKind.RectangularClippingRegion, typeof(RectangularClippingRegion)),
            (ClippingRegionKind.CircularClippingRegion, typeof(CircularClippingRegion)),
            (ClippingRegionKind.PolygonalClippingRegion, typeof(PolygonalClippingRegion)),
            (ClippingRegionKind.UnionClippingRegion, typeof(UnionClippingRegion)),
            (ClippingRegionKind.IntersectionClippingRegion, typeof(IntersectionClippingRegion)),
            (ClippingRegionKind.InvertedClippingRegion, typeof(InvertedClippingRegion))
        };

        [Fact]
        public void EachKindMakesItsRegionNamedAfterItAndStoredUnderItsName()
        {
            using (var host = new PluginHost())
            {
                var (document, _, pointCloud, render) = host.NewCloudInView("0 0 0", "1 1 1");

                foreach (var (kind, type) in Kinds)
                {
                    ClippingRegion region = ClippingRegionFactory.Create(kind);
                    Assert.IsType(type, region);
                    Assert.Equal(kind, ClippingRegionFactory.GetKind(region));
                    Assert.Equal(Resources.ResourceManager.GetString("IDS_ClippingRegionType_" + type.Name), ClippingRegionTypeNames.GetDisplayName(region));
                    string name = ClippingRegionTypeNames.GenerateUniqueRegionName(pointCloud.Data.ClippingRegions.Select(r => r.Name));
                    // A named region holds its shapes under a hidden union.
                    pointCloud.Data.ClippingRegions.Add(new NamedClippingRegion { Name = name, Region = new UnionClippingRegion(new[] { region }) });
                }

                render.ActiveClippingRegionName = "Clipping region 2";
                Host.SaveDocument(document, document.FilePath);
                var reopened = (PointCloudObject)Document3D.GetExternalOperations(Host.OpenDocument(document.FilePath)).Single().ConstObject;

                Assert.Equal(Enumerable.Range(1, Kinds.Length).Select(i => "Clipping region " + i), reopened.Data.ClippingRegions.Select(r => r.Name));
                Assert.Equal(Kinds.Select(k => k.Region), reopened.Data.ClippingRegions.Select(r => ((UnionClippingRegion)r.Region).Regions.Single().GetType()));
                Assert.Equal("Clipping region 2", Assert.Single(reopened.Views).ActiveClippingRegionName);
                Assert.IsType<SphericalClippingRegion>(((UnionClippingRegion)reopened.Data.ResolveActiveClippingRegion("Clipping region 2")).Regions.Single());
            }
        }

        [Fact]
        public void ABoxPlacedOnARenderSpansItsCloudTurnedAndMovedByTheModelMatrix()
        {
            using (var host = new PluginHost())
            {
                // A quarter turn about Z, then a shift to (10, 20, 30) m (column-major).
                float[] model = { 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 10, 20, 30, 1 };
                RenderWrapper render = Session.Create(host.MakeCloud("cloud", "0 0 0", "1 2 3"), model);

                BoundingBoxClippingRegion box = ClippingRegionFactory.CreateBoundingBoxFromRender(render);

                Assert.Equal(new Vector3f(8, 20, 30), box.Minimum);
                Assert.Equal(new Vector3f(10, 21, 33), box.Maximum);
            }
        }

        [Fact]
        public void BooleansOfSelectedRegionsReachThePreviewInTheViewsScreenSpace()
        {
            using (var host = new PluginHost())
            {
                var (document, _, pointCloud, render) = host.NewCloudInView("0 0 0", "1 1 1");
                var view = (View3D)document.ActiveView;
                ClippingRegion box = ClippingRegionFactory.Create(ClippingRegionKind.BoundingBoxClippingRegion);
                var circle = (CircularClippingRegion)ClippingRegionFactory.Create(ClippingRegionKind.CircularClippingRegion);

                // The toolbar's union and intersection take the two selected regions as operands,
                // and its inverter wraps the one selected.
                var union = (UnionClippingRegion)ClippingRegionFactory.Create(ClippingRegionKind.CompositeUnion);
                union.Regions = new[] { box, circle };
                var intersection = (IntersectionClippingRegion)ClippingRegionFactory.Create(ClippingRegionKind.CompositeIntersection);
                intersection.Regions = new[] { box, circle };
                var inverted = new InvertedClippingRegion(circle);

                // A circle not yet placed counts as absent; the box keeps the booleans effective.
                Assert.True(ClippingRegionPreviewRules.IsEffectiveForRender(union));
                Assert.True(ClippingRegionPreviewRules.IsEffectiveForRender(intersection));
                Assert.False(ClippingRegionPreviewRules.IsEffectiveForRender(inverted));

                (int x, int y) = PluginHost.PixelOf(render, view, 0.5, 0.5, 0.5);
                circle.Center = new Vector2f(x, y);
                circle.Radius = 40;
                Assert.True(ClippingRegionPreviewRules.IsEffectiveForRender(inverted));

                // The factory's screen shapes start with an identity view-projection; the preview
                // gives every screen shape in the tree the view's own before the render gets it.
                Assert.Equal(new Matrix4f { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }, circle.ViewProjection);
                ScreenClippingRegionHelper.SyncScreenRegions(new UnionClippingRegion(new ClippingRegion[] { intersection }), render, view);
                Viewport viewport = null;
                Matrix4f viewProjection = default(Matrix4f);
                render.TryGetScreenClippingContext(view, ref viewport, ref viewProjection);
                Assert.Equal(viewProjection, circle.ViewProjection);
                Assert.Equal(viewport.Width, circle.ClipViewport.Width);

                render.UpdateClippingRegions(inverted, pointCloud.CalculateTransformationMatrix(render));
                var applied = Assert.IsType<InvertedClippingRegion>(render.ClippingRegion);
                Assert.Equal(viewProjection, Assert.IsType<CircularClippingRegion>(applied.Region).ViewProjection);
            }
        }

        [Fact]
        public void CancelKeepsTheRegionsAndActiveNamesTakenWhenTheCommandStarted()
        {
            using (var host = new PluginHost())
            {
                var (document, operation, pointCloud, render) = host.NewCloudInView("0 0 0", "1 1 1");
                var box = new BoundingBoxClippingRegion(new Vector3f(0, 0, 0), new Vector3f(1, 1, 1));
                pointCloud.Data.ClippingRegions.Add(new NamedClippingRegion { Name = "A", Region = new UnionClippingRegion(new ClippingRegion[] { box }) });
                render.ActiveClippingRegionName = "A";
                var command = new ClippingRegionsCommand(host.Plugin, document, operation);

                command.CaptureOriginalClippingRegions(pointCloud);
                // The panel edits the stored regions in place, and captures again when its cloud
                // is chosen anew; Cancel puts back what the first capture took.
                box.Maximum = new Vector3f(5, 5, 5);
                pointCloud.Data.ClippingRegions[0].Name = "B";
                pointCloud.Data.ClippingRegions.Add(new NamedClippingRegion { Name = "C" });
                render.ActiveClippingRegionName = "C";
                command.CaptureOriginalClippingRegions(pointCloud);

                var regions = Snapshot<Dictionary<PointCloudObject, List<NamedClippingRegion>>>(command, "_originalClippingRegions")[pointCloud];
                NamedClippingRegion original = Assert.Single(regions);
                Assert.Equal("A", original.Name);
                var originalBox = (BoundingBoxClippingRegion)((UnionClippingRegion)original.Region).Regions.Single();
                Assert.Equal(1f, originalBox.Maximum.X);
                Assert.Equal("A", Snapshot<Dictionary<PointCloudObject, Dictionary<RenderWrapper, string>>>(command, "_originalActiveClippingRegionNames")[pointCloud][render]);
            }
        }

        // RestoreOriginalClippingRegions copies these back; it ends in PointCloudObject.UpdateClippingRegions,
        // which asks the WPF-typed TryApplyCommandPreview first and so cannot run here.
        private static T Snapshot<T>(ClippingRegionsCommand command, string field)
        {
            return (T)typeof(ClippingRegionsCommand).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(command);
        }
    }
}
