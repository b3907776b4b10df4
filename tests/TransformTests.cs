/*
 * Tests the point-cloud transform. Steps added to a cloud's data and applied with
 * ApplyTransformation must move every render of that cloud, and cancelling the Transform command
 * must undo them. Helpers add a four-point cloud with a render in a view, start the registered
 * command and build a turned target coordinate system. Place maps a local point through a render's
 * model matrix, and the assertions compare its result to three decimals. The cancel test needs the
 * command to have saved each cloud's state before its panel fails, and needs SetSelectedObject to
 * move the command to the second cloud.
 */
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
    public class TransformTests
    {
        /// <summary>
        /// The box spans 0 to 2 in X, 0 to 4 in Y and 0 to 6 in Z, so its centre is (1, 2, 3) and
        /// (2, 4, 6) is its far corner.
        /// </summary>
        private static readonly string[] Points = { "0 0 0", "2 0 0", "0 4 0", "2 4 6" };

        /// <summary>
        /// Runs the registered Transform command (behind the licence gate). Under Mono its panel
        /// (WPF) throws in OnInitialize, after the command has saved the cloud's original state.
        /// </summary>
        private static TransformCommand StartTransform(PluginHost host, Document document)
        {
            // Record.Exception swallows the panel's failure, so the test can carry on with the
            // command that was started.
            Record.Exception(() => host.RunCommand(document, Commands.Transform));
            // The cast needs RunningCommand to still be the Transform command after that
            // exception.
            return (TransformCommand)document.RunningCommand;
        }

        /// <summary>A target coordinate system at (10, 20, 30) m, turned 90° about Z: its X is world Y.</summary>
        private static LCS TurnedTarget(Document document)
        {
            // The frame's Y is world -X and its Z is world Z, so X × Y = (0, 1, 0) × (-1, 0, 0) =
            // (0, 0, 1) = Z, which keeps the frame right-handed.
            return new LCS(document)
            {
                Geometry = new LCSGeometry(new Point3D(10, 20, 30), new Direction(0, 1, 0), new Direction(-1, 0, 0), new Direction(0, 0, 1))
            };
        }

        /// <summary>A cloud of Points in the document, with a render in the view.</summary>
        private static PointCloudObject AddCloud(PluginHost host, Document document, string name, View3D view, out ExternalOperation operation, out RenderWrapper render)
        {
            operation = host.AddCloud(document, host.MakeCloud(name, Points));
            // AddRender attaches a render of the operation to the given view, and Place later
            // reads that render's matrix.
            render = PluginHost.AddRender(operation, view);
            return (PointCloudObject)operation.ConstObject;
        }

        private static Point3D Place(RenderWrapper render, double x, double y, double z)
        {
            // m starts null and is filled by the call; it is read as a column-major 4×4 matrix,
            // with the translation in elements 12 to 14.
            float[] m = null;
            render.GetModelTransformation(ref m);
            // Each world coordinate is one matrix row times (x, y, z, 1); with the identity
            // matrix, (2, 4, 6) maps to itself.
            return new Point3D(m[0] * x + m[4] * y + m[8] * z + m[12], m[1] * x + m[5] * y + m[9] * z + m[13], m[2] * x + m[6] * y + m[10] * z + m[14]);
        }

        private static void AssertPoint(double x, double y, double z, Point3D point)
        {
            // Three decimal places absorb the rounding of the float matrix.
            Assert.Equal(x, point.X, 3);
            Assert.Equal(y, point.Y, 3);
            Assert.Equal(z, point.Z, 3);
        }

        [Fact]
        public void StepsTakeTheSourceOriginOntoTheTargetInEveryRender()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                PointCloudObject cloud = AddCloud(host, document, "cloud", (View3D)document.ActiveView, out ExternalOperation operation, out RenderWrapper first);
                RenderWrapper second = PluginHost.AddRender(operation, Host.CreateView3D(document));

                // Box centre (1, 2, 3) onto the target; turn 90° about the target's X (world Y), so
                // the frame's Y is world Z and its Z is world X; then 2000 mm along that Z.
                cloud.Data.SourceOrigin = BoundingBoxOrigin.Center;
                cloud.Data.TargetCoordinateSystemObjectId = (uint)TurnedTarget(document).ObjectId;
                cloud.Data.Transformations.Add(new TransformationStep(TransformationType.Rotation, TransformationAxis.X, 90));
                cloud.Data.Transformations.Add(new TransformationStep(TransformationType.Translation, TransformationAxis.Z, 2000));
                cloud.ApplyTransformation();

                // Both renders are checked, so the move must reach every render of the cloud and
                // not only the one in the active view.
                foreach (RenderWrapper render in new[] { first, second })
                {
                    // The centre goes onto the target origin (10, 20, 30), then the 2000 mm step
                    // moves it 2 m along the frame's Z, which is world X, giving (12, 20, 30).
                    AssertPoint(12, 20, 30, Place(render, 1, 2, 3));
                    // (2, 4, 6) is (1, 2, 3) from the centre: 1 along world Y, 2 along Z, 3 along X.
                    AssertPoint(15, 21, 32, Place(render, 2, 4, 6));
                }
            }
        }

        [Fact]
        public void CancelAndSwitchingCloudsRestoreTheDataWithItsRenderModes()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                var view = (View3D)document.ActiveView;
                PointCloudObject first = AddCloud(host, document, "first", view, out _, out RenderWrapper firstRender);
                PointCloudObject second = AddCloud(host, document, "second", view, out ExternalOperation secondOperation, out RenderWrapper secondRender);
                // The mode list is copied before the command starts, so the names can be compared
                // after cancel.
                var modes = first.Modes.ToList();

                TransformCommand command = StartTransform(host, document);
                first.Data.SourceOrigin = BoundingBoxOrigin.Center;
                first.Data.Transformations.Add(new TransformationStep(TransformationType.Translation, TransformationAxis.X, 1000));
                first.ApplyTransformation();
                // The command is switched to the second cloud only after the first has been
                // changed, and cancel must still restore both clouds.
                command.SetSelectedObject(secondOperation);
                second.Data.Transformations.Add(new TransformationStep(TransformationType.Rotation, TransformationAxis.Z, 45));
                second.ApplyTransformation();
                // OnCancel must end the command, leaving no running command, and put both clouds
                // back.
                command.OnCancel();

                Assert.Null(document.RunningCommand);
                foreach (var (cloud, render) in new[] { (first, firstRender), (second, secondRender) })
                {
                    Assert.Equal(BoundingBoxOrigin.None, cloud.Data.SourceOrigin);
                    Assert.Empty(cloud.Data.Transformations);
                    // Mode names must match the list from before the command, in the same order,
                    // and each render's current mode must be one of the cloud's modes.
                    Assert.Equal(modes.Select(m => m.Name), cloud.Modes.Select(m => m.Name));
                    Assert.Contains(render.Mode, cloud.Modes);
                    // After the restore, Renders and Data.Renders must still be the same instance.
                    Assert.Same(cloud.Renders, cloud.Data.Renders);
                    // With no steps left, the render maps the far corner (2, 4, 6) to itself
                    // again.
                    AssertPoint(2, 4, 6, Place(render, 2, 4, 6));
                }
            }
        }
    }
}
