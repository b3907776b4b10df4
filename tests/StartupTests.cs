/*
 * Checks the point-cloud plug-in at start-up through PluginHost. It checks that the plug-in
 * registers its commands, object commands and ribbon tab, and that a saved ribbon state ends as
 * one group. It also checks that with the licence refused every command is disabled, and that
 * opening a drawing reports one error per cloud. Each test builds its own host in a using block,
 * so the host's state ends with the test. The ribbon test resets the host itself and passes reset:
 * false, so the ribbon it loaded is still there when the plug-in starts.
 */
using System;
using System.IO;
using System.Linq;
using WELBETOR.Plugins.PointCloud;
using WelbeTor.Plugins.PointCloud;
using WelbeTor;
using WelbeTor.Model;
using Xunit;

namespace PointCloud.Tests
{
    public class StartupTests
    {
        [Fact]
        public void CreateToolsRegistersTheCommandsObjectCommandsAndRibbon()
        {
            using (var host = new PluginHost())
            {
                var commands = host.Plugin.RegisteredCommands;
                // Command ids must be exactly 1 to 10 with no gaps; the keys are sorted first so
                // the check does not depend on their enumeration order.
                Assert.Equal(Enumerable.Range(1, 10), commands.Keys.OrderBy(id => id));
                Assert.Equal("Convert", commands[1].Prompt);
                Assert.NotNull(commands[1].SmallIcon);
                Assert.All(commands.Values, c => Assert.False(string.IsNullOrEmpty(c.Description)));
                Assert.NotNull(host.Plugin.RegisteredObjectTypeIcons[0]);

                var objectCommands = host.Plugin.RegisteredObjectCommands.Keys.OrderBy(id => id).ToList();
                Assert.Equal(11, objectCommands.First());
                Assert.Equal(2016, objectCommands.Last());
                Assert.DoesNotContain(1012, objectCommands);
                // The range 11 to 2016 holds 2006 ids; with 1012 absent, a count of 2005 means
                // every other id in that range is registered.
                Assert.Equal(2005, objectCommands.Count);

                // Single fails if the plug-in's tab is missing or present twice.
                RibbonTab tab = Application.ActiveMainWindow.RibbonBar.Tabs.Single(t => t.GUID == host.Plugin.ID);
                Assert.Equal(new[] { "Point Cloud" }, tab.Groups.Select(g => g.Caption));
            }
        }

        /// <summary>
        /// A saved ribbon's group of an older layout is removed; one that already holds the
        /// plug-in's group makes the tab reload from the plug-in's file. Either way the tab ends
        /// with one group holding the ten commands.
        /// </summary>
        [Theory]
        [InlineData("Old panel")]
        [InlineData("Point Cloud")]
        public void RibbonTabEndsWithOneGroupOfTheCommands(string savedGroup)
        {
            // A GUID in "N" form gives each run its own temp file name, so concurrent runs never
            // share the file.
            string stateFile = Path.Combine(Path.GetTempPath(), "old-ribbon-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(stateFile,
                "<ribbon><tab guid=\"3078DBEF-6396-4F56-BE07-EFA7FE3FD47F\" caption=\"Point Cloud\"><group title=\"" + savedGroup + "\" /></tab></ribbon>");
            // Reset clears the host first, so the tabs loaded next are the only ribbon state
            // present when the plug-in starts.
            Host.Reset();
            RibbonBar.LoadTabsFromFile(stateFile);
            File.Delete(stateFile);

            // reset: false keeps the ribbon just loaded from the file in place while the plug-in
            // starts.
            using (var host = new PluginHost(reset: false))
            {
                RibbonTab tab = Application.ActiveMainWindow.RibbonBar.Tabs.Single(t => t.GUID == host.Plugin.ID);
                RibbonGroup group = Assert.Single(tab.Groups);
                Assert.Equal("Point Cloud", group.Caption);
                // Whatever the saved group held, the tab must end with the plug-in's ten commands
                // in id order.
                Assert.Equal(Enumerable.Range(1, 10), group.CommandIds);
            }
        }

        [Fact]
        public void WithTheLicenceRefusedEveryCommandIsDisabledAndDoesNothing()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                // The object count is taken after the cloud is added, so any object a command
                // creates would show as a difference.
                int objects = document.Objects.Count;

                foreach (int id in host.Plugin.RegisteredCommands.Keys)
                {
                    // Each command must report itself disabled, and RunCommand is still called so
                    // that the run itself is shown to do nothing.
                    Assert.False(Host.UpdateCommand(document, id).Enabled);
                    Host.RunCommand(document, id);
                }

                // No new object, no transaction, no command left running and no diagnostic message
                // together show the disabled commands had no side effect.
                Assert.Equal(objects, document.Objects.Count);
                Assert.Empty(document.Transactions);
                Assert.Null(document.RunningCommand);
                Assert.Empty(document.Diagnostics);
            }
        }

        [Fact]
        public void OpeningADrawingWithPointCloudsAddsOneLicenceErrorPerObject()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                host.AddCloud(document, host.MakeCloud("first", "0 0 0"));
                host.AddCloud(document, host.MakeCloud("second", "1 1 1"));
                // The document is saved to its own path and reopened, so the errors come from
                // loading the file rather than from the document built in memory.
                Host.SaveDocument(document, document.FilePath);

                Document opened = Host.OpenDocument(document.FilePath);

                // The substring "licen" matches both the licence and license spellings; only
                // messages of type Error are counted.
                var licenceErrors = opened.Diagnostics.Where(m => m.Type == DiagnosticsMessageType.Error && m.Text.Contains("licen")).ToList();
                // Two clouds were saved, so exactly two errors are expected, one per object.
                Assert.Equal(2, licenceErrors.Count);
                // At least one of the errors must carry the session's licence message text.
                Assert.Contains(licenceErrors, m => m.Text.Contains(Session.GetLicenseMessage()));
            }
        }
    }
}
