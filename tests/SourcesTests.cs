/*
 * Checks how point clouds come into a drawing: converting a scan file into a cloud folder,
 * importing one without making an object, opening a cloud folder, linking to one served over HTTP,
 * switching an object between a folder and a link, and the relative-path helpers. The handlers
 * given to AnswerDialogs answer the dialogs in the order they appear, each acting on the form as a
 * user would. Commands start through RunCommand. The assertions then read the document's external
 * operations, transactions and diagnostics, and the files left on disk. Cases that need Mono's
 * folder tree make their folders under the home folder and delete them in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WELBETOR.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;
using WelbeTor;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using Xunit;
using static PointCloud.Tests.PluginHost;
using Forms = System.Windows.Forms;

namespace PointCloud.Tests
{
    /// <summary>
    /// Point-cloud sources behind the licence gate: Convert, import, Open, Link, the object's
    /// source path and its relative form.
    /// </summary>
    public class SourcesTests
    {
        /// <summary>
        /// Three plain-text point lines. Every case writes or serves these same lines and compares
        /// files against them.
        /// </summary>
        private static readonly string[] Points = { "0 0 0 255 0 0 2", "1 0 0 0 255 0 2", "0 2 1 0 0 255 6" };

        /// <summary>
        /// Every external operation in the document. The cases use its length as the number of
        /// cloud objects made.
        /// </summary>
        private static List<ExternalOperation> Clouds(Document document) => Document3D.GetExternalOperations(document).ToList();

        private static string Scan(PluginHost host, string name)
        {
            // Writes Points into a scans folder inside the host's folder, creating that folder
            // when it is missing, and returns the file's path. The file name, and so its
            // extension, comes from the caller.
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(host.Folder, "scans")).FullName, name);
            File.WriteAllLines(file, Points);
            return file;
        }

        /// <param name="subfolder">A folder the user makes inside the suggested one and picks.</param>
        [Theory]
        [InlineData("")]
        [InlineData("sub")]
        public void ConvertTurnsAPlainPointsFileIntoAFolderAndAnObjectNamedFromItsMetadata(string subfolder)
        {
            using (var host = new PluginHost())
            {
                // Mono's folder tree selects folders under the user's home folder, so the drawing
                // (beside which the suggested folder is made) is saved there.
                string drawings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "pointcloud-tests-" + Guid.NewGuid().ToString("N"));
                // A fresh Guid in the folder name keeps runs apart. The drawing is saved before
                // Convert because the suggested folder is made beside it.
                Document document = Host.NewDocument();
                Host.SaveDocument(document, Path.Combine(Directory.CreateDirectory(drawings).FullName, "drawing.wbt"));
                string scan = Scan(host, "hall.txt");
                // With an empty subfolder, Path.Combine skips the last part, so the picked folder
                // is the suggested hall folder itself.
                string folder = Path.Combine(drawings, "hall", subfolder);
                try
                {
                    // The first handler answers the file pick with the scan. The second creates
                    // the target folder, sets the folder tree's SelectedPath to it by reflection,
                    // and presses OK.
                    using (AnswerDialogs(Ok(scan), dialog =>
                    {
                        Forms.TreeView tree = dialog.Controls.OfType<Forms.TreeView>().Single();
                        tree.GetType().GetProperty("SelectedPath").SetValue(tree, Directory.CreateDirectory(folder).FullName);
                        Ok()(dialog);
                    }))
                        host.RunCommand(document, Commands.Convert);

                    ExternalOperation operation = Assert.Single(Clouds(document));
                    Assert.Equal("hall", operation.Name);
                    // The object keeps the folder relative to the drawing, as hall or hall/sub,
                    // rather than as an absolute path.
                    Assert.Equal(Path.Combine("hall", subfolder), ((PointCloudObject)operation.ConstObject).Data.Folder);
                    // The picked folder holds only the metadata and points files. No nested folder
                    // is made when the user picks a subfolder.
                    Assert.Equal(new[] { "metadata.json", "points.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
                    Assert.Empty(Directory.GetDirectories(folder));
                    // Exactly one transaction, titled with the create-object resource string.
                    Assert.Equal(new[] { Resources.IDS_CreatePointCloudObject }, document.Transactions);
                    Assert.Empty(document.Diagnostics);
                }
                finally
                {
                    Directory.Delete(drawings, true);
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConvertCancelledLeavesNoFolderAndFailedShowsTheEnginesError(bool failed)
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // The two runs differ only in the scan's file name and in the second dialog
                // answer.
                string scan = Scan(host, failed ? "hall.e57" : "hall.txt");

                // Cancel answers the second dialog. OK goes on to the conversion, which fails in
                // the .e57 run.
                using (AnswerDialogs(Ok(scan), failed ? Ok() : Cancel))
                    host.RunCommand(document, Commands.Convert);

                Assert.Empty(Clouds(document));
                Assert.Empty(document.Transactions);
                if (failed)
                    Assert.Contains("hall.e57", Assert.Single(document.Diagnostics).Text);
                else
                {
                    // A cancel leaves no hall folder in the host's folder and reports nothing.
                    Assert.False(Directory.Exists(Path.Combine(host.Folder, "hall")));
                    Assert.Empty(document.Diagnostics);
                }
            }
        }

        [Fact]
        public void ImportOffersTheFiveFiltersAndConvertsTheFileIntoAFolderWithoutAnObject()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // The import dialog lists five filters with ids 1 to 5. Filter 2 is used below.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Host.ShowImportDialog(document).Select(f => f.Id));

                // One OK answers the single dialog shown. The scan becomes hall/points.txt with
                // the same lines, while no object and no transaction are added.
                using (AnswerDialogs(Ok()))
                    Host.ImportFile(document, Scan(host, "hall.txt"), 2);

                Assert.Equal(Points, File.ReadAllLines(Path.Combine(host.Folder, "hall", "points.txt")));
                Assert.Empty(Clouds(document));
                Assert.Empty(document.Transactions);
            }
        }

        [Fact]
        public void OpenMakesAnObjectOfTheChosenFolderNamedFromItsMetadata()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // Mono's folder tree selects folders under the user's home folder.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "pointcloud-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                // The metadata name Hall, not the folder's generated name, must become the
                // object's name.
                File.WriteAllText(Path.Combine(folder, "metadata.json"), "{ \"name\": \"Hall\" }");
                File.WriteAllLines(Path.Combine(folder, "points.txt"), Points);
                try
                {
                    // The user picks the folder in the folder tree and presses OK.
                    using (AnswerDialogs(dialog =>
                    {
                        Forms.TreeView tree = dialog.Controls.OfType<Forms.TreeView>().Single();
                        tree.GetType().GetProperty("SelectedPath").SetValue(tree, folder);
                        Ok()(dialog);
                    }))
                        host.RunCommand(document, Commands.Open);

                    ExternalOperation operation = Assert.Single(Clouds(document));
                    Assert.Equal("Hall", operation.Name);
                    // The stored folder is resolved against the drawing's path, so ToAbsolutePath
                    // must give back exactly the folder that was picked.
                    Assert.Equal(folder, PointCloudObject.ToAbsolutePath(((PointCloudObject)operation.ConstObject).Data.Folder, document.FilePath));
                }
                finally
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void OpenRefusesAFolderWithoutAPointCloudAndAnUnsavedDrawing()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // An existing but empty folder is refused with one diagnostic, and nothing is
                // added.
                PluginHost.Call(host.Plugin, "CreatePointCloudObjectByPath", document, Directory.CreateDirectory(Path.Combine(host.Folder, "empty")).FullName);

                Assert.Empty(Clouds(document));
                Assert.Empty(document.Transactions);
                Assert.Equal(Resources.IDS_Error_FolderNoPointCloud, Assert.Single(document.Diagnostics).Text);

                Document unsaved = Host.NewDocument();
                // PromptFileSave is static. For a drawing that was never saved it returns false
                // and tells the user to save first.
                Assert.False((bool)PluginHost.Call(typeof(PointCloudPlugin), "PromptFileSave", unsaved));
                Assert.Equal(Resources.IDS_SaveFileMsg, Assert.Single(unsaved.Diagnostics).Text);
            }
        }

        [Fact]
        public void LinkToACloudServedHereBecomesAnObjectAndAnUnservedOneIsRefused()
        {
            using (var host = new PluginHost())
            {
                string cloud = host.MakeCloud("hall", Points);
                // Binding a TcpListener to port 0 gets a free port from the system. It is stopped
                // at once so that HttpListener can take that port.
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
                port.Stop();
                var listener = new HttpListener();
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Serves files from the host's folder by URL path: 404 when the file is missing,
                // headers only for HEAD, otherwise the whole file. The loop ends when the listener
                // is closed in finally.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string file = Path.Combine(host.Folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (!File.Exists(file))
                            context.Response.StatusCode = 404;
                        else if (context.Request.HttpMethod != "HEAD")
                            context.Response.OutputStream.Write(File.ReadAllBytes(file), 0, (int)new FileInfo(file).Length);
                        context.Response.Close();
                    }
                });
                try
                {
                    Document document = host.NewSavedDocument();
                    var link = new Uri(prefix + "hall/");
                    // The hall/ link has files under the served folder and becomes an object. The
                    // nothing/ link has none, so that second call is refused.
                    PluginHost.Call(host.Plugin, "CreatePointCloudObjectByUri", document, link);
                    PluginHost.Call(host.Plugin, "CreatePointCloudObjectByUri", document, new Uri(prefix + "nothing/"));

                    var pointCloudObject = (PointCloudObject)Assert.Single(Clouds(document)).ConstObject;
                    // A linked object keeps only the Uri and has no folder.
                    Assert.Equal(link, pointCloudObject.Data.Link);
                    Assert.Null(pointCloudObject.Data.Folder);
                    // Only the refused link leaves a diagnostic.
                    Assert.Equal(Resources.IDS_Error_LocationNotAccessible, Assert.Single(document.Diagnostics).Text);
                }
                finally
                {
                    listener.Close();
                }
            }
        }

        [Fact]
        public void ApplyPathTellsFoldersFromWebLinksAndKeepsThemExclusive()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                string folder = host.MakeCloud("hall", Points);
                ExternalOperation operation = host.AddCloud(document, folder);
                var pointCloudObject = (PointCloudObject)operation.ConstObject;

                // Applying the folder the object already has changes nothing and returns false,
                // and so does a blank path.
                Assert.False((bool)PluginHost.Call(pointCloudObject, "ApplyPath", folder, document));
                Assert.False((bool)PluginHost.Call(pointCloudObject, "ApplyPath", "  ", document));
                // An https address becomes a link: Folder is cleared and only the PointCloudURL
                // property is listed. Applying the same link again returns false.
                Assert.True((bool)PluginHost.Call(pointCloudObject, "ApplyPath", "https://cloud.test/hall/", document));
                Assert.Equal(new Uri("https://cloud.test/hall/"), pointCloudObject.Data.Link);
                Assert.Null(pointCloudObject.Data.Folder);
                Assert.Equal(new[] { "PointCloudURL" }, Host.GetPropList(operation).Items.Select(p => p.Key));
                Assert.False((bool)PluginHost.Call(pointCloudObject, "ApplyPath", "https://cloud.test/hall/", document));

                // An ftp address is not taken as a web link. It is kept exactly as given in
                // Folder, and the link is cleared.
                Assert.True((bool)PluginHost.Call(pointCloudObject, "ApplyPath", "ftp://cloud.test/hall", document));
                Assert.Equal("ftp://cloud.test/hall", pointCloudObject.Data.Folder);
                Assert.Null(pointCloudObject.Data.Link);
                // Going back to the local folder stores it relative to the drawing and lists only
                // PointCloudFolder, so the object never holds a folder and a link at the same
                // time.
                Assert.True((bool)PluginHost.Call(pointCloudObject, "ApplyPath", folder, document));
                Assert.Equal("hall", Host.GetTextProp(operation, "PointCloudFolder"));
                Assert.Equal(new[] { "PointCloudFolder" }, Host.GetPropList(operation).Items.Select(p => p.Key));
            }
        }

        [Fact]
        public void RelativePathsRoundTripAndFallBackToTheGivenPath()
        {
            // Only path strings are built here; nothing is created on disk.
            string root = Path.Combine(Path.GetTempPath(), "drawings");
            string drawing = Path.Combine(root, "a", "b", "site", "drawing.wbt");
            string sub = Path.Combine(root, "a", "b", "site", "clouds", "hall");
            string sibling = Path.Combine(root, "a", "b", "other", "hall");
            string far = Path.Combine(root, "hall");

            // A folder inside the drawing's folder, or a sibling one level up, becomes relative
            // and round-trips through ToAbsolutePath.
            Assert.Equal(Path.Combine("clouds", "hall"), PointCloudObject.ToRelativePath(sub, drawing));
            Assert.Equal(Path.Combine("..", "other", "hall"), PointCloudObject.ToRelativePath(sibling, drawing));
            Assert.Equal(sub, PointCloudObject.ToAbsolutePath(PointCloudObject.ToRelativePath(sub, drawing), drawing));
            Assert.Equal(sibling, PointCloudObject.ToAbsolutePath(PointCloudObject.ToRelativePath(sibling, drawing), drawing));

            // The far folder, three levels above the drawing's folder, stays absolute. A null
            // drawing, or a string that is not a path, is returned unchanged.
            Assert.Equal(far, PointCloudObject.ToRelativePath(far, drawing));
            Assert.Equal(sub, PointCloudObject.ToRelativePath(sub, null));
            Assert.Equal("not a path", PointCloudObject.ToRelativePath("not a path", drawing));
            // An absolute path comes back as it is, and a relative one with no drawing stays
            // relative.
            Assert.Equal(far, PointCloudObject.ToAbsolutePath(far, drawing));
            Assert.Equal("hall", PointCloudObject.ToAbsolutePath("hall", null));
        }
    }
}
