/*
 * Checks the point-picking commands and the several-points plane fit. Each instance builds a saved
 * document holding a 7 by 7 grid of points, spaced 0.5 from -1.5 to 1.5 in x and y, lying exactly
 * on z = 0.5x + 0.2y + 1, with one render in the active 3D view. xUnit makes a new instance for
 * each case and calls Dispose after it. Start runs a command into its running state, and Click
 * turns a world point into the pixel the render draws it at and presses a key there. The
 * assertions then read the command's picked lists and the objects and transactions that OK leaves
 * in the document.
 */
using System;
using System.IO;
using System.Linq;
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
    /// CreateNodes and CreatePlanes, started behind the licence gate on a drawing whose 3D view
    /// holds a render of a cloud on the plane z = 0.5x + 0.2y + 1 (metres), and clicked through
    /// the host. Their WPF panel cannot be made under Mono, so OK and Cancel are the commands' own.
    /// </summary>
    public class PickingCommandsTests : IDisposable
    {
        /// <summary>
        /// Unit normal of z = 0.5x + 0.2y + 1, taken from its form -0.5x - 0.2y + z = 1. Its z part
        /// is positive.
        /// </summary>
        private static readonly double[] TiltedNormal = Unit(-0.5, -0.2, 1);

        private readonly PluginHost _host = new PluginHost();
        private readonly Document _document;
        private readonly View3D _view;
        private readonly RenderWrapper _render;

        public PickingCommandsTests()
        {
            _document = _host.NewSavedDocument();
            // Worked example: i = 2, j = -1 gives the point (1, -0.5, 1.4), since 0.25·2 +
            // 0.1·(-1) + 1 = 1.4.
            string[] points = (from i in Enumerable.Range(-3, 7)
                               from j in Enumerable.Range(-3, 7)
                               select FormattableString.Invariant($"{i * 0.5} {j * 0.5} {0.25 * i + 0.1 * j + 1}")).ToArray();
            ExternalOperation operation = _host.AddCloud(_document, _host.MakeCloud("tilted", points));
            _view = (View3D)_document.ActiveView;
            _render = PluginHost.AddRender(operation, _view);
        }

        public void Dispose() => _host.Dispose();

        /// <summary>The registered command delegate, as OnCommand calls it past the gate.</summary>
        private PluginCommand Start(Commands id)
        {
            // OnInitialize builds the WPF panel, which throws under Mono after Run has started it.
            Record.Exception(() => _host.RunCommand(_document, id));
            // Record.Exception keeps that throw from failing the case. This check proves the
            // command was started anyway, so the cases drive the command object rather than its
            // panel.
            Assert.True(_document.RunningCommand.IsRunning);
            return _document.RunningCommand;
        }

        private void Click(PluginCommand command, KeyCode code, double x, double y, double z)
        {
            (int pixelX, int pixelY) = PluginHost.PixelOf(_render, _view, x, y, z);
            // The key press must be handled, so a click the command ignores fails here rather than
            // later in the counts.
            Assert.True(Host.PressKey(command, code, pixelX, pixelY).Handled);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CreateNodesMakesOneNodePerPickedPointInTheDrawingsUnit(bool ok)
        {
            // A coefficient of 0.01 makes cloud coordinates come out multiplied by 100: (1, 0.5,
            // 1.6) becomes (100, 50, 160).
            _document.Properties.LinearUnit.CoefficientToBase = 0.01;
            var command = (NodesCommand)Start(Commands.CreateNodes);
            Click(command, KeyCode.MOUSE_LEFT, 0, 0, 1);
            Click(command, KeyCode.MOUSE_LEFT, 1, 0.5, 1.6);
            Click(command, KeyCode.MOUSE_LEFT, 1, 0.5, 1.6);
            Click(command, KeyCode.MOUSE_LEFT, -1.5, 1.5, 0.55);
            Click(command, KeyCode.MOUSE_RIGHT, 0, 0, 0);
            // Four left clicks on three distinct points, followed by a right click, must leave
            // exactly two picked points.
            Assert.Equal(2, command.SelectedPoints.Count);

            if (ok)
                command.OnOk();
            else
                command.OnCancel();

            // Both OK and Cancel end the command. Only OK writes, as a single transaction; Cancel
            // leaves neither nodes nor a transaction.
            Assert.False(command.IsRunning);
            var nodes = _document.Objects.OfType<CoordinateNode3D>().ToList();
            if (!ok)
            {
                Assert.Empty(nodes);
                Assert.Empty(_document.Transactions);
                return;
            }
            Assert.Single(_document.Transactions);
            Assert.Equal(2, nodes.Count);
            // The first pick becomes the first node: (0, 0, 1) scaled by 100, within 1e-4.
            AssertPoint(new[] { 0, 0, 100.0 }, nodes[0].Geometry.Point, 1e-4);
            AssertPoint(new[] { 100, 50, 160.0 }, nodes[1].Geometry.Point, 1e-4);
        }

        [Fact]
        public void CreatePlanesMakesAWorkplaneWithItsPageForEachPickedPlane()
        {
            var command = (PlanesCommand)Start(Commands.CreatePlanes);
            Click(command, KeyCode.LeftMouse, 0, 0, 1);
            Click(command, KeyCode.LeftMouse, 0, 0, 1);
            Click(command, KeyCode.LeftMouse, 1, 0.5, 1.6);
            Click(command, KeyCode.LeftMouse, -1, -1, 0.3);
            Click(command, KeyCode.RightMouse, 0, 0, 0);
            // The repeated (0, 0, 1) and the right click leave two planes out of the four left
            // clicks.
            Assert.Equal(2, command.SelectedPlanes.Count);

            command.OnOk();

            Assert.False(command.IsRunning);
            Assert.Single(_document.Transactions);
            var workplanes = _document.Objects.OfType<OnPointsWorkplane>().ToList();
            Assert.Equal(2, workplanes.Count);
            // Each workplane comes with three nodes, so two planes give six.
            Assert.Equal(6, _document.Objects.OfType<CoordinateNode3D>().Count());
            // With the drawing unit left as the host sets it, a cloud coordinate of 1 comes out as
            // 1000, so each origin is its picked point times 1000.
            AssertPoint(new[] { 0, 0, 1000.0 }, workplanes[0].Plane.Origin, 1e-3);
            AssertPoint(new[] { 1000, 500, 1600.0 }, workplanes[1].Plane.Origin, 1e-3);
            foreach (OnPointsWorkplane workplane in workplanes)
            {
                // The normal is compared without flipping its sign, so each workplane must face
                // the side that the positive-z TiltedNormal faces. Both picks give the same tilt
                // because the whole cloud lies on one plane.
                AssertPoint(TiltedNormal, Unit(workplane.Plane.Normal.X, workplane.Plane.Normal.Y, workplane.Plane.Normal.Z), 1e-6);
                Assert.Equal(PageType.Data, workplane.Page.PageType);
            }
            // Each workplane gets its own data page, numbered in picking order.
            Assert.Equal(new[] { "Plane 1", "Plane 2" }, workplanes.Select(w => w.Page.Name));
        }

        [Fact]
        public void SeveralPointsModeFitsTheCollectedPointsIntoOnePlaneAndKeepsTheChoice()
        {
            // XDG_DATA_HOME, where Mono places per-user application data, is pointed into the
            // host's folder so saved preferences land there. The previous value is put back in
            // finally.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_host.Folder, "data"));
            try
            {
                var command = (PlanesCommand)Start(Commands.CreatePlanes);
                // What the panel's check box and method list send through PlaneListForm.
                PluginHost.Call(command, "PlaneListForm_SeveralPointsModeChanged", null, new SeveralPointsModeChangedEventArgs { AtSeveralPoints = true });
                PluginHost.Call(command, "PlaneListForm_SeveralPointsPlaneFitMethodChanged", null,
                    new SeveralPointsPlaneFitMethodEventArgs { Method = SeveralPointsPlaneFitMethod.LeastSquaresCovarianceEigen });
                // Both choices are saved as soon as they change, before any pick, and loading them
                // back shows they are kept.
                Assert.True(CreatePlanesPreferences.LoadAtSeveralPointsMode());
                Assert.Equal(SeveralPointsPlaneFitMethod.LeastSquaresCovarianceEigen, CreatePlanesPreferences.LoadSeveralPointsPlaneFitMethod());

                Click(command, KeyCode.LeftMouse, -1, -1, 0.3);
                Click(command, KeyCode.LeftMouse, 1, -1, 1.3);
                Click(command, KeyCode.LeftMouse, 1, -1, 1.3);
                Click(command, KeyCode.LeftMouse, 1, 1, 1.7);
                Click(command, KeyCode.LeftMouse, -1, 1, 0.7);
                Click(command, KeyCode.LeftMouse, 0.5, 0.5, 1.35);
                Click(command, KeyCode.RightMouse, 0, 0, 0);
                // The repeat adds nothing and the right click drops the last pick at (0.5, 0.5,
                // 1.35), leaving the four square corners. The origin below confirms this: only
                // those four average to (0, 0, 1), since (0.3 + 1.3 + 1.7 + 0.7) / 4 = 1.
                Assert.Equal(4, command.SeveralModePoints.Count);

                command.OnOk();

                // OK fits all the collected points into a single workplane rather than making one
                // per pick.
                OnPointsWorkplane workplane = _document.Objects.OfType<OnPointsWorkplane>().Single();
                AssertPoint(new[] { 0, 0, 1000.0 }, workplane.Plane.Origin, 1e-3);
                AssertPoint(TiltedNormal, Unit(workplane.Plane.Normal.X, workplane.Plane.Normal.Y, workplane.Plane.Normal.Z), 1e-6);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
        }

        /// <summary>
        /// Both fit methods run through the same cases in the theory below.
        /// </summary>
        public static TheoryData<SeveralPointsPlaneFitMethod> FitMethods => new TheoryData<SeveralPointsPlaneFitMethod>
        {
            SeveralPointsPlaneFitMethod.CrossProductPairs,
            SeveralPointsPlaneFitMethod.LeastSquaresCovarianceEigen,
        };

        [Theory]
        [MemberData(nameof(FitMethods))]
        public void EachFitMethodGivesTheNormalOfThePlaneThePointsLieOn(SeveralPointsPlaneFitMethod method)
        {
            // Exactly on the tilted plane; a symmetric square taken crosswise and three points on
            // z = 0; a 4x3 grid on z = 0 with millimetre noise.
            AssertFit(method, TiltedNormal, 1e-9, P(0, 0, 1), P(2, 0, 2), P(0, 2, 1.4), P(2, 2, 2.4), P(1, 3, 2.1));
            // The square's corners are listed diagonal first rather than in order around the
            // square.
            AssertFit(method, new[] { 0, 0, 1.0 }, 1e-9, P(-1, -1, 0), P(1, 1, 0), P(1, -1, 0), P(-1, 1, 0));
            AssertFit(method, new[] { 0, 0, 1.0 }, 1e-9, P(0, 0, 0), P(1, 0, 0), P(0, 1, 0));
            // The noise is ((7i + 3j) mod 5 - 2) · 0.0005, which lies between -0.001 and 0.001.
            // For example, i = 0, j = 0 gives -0.001, and i = 1, j = 0 gives 0.
            Point3D[] grid = (from i in Enumerable.Range(0, 4)
                              from j in Enumerable.Range(0, 3)
                              select P(i, j, ((i * 7 + j * 3) % 5 - 2) * 0.0005)).ToArray();
            // A tolerance of 1e-3 allows for that noise in the fitted normal.
            AssertFit(method, new[] { 0, 0, 1.0 }, 1e-3, grid);

            // Two points, or any number of points on one line, give no plane: TryFitPlane returns
            // false and leaves the plane null.
            Assert.False(SeveralPointsPlaneFitting.TryFitPlane(new[] { P(0, 0, 0), P(1, 1, 1) }, method, out _, out _, out _, out _));
            Assert.False(SeveralPointsPlaneFitting.TryFitPlane(new[] { P(0, 0, 0), P(1, 1, 1), P(2, 2, 2), P(3, 3, 3) }, method, out _, out _, out _, out Plane plane));
            Assert.Null(plane);
        }

        private static void AssertFit(SeveralPointsPlaneFitMethod method, double[] expected, double tolerance, params Point3D[] points)
        {
            Assert.True(SeveralPointsPlaneFitting.TryFitPlane(points, method, out Point3D origin, out Direction normal, out _, out Plane plane));
            double[] n = Unit(normal.X, normal.Y, normal.Z);
            // The fit may give either side of the plane.
            if (n[0] * expected[0] + n[1] * expected[1] + n[2] * expected[2] < 0)
                n = n.Select(v => -v).ToArray();
            AssertPoint(expected, n, tolerance);
            // The origin must be the mean of the input points within 1e-9, whichever method is
            // used.
            AssertPoint(new[] { points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z) }, origin, 1e-9);
            Assert.NotNull(plane);
        }

        private static Point3D P(double x, double y, double z) => new Point3D(x, y, z);

        /// <summary>
        /// Scales a vector to length one. A zero vector would give 0/0, which is NaN in every part.
        /// </summary>
        private static double[] Unit(double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            return new[] { x / length, y / length, z / length };
        }

        private static void AssertPoint(double[] expected, Point3D actual, double tolerance) => AssertPoint(expected, new[] { actual.X, actual.Y, actual.Z }, tolerance);

        /// <summary>
        /// Compares axis by axis against an absolute tolerance, and names the failing axis in the
        /// message.
        /// </summary>
        private static void AssertPoint(double[] expected, double[] actual, double tolerance)
        {
            for (int axis = 0; axis < 3; axis++)
                Assert.True(Math.Abs(expected[axis] - actual[axis]) <= tolerance, $"axis {axis}: expected {expected[axis]}, got {actual[axis]}");
        }
    }
}
