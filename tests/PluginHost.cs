using System;
using System.IO;
using WELBETOR.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using Xunit;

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
