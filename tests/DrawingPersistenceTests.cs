/*
 * The tests drive a PluginHost through the host's own save, open and clone calls, then compare the
 * PointCloudObject's Views, Data and Modes with what was set beforehand. Private members, such as
 * the object's Read and the restore handler, are reached by name through PluginHost.Call. The two
 * log tests first record a file's length and then read only what is appended after it, so output
 * from earlier runs does not count. The trace test changes a registry value under
 * HKEY_LOCAL_MACHINE and the TEMP variable, so it needs rights to write there; it puts both back
 * in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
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
    /// The point-cloud object in a drawing: the per-view state saved and restored, the object
    /// written and read through the host's save and open, copied, read from older streams, and
    /// the diagnostics written on the way.
    /// </summary>
    public class DrawingPersistenceTests
    {
        /// <summary>
        /// A missing file counts as length 0, so reading from that offset later takes the whole
        /// file once it exists.
        /// </summary>
        private static long Length(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

        private static string ReadFrom(string file, long position)
        {
            // FileShare.ReadWrite lets the file open even while another handle has it open for
            // writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skips what the file held before the test and returns only what was appended.
                stream.Position = position;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        [Fact]
        public void SavingStoresTheStateOfEach3DViewThatHasARender()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // A 2D view is added to document.Views but is not counted in the 3D index.
                Host.CreateView2D(document, new Page(document));
                // This 3D view gets no render but still counts, so third becomes 3D index 2 and
                // the saved indices read 0 and 2.
                Host.CreateView3D(document);
                View3D third = Host.CreateView3D(document);
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper first = PluginHost.AddRender(operation, (View3D)document.Views[0]);
                first.Mode = cloud.Modes[2];
                first.Sections.Add(new SectionInfo(7, true));
                first.ActiveClippingRegionName = "Box";
                // A render whose Mode is null is still saved; its ViewInfo has a null Mode and a
                // null region name.
                PluginHost.AddRender(operation, third).Mode = null;

                Host.SaveDocument(document, document.FilePath);

                // Index counts the 3D views only, those without a render included.
                Assert.Equal(new[] { 0, 2 }, cloud.Views.Select(v => v.Index));
                Assert.Equal(new[] { cloud.Modes[2].Name, null }, cloud.Views.Select(v => v.Mode));
                Assert.Equal(new[] { "Box", null }, cloud.Views.Select(v => v.ActiveClippingRegionName));
                SectionInfo section = Assert.Single(cloud.Views[0].Sections);
                Assert.True(section.Id == 7 && section.Reverse);
                // The saved SectionInfo is a separate object from the render's, though it holds
                // the same Id and Reverse.
                Assert.NotSame(first.Sections[0], section);
                Assert.Empty(cloud.Views[1].Sections);
            }
        }

        [Fact]
        public void ADrawingSavedAndOpenedGivesTheObjectBackWithTheSameData()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                // The LCS supplies a real object id for the source coordinate system, while the
                // target gets the bare number 42. Both are checked to come back unchanged.
                var lcs = new LCS(document);
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                var cloud = (PointCloudObject)operation.ConstObject;
                RenderWrapper render = PluginHost.AddRender(operation, (View3D)document.Views[0]);
                render.Sections.Add(new SectionInfo(9, true));
                render.ActiveClippingRegionName = "Box";
                PointCloudObjectData data = cloud.Data;
                data.SourceOrigin = BoundingBoxOrigin.MaxMinMax;
                data.SourceCoordinateSystemObjectId = (uint)lcs.ObjectId;
                data.TargetCoordinateSystemObjectId = 42;
                data.Transformations.Add(new TransformationStep(TransformationType.Rotation, TransformationAxis.Y, 30));
                data.Visible = false;
                data.MoveRelativeToReferencePoint = true;
                data.PointSize = 7;
                data.MaxPointSize = 20;
                data.DefaultPointSize = 4;
                data.Brightness = 0.25;
                data.Contrast = 1.5;
                data.Transparency = 0.4;
                data.XRayContrast = 3;
                data.PropertiesAreDefined = true;
                data.ClippingRegions.Add(new NamedClippingRegion { Name = "Box", Region = new BoundingBoxClippingRegion(new Vector3f(-1, -2, -3), new Vector3f(4, 5, 6)) });
                // A named region with no Region, which must read back with a null Region.
                data.ClippingRegions.Add(new NamedClippingRegion { Name = "Empty" });
                data.HiddenClassIndices.AddRange(new[] { 2, 6 });
                // A second object with a Link and no folder, added directly through
                // ExternalOperation. It covers the other case and must read back with a null
                // Folder and the same Link.
                var linked = new PointCloudObject();
                linked.Data.Link = new Uri("http://localhost/clouds/scan/");
                new ExternalOperation(linked, document, host.Plugin);
                Host.SaveDocument(document, document.FilePath);

                Document opened = Host.OpenDocument(document.FilePath);

                // The asserts rely on the order the objects were added: the folder cloud first,
                // the linked one second.
                var objects = Document3D.GetExternalOperations(opened).Select(o => (PointCloudObject)o.ConstObject).ToList();
                PointCloudObjectData read = objects[0].Data;
                // The folder object keeps its Folder and comes back without a Link.
                Assert.Equal((data.Folder, (Uri)null), (read.Folder, read.Link));
                ViewInfo view = Assert.Single(read.Views);
                Assert.Equal((0, render.Mode.Name, "Box"), (view.Index, view.Mode, view.ActiveClippingRegionName));
                Assert.True(Assert.Single(view.Sections).Id == 9 && view.Sections[0].Reverse);
                Assert.Equal(cloud.Modes.Select(m => m.Name), read.Modes.Select(m => m.Name));
                Assert.Equal(BoundingBoxOrigin.MaxMinMax, read.SourceOrigin);
                Assert.Equal(((uint?)lcs.ObjectId, (uint?)42), (read.SourceCoordinateSystemObjectId, read.TargetCoordinateSystemObjectId));
                TransformationStep step = Assert.Single(read.Transformations);
                Assert.Equal((TransformationType.Rotation, TransformationAxis.Y, 30.0), (step.Type, step.Axis, step.Value));
                Assert.Equal((false, true), (read.Visible, read.MoveRelativeToReferencePoint));
                // The ints and doubles are compared together as doubles in one array, in the order
                // they were set above.
                Assert.Equal(new[] { 7, 20, 4, 0.25, 1.5, 0.4, 3 },
                    new[] { read.PointSize, read.MaxPointSize, read.DefaultPointSize, read.Brightness, read.Contrast, read.Transparency, read.XRayContrast });
                Assert.True(read.PropertiesAreDefined);
                Assert.Equal(new[] { "Box", "Empty" }, read.ClippingRegions.Select(r => r.Name));
                var box = Assert.IsType<BoundingBoxClippingRegion>(read.ClippingRegions[0].Region);
                Assert.Equal((-2f, 6f), (box.Minimum.Y, box.Maximum.Z));
                Assert.Null(read.ClippingRegions[1].Region);
                Assert.Equal(new[] { 2, 6 }, read.HiddenClassIndices);
                Assert.Equal((null, linked.Data.Link), (objects[1].Data.Folder, objects[1].Data.Link));
            }
        }

        [Fact]
        public void OpeningRestoresTheSavedViewStateOntoTheRendersOfThoseViews()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                View3D second = Host.CreateView3D(document);
                var section = new Section3D(document);
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 -1", "0 0 1"));
                // The only render is in the second 3D view, so the saved state carries index 1 and
                // must land on the render made for views[1].
                RenderWrapper saved = PluginHost.AddRender(operation, second);
                saved.Sections.Add(new SectionInfo((uint)section.ObjectId, false));
                saved.ActiveClippingRegionName = "Box";
                Host.SaveDocument(document, document.FilePath);
                Document opened = Host.OpenDocument(document.FilePath);
                ExternalOperation reopened = Document3D.GetExternalOperations(opened).Single();
                var views = opened.Views.OfType<View3D>().ToList();
                // The renders that AddRenderToView makes behind its licence gate.
                RenderWrapper first = PluginHost.AddRender(reopened, views[0]);
                RenderWrapper restored = PluginHost.AddRender(reopened, views[1]);

                // Under Mono the handler stops at its last step, UpdateClippingRegions, whose
                // command-preview check names a WPF control.
                Record.Exception(() => PluginHost.Call(host.Plugin, "RestoreDocumentWindowsHandler", new DocumentEventArgs(opened)));

                Assert.Equal((uint)section.ObjectId, Assert.Single(restored.Sections).Id);
                Assert.Equal("Box", restored.ActiveClippingRegionName);
                // The restored section is the Section3D at z = 0, so of the two points only the
                // one at z = -1 stays visible.
                Assert.Equal(new[] { "0 0 -1" }, host.VisiblePoints(restored));
                // The render in the first view had no saved state, so it is left with no sections
                // and no region.
                Assert.Empty(first.Sections);
                Assert.Null(first.ActiveClippingRegionName);
            }
        }

        [Fact]
        public void ACopyOfTheObjectSharesNoListWithItsSourceAndKeepsTheRenderModes()
        {
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                var cloud = (PointCloudObject)operation.ConstObject;
                PluginHost.AddRender(operation, (View3D)document.ActiveView).Sections.Add(new SectionInfo(3, false));
                // Saving fills cloud.Views from the render, so the copy has a view with section 3
                // to compare.
                Host.SaveDocument(document, document.FilePath);
                // Each list below gets one entry, so clearing the copy's lists later shows whether
                // any list was shared with the source.
                cloud.Data.ClippingRegions.Add(new NamedClippingRegion { Name = "Box", Region = new BoundingBoxClippingRegion(new Vector3f(0, 0, 0), new Vector3f(1, 1, 1)) });
                cloud.Data.Transformations.Add(new TransformationStep(TransformationType.Translation, TransformationAxis.X, 5));
                cloud.Data.HiddenClassIndices.Add(2);

                var copy = (PointCloudObject)Host.CloneOperation(operation).ConstObject;

                Assert.Equal(cloud.Modes.Select(m => m.Name), copy.Modes.Select(m => m.Name));
                // The copy starts with no renders, and its Renders is the same list that its Data
                // holds.
                Assert.Empty(copy.Renders);
                Assert.Same(copy.Renders, copy.Data.Renders);
                Assert.Equal(3u, copy.Views.Single().Sections.Single().Id);
                Assert.NotSame(cloud.Views[0].Sections, copy.Views[0].Sections);
                Assert.NotSame(cloud.Data.ClippingRegions[0].Region, copy.Data.ClippingRegions[0].Region);
                // Every list on the copy is cleared; the source must still have its 5 modes and
                // one entry in each other list.
                copy.Modes.Clear();
                copy.Views.Clear();
                copy.Data.ClippingRegions.Clear();
                copy.Data.Transformations.Clear();
                copy.Data.HiddenClassIndices.Clear();
                Assert.Equal(5, cloud.Modes.Count);
                Assert.Single(cloud.Views);
                Assert.Single(cloud.Data.ClippingRegions);
                Assert.Single(cloud.Data.Transformations);
                Assert.Single(cloud.Data.HiddenClassIndices);
            }
        }

        [Theory]
        [InlineData(12, "Region 0")]
        [InlineData(13, "Region 1")]
        public void AnOlderStreamReadsAsItsVersionLaidItOut(int version, string secondViewRegion)
        {
            // Two views and one region, in the layout of that version, written by hand.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write("cloud");
            writer.Write(2);
            // Each view record holds its index, a true flag, the mode name, a section count of
            // one, that section's id (4 or 5) and its Reverse flag, which is true only for the
            // second view.
            for (int index = 0; index < 2; index++)
            {
                writer.Write(index);
                writer.Write(true);
                writer.Write("Color");
                writer.Write(1);
                writer.Write(4u + (uint)index);
                writer.Write(index == 1);
                // From version 13 each view has its own active region.
                if (version >= 13)
                {
                    writer.Write(true);
                    writer.Write("Region " + index);
                }
            }
            writer.Write(string.Empty);
            writer.Write(0);
            writer.Write((int)BoundingBoxOrigin.Center);
            writer.Write(false);
            writer.Write(0);
            writer.Write(false);
            writer.Write(true);
            writer.Write(false);
            // Seven doubles in a row.
            foreach (double value in new[] { 5.0, 50, 5, 0, 1, 0, 10 })
                writer.Write(value);
            // One named region, "Region 0", followed by a flag and a bounding box. The asserts
            // below show that Read wraps this single region in a UnionClippingRegion.
            writer.Write(true);
            writer.Write(1);
            writer.Write("Region 0");
            writer.Write(true);
            new BoundingBoxClippingRegion(new Vector3f(0, 0, 0), new Vector3f(1, 1, 1)).Write(writer);
            // Version 12 kept one active region for all views, after the regions.
            if (version == 12)
            {
                writer.Write(true);
                writer.Write("Region 0");
            }
            stream.Position = 0;
            var cloud = new PointCloudObject();
            // Set before Read and expected unchanged afterwards, so reading these versions must
            // leave the list alone.
            cloud.Data.HiddenClassIndices.Add(3);

            // PluginHost.Call invokes the private Read by name, passing the stream and the
            // version.
            PluginHost.Call(cloud, "Read", stream, version);

            // Read consumed exactly the fields this version lays out, including the trailing
            // region name that only version 12 writes.
            Assert.Equal(stream.Length, stream.Position);
            // Version 12 gives its single region name to every view, so both views read "Region
            // 0". Version 13 reads each view's own name, so the second view gets "Region 1".
            Assert.Equal(new[] { "Region 0", secondViewRegion }, cloud.Views.Select(v => v.ActiveClippingRegionName));
            Assert.Equal(new[] { false, true }, cloud.Views.Select(v => v.Sections.Single().Reverse));
            var union = Assert.IsType<UnionClippingRegion>(cloud.Data.ClippingRegions.Single().Region);
            Assert.IsType<BoundingBoxClippingRegion>(Assert.Single(union.Regions));
            Assert.Equal(new[] { 3 }, cloud.Data.HiddenClassIndices);
            Assert.Equal(5, cloud.Modes.Count);
        }

        [Fact]
        public void StartUpIsRecordedInThePluginLog()
        {
            // Taken before the host starts, so only lines written during this start-up are
            // searched.
            long before = Length(PluginLog.LogFile);

            using (new PluginHost())
            {
                string written = ReadFrom(PluginLog.LogFile, before);
                // Only the start of the line is matched.
                Assert.Contains("[INFO] Plugin OnInitialize started (license id=18", written);
                // In this test host the combined licence check is expected to log False.
                Assert.Contains("[INFO] IsLicenseValid (combined)=False", written);
                Assert.Contains("[INFO] Plugin OnInitialize finished", written);
            }
        }

        [Fact]
        public void TheClipTraceIsWrittenOnlyWhileTheRegistryFlagIsSet()
        {
            const string keyPath = @"SOFTWARE\welbeTor\Applications\PointCloud";
            string trace = Path.Combine(Path.GetTempPath(), "welbetor-pointcloud-clip-trace.log");
            using (var host = new PluginHost())
            {
                Document document = host.NewSavedDocument();
                ExternalOperation operation = host.AddCloud(document, host.MakeCloud("cloud", "0 0 0"));
                ((PointCloudObject)operation.ConstObject).Data.ClippingRegions.Add(
                    new NamedClippingRegion { Name = "Box", Region = new BoundingBoxClippingRegion(new Vector3f(0, 0, 0), new Vector3f(1, 2, 3)) });
                long before = Length(trace);
                Host.SaveDocument(document, document.FilePath);
                Host.OpenDocument(document.FilePath);
                // Without the flag, saving and opening append nothing to the trace file.
                Assert.Equal(before, Length(trace));

                // Remembered so that the vendor key is deleted afterwards only if this test
                // created it.
                bool keyExisted;
                using (RegistryKey vendor = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\welbeTor"))
                    keyExisted = vendor != null;
                string temp = Environment.GetEnvironmentVariable("TEMP");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    try
                    {
                        key.SetValue("ClipRegionTrace", 1);
                        // The bridge finds the temp folder through TEMP (or TMP), the plug-in
                        // through Path.GetTempPath: both write the same file when they agree.
                        Environment.SetEnvironmentVariable("TEMP", Path.GetTempPath());
                        Host.SaveDocument(document, document.FilePath);
                        Host.OpenDocument(document.FilePath);
                    }
                    finally
                    {
                        // Runs even when save or open throws, so later tests run without the flag
                        // and with their own TEMP.
                        key.DeleteValue("ClipRegionTrace");
                        Environment.SetEnvironmentVariable("TEMP", temp);
                    }
                }
                if (!keyExisted)
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\welbeTor");

                // Reads only what the flagged save and open appended.
                string written = ReadFrom(trace, before);
                Assert.Contains("=== Clip trace SAVE", written);
                Assert.Contains("=== Clip trace WRITE", written);
                Assert.Contains("=== Clip trace READ", written);
                // The box added above, from (0,0,0) to (1,2,3), must appear in both the write and
                // the read lines with six decimals. The comparison of the two must then report
                // MATCH.
                Assert.Contains("[cpp-write] min=(0.000000,0.000000,0.000000) max=(1.000000,2.000000,3.000000)", written);
                Assert.Contains("[cpp-read] min=(0.000000,0.000000,0.000000) max=(1.000000,2.000000,3.000000)", written);
                Assert.Contains("[compare.read-vs-write] MATCH", written);
            }
        }
    }
}
