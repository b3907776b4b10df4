using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using Xunit;
using Forms = System.Windows.Forms;

// The host stand-in and the plug-in keep static state (the application, the running commands), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PointCloud.Tests
{
    /// <summary>
    /// Loads the plug-in into the host stand-in as the host does, and makes what the tests need
    /// around it: a temporary folder, drawings, point-cloud folders and objects.
    /// </summary>
    internal sealed class PluginHost : IDisposable
    {
        /// <param name="reset">False keeps what the host already has (such as a ribbon tab).</param>
        public PluginHost(bool reset = true)
        {
            if (reset)
                Host.Reset();
            Plugin = (PointCloudPlugin)Host.LoadPlugin(new PointCloudPluginFactory());
            Folder = Path.Combine(Path.GetTempPath(), "pointcloud-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public PointCloudPlugin Plugin { get; }

        public string Folder { get; }

        /// <summary>A new document saved into the temporary folder, so it has a file path.</summary>
        public Document NewSavedDocument(string name = "drawing.wbt")
        {
            Document document = Host.NewDocument();
            Host.SaveDocument(document, Path.Combine(Folder, name));
            return document;
        }

        /// <summary>A saved document whose 3D view is active, with a second 3D view.</summary>
        public (Document Document, View3D Active, View3D Other) NewSavedDocumentWithTwoViews()
        {
            Document document = NewSavedDocument();
            return (document, (View3D)document.ActiveView, Host.CreateView3D(document));
        }

        /// <summary>A point-cloud folder with the given points lines ("x y z [r g b [class]]").</summary>
        public string MakeCloud(string name, params string[] points)
        {
            string folder = Path.Combine(Folder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "metadata.json"), "{ \"name\": \"" + name + "\" }");
            File.WriteAllLines(Path.Combine(folder, "points.txt"), points);
            return folder;
        }

        /// <summary>
        /// A point-cloud object on the folder, added to the document as the plug-in's own create
        /// step does (behind the licence gate).
        /// </summary>
        public ExternalOperation AddCloud(Document document, string folder)
        {
            var pointCloudObject = new PointCloudObject();
            pointCloudObject.Data.Folder = PointCloudObject.ToRelativePath(folder, document.FilePath);
            return new ExternalOperation(pointCloudObject, document, Plugin);
        }

        /// <summary>
        /// A render of the object's cloud in the view, made and inserted as the object's own
        /// AddRenderToView does behind its licence gate (first render mode, no model matrix).
        /// </summary>
        public static RenderWrapper AddRender(ExternalOperation operation, View3D view)
        {
            var pointCloudObject = (PointCloudObject)operation.ConstObject;
            RenderWrapper render = Session.Create(PointCloudObject.ToAbsolutePath(pointCloudObject.Data.Folder, view.Document.FilePath));
            render.Mode = pointCloudObject.Modes[0];
            render.ID = Session.GetViewID(view);
            pointCloudObject.Renders.Add(render);
            Session.InsertGLRender(view, render);
            return render;
        }

        /// <summary>
        /// A new saved document whose active 3D view shows a render of a new cloud of the points.
        /// </summary>
        public (Document Document, ExternalOperation Operation, PointCloudObject PointCloud, RenderWrapper Render) NewCloudInView(params string[] points)
        {
            Document document = NewSavedDocument();
            ExternalOperation operation = AddCloud(document, MakeCloud("cloud", points));
            return (document, operation, (PointCloudObject)operation.ConstObject, AddRender(operation, (View3D)document.ActiveView));
        }

        /// <summary>The lines of the points a render draws, as it exports them (none: empty).</summary>
        public string[] VisiblePoints(RenderWrapper render)
        {
            string file = Path.Combine(Folder, "visible.txt");
            return render.ExportPointsToFile(file) ? File.ReadAllLines(file) : new string[0];
        }

        /// <summary>
        /// The view pixel (y down) where a world point (metres) is drawn, through the view's
        /// viewport and view-projection as the render reports them.
        /// </summary>
        public static (int X, int Y) PixelOf(RenderWrapper render, View3D view, double x, double y, double z)
        {
            Viewport viewport = null;
            Matrix4f m = default(Matrix4f);
            Assert.True(render.TryGetScreenClippingContext(view, ref viewport, ref m));
            double clipX = m.M11 * x + m.M12 * y + m.M13 * z + m.M14;
            double clipY = m.M21 * x + m.M22 * y + m.M23 * z + m.M24;
            return ((int)Math.Round((clipX + 1) / 2 * viewport.Width), (int)Math.Round((1 - clipY) / 2 * viewport.Height));
        }

        /// <summary>
        /// Calls a member of the plug-in that the host reaches only through its licence gate or a
        /// protected handler (a static one when target is a Type); an exception of the member
        /// comes out as itself.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo member = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            try
            {
                return member.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Answers the modal WinForms dialogs the code shows next, in order (then cancels any
        /// other): a timer on the test's thread ticks inside each dialog's modal loop.
        /// </summary>
        public static IDisposable AnswerDialogs(params Action<Forms.Form>[] answers)
        {
            int next = 0;
            Forms.Form answered = null;
            var timer = new Forms.Timer { Interval = 50 };
            timer.Tick += (sender, args) =>
            {
                Forms.Form dialog = Forms.Application.OpenForms.Cast<Forms.Form>().FirstOrDefault(f => f.Modal && f != answered);
                if (dialog == null)
                    return;
                answered = dialog;
                (next < answers.Length ? answers[next++] : Cancel)(dialog);
            };
            timer.Start();
            return timer;
        }

        /// <summary>OK, after typing the text into the dialog's focused box (the file name).</summary>
        public static Action<Forms.Form> Ok(string text = null) => dialog =>
        {
            if (text != null)
                dialog.ActiveControl.Text = text;
            dialog.AcceptButton.PerformClick();
        };

        public static readonly Action<Forms.Form> Cancel = dialog => dialog.CancelButton.PerformClick();

        /// <summary>
        /// Runs a registered command's delegate as OnCommand does behind the licence gate; an
        /// exception of the command comes out as itself.
        /// </summary>
        public void RunCommand(Document document, Commands id)
        {
            var infos = (Dictionary<Commands, CommandInfo>)typeof(PointCloudPlugin)
                .GetField("_commandInfos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
            infos[id].Command(document, infos[id]);
        }

        public void Dispose()
        {
            Host.Exit();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
