/*
 * Shows a point cloud as an object in the host document and keeps one RenderWrapper per 3D view in
 * Renders, each matched to its view by the ID from Session.GetViewID. The persistent settings live
 * in a PointCloudObjectData whose Renders is the same list instance, so object and data see the
 * same wrappers. A source is either a folder, stored relative to the document where that is
 * shorter, or an http/https link. AddRenderToView builds wrappers from the source, and
 * RebuildRendersForSourceChange replaces them when the source changes. Context menu commands
 * choose a render mode or a clipping region for each view. MakeGeometry reapplies sections, then
 * the model transformation, then clipping regions and then classification, using a classification
 * catalog that is cached for each resolved source.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using WelbeTor;
using WelbeTor.Model.Model3D;
using WelbeTor.Drawing;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Model;
using WelbeTor.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;
using Newtonsoft.Json.Linq;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Equals below returns false for every argument, even for this same instance, so any
    /// comparison the base class makes through it reports a difference.
    /// </summary>
    class PointCloudObject : ProxyOperation
    {
        // persistent fields
        enum _Version { V1 = 1, V2, V3, V4, V5, V6, V7, V8, V9, V10, V11, V12, V13, V14, V15 }
        /// <summary>
        /// The cached catalog for the source named in _classificationCatalogKey;
        /// InvalidateClassificationCatalog clears both fields together.
        /// </summary>
        ClassificationCatalog _classificationCatalog;
        /// <summary>
        /// The source key the cached catalog was loaded for, as built by ClassificationSourceKey,
        /// for example "file:" followed by the resolved folder or "url:" followed by the link.
        /// </summary>
        string _classificationCatalogKey;
        /// <summary>
        /// Holds the persistent settings used by Read and Write; the constructors and Clone point
        /// its Renders at this object's Renders list.
        /// </summary>
        public PointCloudObjectData Data { get; set; } = new PointCloudObjectData();
        /// <summary>
        /// Holds at most one wrapper per view in normal use, because callers add a wrapper only
        /// when Find returns null for that view ID, or after RebuildRendersForSourceChange has
        /// cleared the list.
        /// </summary>
        public List<RenderWrapper> Renders { get; set; } = new List<RenderWrapper>();

        /// <summary>
        /// Passes through to Data.Views, so replacing this list replaces the one that is saved with
        /// the data.
        /// </summary>
        public List<ViewInfo> Views
        {
            get { return this.Data.Views; }
            set { this.Data.Views = value; }
        }

        public PointCloudObject() : base()
        {
            // Starts with the standard modes; Read replaces them again through
            // EnsureStandardModes.
            Data.Modes = RenderModeFactory.GetStandardModes();
            // Shares the list instance rather than copying it, so wrappers added to Renders can
            // also be reached through Data.Renders.
            Data.Renders = Renders;
        }

        public PointCloudObject(IntPtr OwnerHandle) : base(OwnerHandle)
        {
            // Does the same setup as the parameterless constructor, for an object created with an
            // owner handle.
            Data.Modes = RenderModeFactory.GetStandardModes();
            Data.Renders = Renders;
        }

        /// Construction - this object always renews
        protected override bool Equals(ProxyObject obj) { return false; }

        // ProxyOperation
        protected override int TypeID { get { return (int)TFProxyObjectsId.PointCloudObject; } }
        protected override string TypeName { get { return Resources.IDS_PointCloudObjectName; } }
        protected override int IconID { get { return (int)ObjectTypeIcons.PointCloudObject; } }
        /// <summary>
        /// Reports the highest member of _Version, so V15 gives 15, and adding a member to the enum
        /// raises the reported version.
        /// </summary>
        protected override int Version { get { return (int)Enum.GetValues(typeof(_Version)).Cast<_Version>().Max(); } }

        protected override void Read(Stream stream, int i_version)
        {
            // The reader is left undisposed because disposing a BinaryReader would also close the
            // host's stream.
            BinaryReader reader = new BinaryReader(stream);

            ClippingRegionTrace.BeginSession("READ");
            ClippingRegionTrace.Log("object.read", string.Format("version={0}", i_version));
            ClippingRegionTrace.LogStream("object.read.start", stream);

            Data.Read(reader, i_version);
            // The mode list that Data.Read took from the stream is replaced whenever the factory
            // returns any modes, so saved modes survive only if the factory returns none.
            EnsureStandardModes();
            Modes = Data.Modes;

            ClippingRegionTrace.LogRegions("object.read.final", Data?.ClippingRegions);
            ClippingRegionTrace.CompareReadWithLastWrite(Data?.ClippingRegions);
            ClippingRegionTrace.LogStream("object.read.end", stream);
        }

        /// <summary>
        /// Writes Data through a BinaryWriter that is never disposed, because disposing it would
        /// close the host's stream; the trace calls are given the stream and the regions before the
        /// write.
        /// </summary>
        protected override void Write(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            ClippingRegionTrace.BeginSession("WRITE");
            ClippingRegionTrace.Log("object.write", "start");
            ClippingRegionTrace.LogRegions("object.write.before", Data?.ClippingRegions);
            ClippingRegionTrace.LogStream("object.write.start", stream);

            Data.Write(writer);

            // Flushing pushes everything written so far through to the host's stream before its
            // state is traced and control returns.
            writer.Flush();

            ClippingRegionTrace.LogStream("object.write.end", stream);
        }

        /// <summary>
        /// Replaces the stored render modes with the standard set when it is available.
        /// </summary>
        private void EnsureStandardModes()
        {
            // A null or empty factory result leaves the modes produced by Data.Read in place, so
            // the object is never given the factory's empty list.
            List<RenderMode> standardModes = RenderModeFactory.GetStandardModes();
            if (standardModes == null || standardModes.Count == 0)
                return;

            Data.Modes = standardModes;
        }

        /// <summary>
        /// Maps any contrast below Constants.MinContrast, negative values included, to 1 and
        /// narrows other values to float; renders get this mapped value while Data keeps the raw
        /// one.
        /// </summary>
        private static float GetEffectiveContrast(double contrast)
        {
            return contrast < Constants.MinContrast ? 1f : (float)contrast;
        }

        /// Draw
        protected override void Draw(Graphics graphics) { }

        // ContextMenu
        protected override bool GetContextMenu(Menu menu)
        {
            // Without a valid license, only the base menu items appear: no mode, region, export or
            // metadata entries.
            if (!PointCloudPlugin.IsLicenseValid)
                return base.GetContextMenu(menu);

            // The mode and clipping region submenus belong to the active view, and appear only
            // when it is a 3D view; other views get just the export and metadata items.
            View3D view3D = Owner.Document.ActiveView as View3D;
            if (view3D != null)
            {
                string viewID = Session.GetViewID(view3D);
                // A view that has never been rendered has no wrapper, so Render and Mode are null
                // and the No render item is the checked one.
                RenderWrapper Render = Renders.Find(render => render.ID == viewID);
                RenderMode Mode = Render?.Mode;
                Menu modesMenu = menu.AppendSubMenu(Resources.IDS_RenderModes);

                modesMenu.Append((int)ObjectCommands.NoRender, Resources.IDS_NoRender,
                    true,
                    Mode == null,
                    Plugin);
                // Mode items get consecutive command IDs starting at RenderMode1, so OnCommand can
                // map item i back to Modes[i]; the third mode, for example, gets RenderMode1 + 2.
                int i = 0, count = Modes.Count;
                for (; i != count; ++i)
                    modesMenu.Append((int)ObjectCommands.RenderMode1 + i, Modes[i].Name,
                        true,
                        Modes[i] == Mode,
                        Plugin);

                // The regions submenu is built from the same render, so its check mark shows this
                // view's active region.
                AppendClippingRegionsContextMenu(menu, Render);
            }

            menu.Append((int)ObjectCommands.ExportPoints, Resources.IDS_ExportPointCloud, Plugin);
            menu.Append((int)ObjectCommands.ShowMetadataInfo, Resources.IDS_pointCloudObject_MetadataInfo, Plugin);

            return base.GetContextMenu(menu);
        }
        /// <summary>
        /// Handles menu commands for the view they came from and returns true when a command was
        /// handled, even if it only showed a warning; it returns false for unknown IDs, non-3D
        /// views, an invalid license or an index that is out of range.
        /// </summary>
        protected override bool OnCommand(int CommandID, View View)
        {
            if (!PointCloudPlugin.IsLicenseValid)
                return false;

            View3D view3D = View as View3D;
            if (view3D != null)
            {
                if (CommandID >= (int)ObjectCommands.RenderMode1 &&
                    CommandID < (int)ObjectCommands.RenderModeN)
                {
                    int modeIndex = CommandID - (int)ObjectCommands.RenderMode1;
                    // The ID range up to RenderModeN can be wider than the mode list, so an index
                    // at or past Modes.Count is rejected instead of being used.
                    if (modeIndex < 0 || modeIndex >= Modes.Count)
                        return false;

                    RenderMode Mode = Modes[modeIndex];
                    // A classification mode needs class data from the source; without it the
                    // warning is shown, the render stays unchanged, and the command still counts
                    // as handled.
                    if (Mode.IsColorizeByClassification() && !HasPointClassification())
                    {
                        AlertUtils.ShowWarning(View.Document, Resources.IDS_Classes_NoClassification);
                        return true;
                    }

                    string viewID = Session.GetViewID(view3D);
                    RenderWrapper Render = Renders.Find(renderItem => renderItem.ID == viewID);
                    // The first choice in a view creates the wrapper with this mode and inserts
                    // its GL render; later choices only swap the mode and insert the existing
                    // wrapper again.
                    if (Render == null)
                    {
                        AddRenderToView(view3D, Mode.Name, true);
                    }
                    else
                    {
                        Render.Mode = Mode;
                        Session.InsertGLRender(view3D, Render);
                    }
                    // Data.Visible is set directly rather than through the Visible property, so
                    // Show does not run for the other views.
                    Data.Visible = true;
                    View.Document?.Redraw();

                    return true;
                }
                else if (CommandID == (int)ObjectCommands.NoRender)
                {
                    string viewID = Session.GetViewID(view3D);
                    RenderWrapper Render = Renders.Find(render => render.ID == viewID);
                    // The wrapper stays in Renders with a null mode, so its sections and active
                    // clipping region are kept until a mode is chosen again.
                    if (Render != null)
                    {
                        Render.Mode = null;
                        Session.RemoveGLRender(view3D, Render);
                    }
                    View.Document?.Redraw();
                    return true;
                }
                else if (CommandID == (int)ObjectCommands.ExportPoints)
                {
                    // Export and metadata commands are handled only when they come from a 3D view,
                    // although their menu items are added for any view.
                    ExportPointCloud();
                    return true;
                }
                else if (CommandID == (int)ObjectCommands.ShowMetadataInfo)
                {
                    ShowMetadataInfo();
                    return true;
                }
                else if (CommandID == (int)ObjectCommands.NoActiveClippingRegion)
                {
                    return SetActiveClippingRegion(view3D, null);
                }
                else if (CommandID >= (int)ObjectCommands.ClippingRegion1 &&
                         CommandID < (int)ObjectCommands.ClippingRegionN)
                {
                    // Region commands carry a position among the named regions, not an index into
                    // ClippingRegions, so the name is looked up with the same skipping rule that
                    // the menu used.
                    int region_index = CommandID - (int)ObjectCommands.ClippingRegion1;
                    string regionName = GetClippingRegionNameByCommandIndex(region_index);
                    if (null == regionName)
                        return false;

                    return SetActiveClippingRegion(view3D, regionName);
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a turn-off item, checked when there is no render or no active region, then one item
        /// per named region; null or unnamed regions get neither an item nor an ID, so the IDs stay
        /// consecutive.
        /// </summary>
        private void AppendClippingRegionsContextMenu(Menu menu, RenderWrapper render)
        {
            string activeRegionName = render?.ActiveClippingRegionName;
            Menu regionsMenu = menu.AppendSubMenu(Resources.IDS_ClippingRegions_Menu);

            regionsMenu.Append((int)ObjectCommands.NoActiveClippingRegion, Resources.IDS_ClippingRegions_TurnOff,
                true,
                string.IsNullOrEmpty(activeRegionName),
                Plugin);

            var regions = Data?.ClippingRegions;
            // With no region list, only the turn-off item is shown.
            if (null == regions) return;

            int regionItemIndex = 0;
            for (int i = 0; i < regions.Count; i++)
            {
                var region = regions[i];
                if (null == region || string.IsNullOrEmpty(region.Name))
                    continue;

                // With regions [A, null, B], for example, A gets ClippingRegion1 and B gets
                // ClippingRegion1 + 1; the check mark compares names ordinally, so their case must
                // match.
                regionsMenu.Append((int)ObjectCommands.ClippingRegion1 + regionItemIndex, region.Name,
                    true,
                    string.Equals(activeRegionName, region.Name, StringComparison.Ordinal),
                    Plugin);
                regionItemIndex++;
            }
        }
        /// <summary>
        /// Reverses the numbering used by AppendClippingRegionsContextMenu. With regions [A, null,
        /// "", B], index 1 passes A at position 0, skips the null and empty entries, and returns B;
        /// an index past the last named region returns null.
        /// </summary>
        private string GetClippingRegionNameByCommandIndex(int commandIndex)
        {
            if (null == Data?.ClippingRegions)
                return null;

            int regionItemIndex = 0;
            foreach (var region in Data.ClippingRegions)
            {
                if (null == region || string.IsNullOrEmpty(region.Name))
                    continue;

                if (regionItemIndex == commandIndex)
                    return region.Name;

                regionItemIndex++;
            }
            return null;
        }
        /// <summary>
        /// Stores the chosen region name on this view's wrapper and pushes the clipping change to
        /// it; if the view has no wrapper, nothing changes and false marks the command as not
        /// handled.
        /// </summary>
        private bool SetActiveClippingRegion(View3D view3D, string regionName)
        {
            string viewID = Session.GetViewID(view3D);
            RenderWrapper render = Renders.Find(item => item.ID == viewID);
            if (null == render) return false;

            render.ActiveClippingRegionName = regionName;
            // Every render gets its current model transformation first, so the region matrix below
            // is computed against it.
            ApplyTransformation();

            if (string.IsNullOrEmpty(regionName))
            {
                // A null or empty name turns clipping off and reapplies the document's sections to
                // the render.
                render.UpdateClippingRegions(null);
                render.UpdateSections(Owner?.Document);
            }
            else
            {
                // The region is passed with the render's own transformation matrix so that its
                // shape lines up with the transformed points.
                float[] transformationMatrix = CalculateTransformationMatrix(render);
                render.UpdateClippingRegions(Data.ResolveActiveClippingRegion(regionName), transformationMatrix);
            }

            Owner?.Document?.Redraw();
            return true;
        }

        // Properties
        protected override bool Edit(View v) { return true; }

        /// <summary>
        /// Lists a folder entry or a URL entry only for a Properties request and only when that
        /// source is set; ApplyPath clears one source whenever it sets the other.
        /// </summary>
        protected override void GetPropList(PropertyArray List)
        {
            switch (List.Reason)
            {
                case PropertyArray.ReasonType.Properties:
                    if (Data.Folder != null)
                        List.Add("PointCloudFolder", Resources.IDS_pointCloudObject_FolderDescription);
                    if (Data.Link != null)
                        List.Add("PointCloudURL", Resources.IDS_pointCloudObject_UrlDescription);
                    break;
            }
        }

        /// <summary>
        /// Returns the folder exactly as stored, which may be relative to the document, or the link
        /// as text, or an empty string for a missing link or an unknown name.
        /// </summary>
        protected override string GetTextProp(string Name)
        {
            switch (Name)
            {
                case "PointCloudFolder":
                    return Data.Folder;

                case "PointCloudURL":
                    return Data.Link?.ToString() ?? string.Empty;
            }
            return "";
        }

        /// <summary>
        /// Runs the dialog on a detached copy of the data. Only when the dialog returns true does
        /// it copy the display settings back, rename the object, push the settings to every render
        /// and apply a changed source, all inside one document change; cancelling leaves the object
        /// untouched and reports NoChanges.
        /// </summary>
        protected override ProxyObject.PropertyChange EditProperties()
        {
            // Create a copy of the data for editing - all changes will be applied to this copy
            PointCloudObjectData editedData = Data.Clone(shareRendersAndModes: false);
            
            PointCloudPropertiesDialog dlg = new PointCloudPropertiesDialog(editedData);
            dlg.ObjectName = Operation.Name;
            // The operation's document is preferred and the owner's document is the fallback, both
            // for resolving the folder and for the dialog.
            var document = Operation?.Document ?? Owner?.Document;

            // Set the folder/URL path based on what's currently set
            if (!string.IsNullOrWhiteSpace(Data.Folder))
            {
                string documentFilePath = document?.FilePath;
                // The dialog gets the folder resolved against the document file, so a stored
                // relative path is shown as an absolute one.
                string resolvedFolder = ToAbsolutePath(Data.Folder, documentFilePath);
                dlg.FolderPath = resolvedFolder;
            }
            else if (Data.Link != null)
                dlg.FolderPath = Data.Link.ToString();

            dlg.Document = document;

            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult == true && editedData != null)
            {
                // The edits below form a single document change, which EndChanges closes.
                Operation.Document.BeginChanges(Resources.IDS_PointCloud_EditObjectTransaction);

                // Apply the edited data to the actual Data object
                Data.CopyDisplaySettingsFrom(editedData);

                // Apply name from dialog
                Operation.Name = dlg.ObjectName;

                // Update existing renders with new property values
                foreach (RenderWrapper render in Renders)
                {
                    // Existing renders need the values pushed to them because
                    // CopyDisplaySettingsFrom only changes Data; contrast goes through
                    // GetEffectiveContrast, as it does for new renders.
                    render.PointSize = (float)Data.PointSize;
                    render.Brightness = (float)Data.Brightness;
                    render.Contrast = GetEffectiveContrast(Data.Contrast);
                    render.Transparency = (float)Data.Transparency;
                }

                // Renders are rebuilt only when ApplyPath reports that the source actually
                // changed.
                if (ApplyPath(dlg.FolderPath, document))
                    RebuildRendersForSourceChange(document);

                Operation.Document.EndChanges();

                return PropertyChange.Update;
            }
            return PropertyChange.NoChanges;
        }

        /// <summary>
        /// Stores the dialog's path as the new source and returns true only if the source changed.
        /// An absolute http or https URL becomes Link and clears Folder. Anything else becomes
        /// Folder, relative to the document where ToRelativePath allows, and clears Link. A blank
        /// entry returns false and keeps the current source.
        /// </summary>
        private bool ApplyPath(string folderPath, Document document)
        {
            string newPath = folderPath?.Trim();
            if (string.IsNullOrWhiteSpace(newPath))
                return false;

            // Absolute URIs with other schemes, such as file, fall through and are treated as
            // folder paths.
            if (Uri.TryCreate(newPath, UriKind.Absolute, out var url) &&
                (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            {
                if (Data.Link != null && Data.Link.Equals(url))
                    return false;
                Data.Link = url;
                Data.Folder = null;
                return true;
            }

            string documentFilePath = document?.FilePath;
            // With the document at C:\Proj\model, for example, C:\Proj\Scans\A is stored as
            // Scans\A; the comparison ignores case, so entering the same folder in different
            // casing is not a change, while an empty stored folder always counts as one.
            string relativePath = ToRelativePath(newPath, documentFilePath);
            if (!string.IsNullOrEmpty(Data.Folder) &&
                string.Equals(Data.Folder, relativePath, StringComparison.OrdinalIgnoreCase))
                return false;

            Data.Folder = relativePath;
            Data.Link = null;
            return true;
        }

        /// <summary>
        /// Replaces the renders after the source has changed. Each old wrapper whose view still
        /// exists is recreated from the new source with its mode, GL state, sections and active
        /// clipping region carried over, and is disposed once its settings have been copied.
        /// </summary>
        private void RebuildRendersForSourceChange(Document document)
        {
            // The cache is cleared before the document check, so even without a document the next
            // classification lookup loads from the new source.
            InvalidateClassificationCatalog();

            if (document == null)
                return;

            // Сохраняем привязку render'ов к окнам по ID окна.
            var viewsByRenderId = new Dictionary<string, View3D>();
            foreach (View item in document.Views)
            {
                if (!(item is View3D view3D))
                    continue;
                string viewID = Session.GetViewID(view3D);
                viewsByRenderId[viewID] = view3D;
            }

            var oldRenders = new List<RenderWrapper>(Renders);
            // The list is emptied so that AddRenderToView can append fresh wrappers, while the
            // copy keeps the old ones available for reading their settings.
            Renders.Clear();

            foreach (RenderWrapper oldRender in oldRenders)
            {
                // Renders whose view no longer exists in the document are dropped and disposed.
                if (oldRender == null || string.IsNullOrEmpty(oldRender.ID))
                    continue;
                if (!viewsByRenderId.TryGetValue(oldRender.ID, out View3D view3D))
                {
                    oldRender.Dispose();
                    continue;
                }

                // The old GL render is removed before the new wrapper is created; a new GL render
                // is inserted only if one was shown with a mode, and a null mode name gives a
                // wrapper with no mode.
                bool hadGlRender = Session.HasGLRender(view3D, oldRender);
                if (hadGlRender)
                    Session.RemoveGLRender(view3D, oldRender);

                string modeName = oldRender.Mode?.Name;
                bool createGlRender = hadGlRender && oldRender.Mode != null;
                AddRenderToView(view3D, modeName, createGlRender);

                // AddRenderToView may add nothing, for example without a license or when the
                // source cannot be opened, so the new wrapper is looked up by ID and may be
                // missing.
                RenderWrapper newRender = Renders.Find(r => r.ID == oldRender.ID);
                if (newRender != null)
                {
                    newRender.Sections.Clear();
                    foreach (SectionInfo section in oldRender.Sections)
                    {
                        if (section != null)
                            newRender.Sections.Add(new SectionInfo(section.Id, section.Reverse));
                    }
                    newRender.ActiveClippingRegionName = oldRender.ActiveClippingRegionName;
                    newRender.UpdateSections(document);

                    // The transformation is applied to all renders before the region matrix is
                    // computed, in the same order as MakeGeometry.
                    ApplyTransformation();
                    float[] transformationMatrix = CalculateTransformationMatrix(newRender);
                    newRender.UpdateClippingRegions(
                        Data.ResolveActiveClippingRegion(newRender.ActiveClippingRegionName),
                        transformationMatrix);
                }

                // Disposal comes last, after the sections and region name have been read from the
                // old wrapper.
                oldRender.Dispose();
            }
        }

        /// <summary>
        /// The clone gets its own copy of the data without shared renders or modes, and that copy
        /// is then linked to the clone's Renders list, the same link the constructors set up.
        /// </summary>
        protected override ProxyObject Clone(IntPtr OwnerHandle)
        {
            PointCloudObject ret = base.Clone(OwnerHandle) as PointCloudObject;
            ret.Data = Data.Clone(shareRendersAndModes: false);
            ret.Data.Renders = ret.Renders;
            return ret;
        }

        public List<RenderMode> Modes
        {
            get { return this.Data.Modes; }
            set { this.Data.Modes = value; }
        }

        /// <summary>
        /// Acts only on an actual change: Data.Visible is updated first, then true shows renders
        /// through Show and false removes GL renders through Hide.
        /// </summary>
        public bool Visible
        {
            get { return this.Data.Visible; }
            set
            {
                if (Data.Visible != value)
                {
                    Data.Visible = value;
                    if (value) Show(); else Hide();
                }
            }
        }
        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Возвращает копию всех пользовательских свойств для copy/paste.
        /// </summary>
        public PointCloudObjectData GetData()
        {
            // The copy holds this object's live Renders and Modes lists rather than copies, so
            // changes made to them through the copy also affect this object.
            PointCloudObjectData cloned = Data.Clone(shareRendersAndModes: false);
            cloned.Renders = Renders;
            cloned.Modes = Modes;
            return cloned;
        }

        /// <summary>
        /// Takes the coordinate systems, transformation steps, source and visibility from a copy,
        /// and ignores null; display settings, renders and modes are not taken, and no render is
        /// shown, hidden or rebuilt here.
        /// </summary>
        public void SetData(PointCloudObjectData data)
        {
            if (data == null)
                return;
            Data.SourceCoordinateSystemObjectId = data.SourceCoordinateSystemObjectId;
            Data.SourceOrigin = data.SourceOrigin;
            Data.TargetCoordinateSystemObjectId = data.TargetCoordinateSystemObjectId;
            // Steps are recreated one by one so the two objects share no step instances; a null
            // list in the source gives an empty list.
            Data.Transformations = new List<TransformationStep>();
            if (data.Transformations != null)
            {
                foreach (var transformation in data.Transformations)
                {
                    Data.Transformations.Add(new TransformationStep(transformation.Type,
                        transformation.Axis, transformation.Value));
                }
            }
            // The classification cache needs no clearing here, because GetClassificationCatalog
            // reloads as soon as the key built from Folder and Link is different.
            Data.Folder = data.Folder;
            Data.Link = data.Link;
            Data.Visible = data.Visible;
        }

        /// <summary>
        /// Converts an absolute path to a path relative to the document's folder.
        /// If the relative form is longer than the original or climbs three or more levels up, returns the original absolute path.
        /// </summary>
        /// <param name="absolutePath">The absolute path to convert</param>
        /// <param name="documentFilePath">The document's file path (full path to the document file)</param>
        /// <returns>Relative path if it is usable, otherwise original absolutePath</returns>
        public static string ToRelativePath(string absolutePath, string documentFilePath)
        {
            // Blank input, or a document path without a folder part, comes back unchanged.
            if (string.IsNullOrWhiteSpace(absolutePath) || string.IsNullOrWhiteSpace(documentFilePath))
                return absolutePath;

            // A path that new Uri cannot parse, such as a relative one, throws inside this block
            // and comes back unchanged from the catch.
            try
            {
                // Get the document's folder
                string documentFolder = Path.GetDirectoryName(documentFilePath);
                if (string.IsNullOrWhiteSpace(documentFolder))
                    return absolutePath;

                // Calculate relative path
                Uri absolutePathUri = new Uri(absolutePath);
                // The trailing separator makes the folder URI a directory, so MakeRelativeUri
                // resolves against the folder itself rather than against its parent.
                Uri documentFolderUri = new Uri(documentFolder + Path.DirectorySeparatorChar);
                Uri relativeUri = documentFolderUri.MakeRelativeUri(absolutePathUri);

                // Convert to string and normalize path separators
                string relativePath = Uri.UnescapeDataString(relativeUri.ToString()).Replace('/', Path.DirectorySeparatorChar);

                // If relative path doesn't make sense (longer, or goes up multiple levels), return original
                if (relativePath.Length > absolutePath.Length ||
                    relativePath.StartsWith($"..{Path.DirectorySeparatorChar}..{Path.DirectorySeparatorChar}.."))
                {
                    // From the document folder D:\proj\docs, for example, D:\proj\scans\cloud
                    // becomes ..\scans\cloud (14 characters against 19) and is kept; from D:\a\b,
                    // the path D:\x\data would become ..\..\x\data, which is longer than the
                    // input, so the absolute path is returned.
                    return absolutePath;
                }

                return relativePath;
            }
            catch
            {
                // If conversion fails, return original absolute path
                return absolutePath;
            }
        }

        /// <summary>
        /// Converts a relative path to an absolute path based on the document's folder.
        /// If the path is already absolute (starts with drive letter or UNC path), returns it as-is.
        /// If the path is relative, converts it to absolute path using the document file's folder as base.
        /// </summary>
        /// <param name="path">The path to convert (can be relative or absolute)</param>
        /// <param name="documentFilePath">The document's file path (full path to the document file)</param>
        /// <returns>Absolute path if path is relative, otherwise returns path as-is</returns>
        public static string ToAbsolutePath(string path, string documentFilePath)
        {
            // Blank input comes back unchanged, and a rooted path such as D:\data is never
            // combined with the document folder.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // If path is already absolute, return as-is
            if (Path.IsPathRooted(path))
                return path;

            // If path is relative, need document path to resolve it
            if (string.IsNullOrWhiteSpace(documentFilePath))
                return path;

            // When the document path is blank or has no folder part, a relative path comes back
            // still relative.
            try
            {
                // Get the document's folder
                string documentFolder = Path.GetDirectoryName(documentFilePath);
                if (string.IsNullOrWhiteSpace(documentFolder))
                    return path;

                // Combine document folder with relative path to get absolute path
                string absolutePath = Path.GetFullPath(Path.Combine(documentFolder, path));
                // GetFullPath folds parent steps, so a document at D:\proj\docs\model with
                // ..\scans gives D:\proj\scans; errors from the Path calls return the input
                // unchanged.
                return absolutePath;
            }
            catch
            {
                // If conversion fails, return path as-is
                return path;
            }
        }

        // Make geometry
        protected override bool MakeGeometry()
        {
            // Reapplies each render's state in order: sections, then the model transformation,
            // then the clipping regions matched to it, then classification, unless
            // ClassesCommand.TryApplyCommandPreview reports that it applied a preview instead. The
            // result is always true.
            UpdateSections();
            ApplyTransformation();           // modelTransform before the region matrix
            UpdateClippingRegions();
            if (!ClassesCommand.TryApplyCommandPreview(Owner?.Document, this))
                UpdateClassification();
            return true;
        }
        /// <summary>
        /// Refreshes the sections of every render from the owner's document, and expects both Owner
        /// and its document to be set.
        /// </summary>
        internal void UpdateSections()
        {
            foreach (RenderWrapper render in Renders)
            {
                render.UpdateSections(Owner.Document);
            }
        }

        /// <summary>
        /// Pushes each render's stored active region to it, or turns clipping off when the name is
        /// empty, the region cannot be resolved or IsEffectiveForRender rejects it; when
        /// ClippingRegionsCommand.TryApplyCommandPreview returns true, its preview is used instead.
        /// </summary>
        internal void UpdateClippingRegions()
        {
            // An active regions command preview takes precedence over the stored regions.
            if (ClippingRegionsCommand.TryApplyCommandPreview(Owner?.Document, this))
                return;

            ApplyTransformation(); // stored region must be matched in the transformed space

            foreach (RenderWrapper render in Renders)
            {
                if (null == render)
                    continue;

                if (string.IsNullOrEmpty(render.ActiveClippingRegionName))
                {
                    // An empty region name = no clipping region.
                    render.UpdateClippingRegions(null);
                    continue;
                }

                var region = Data.ResolveActiveClippingRegion(render.ActiveClippingRegionName);
                // Only an effective shape may reach the render; anything else disables clipping.
                if (region == null || !ClippingRegionPreviewRules.IsEffectiveForRender(region))
                {
                    render.UpdateClippingRegions(null);
                    continue;
                }

                // Each render gets its own matrix because CalculateTransformationMatrix takes the
                // render into account.
                float[] transformationMatrix = CalculateTransformationMatrix(render);
                ClippingRegionTrace.LogApply("apply.update", render.ActiveClippingRegionName, region, transformationMatrix);
                if (region is BoundingBoxClippingRegion boundingBoxTrace)
                {
                    ClippingRegionTrace.LogWorldBounds("apply.update", boundingBoxTrace, transformationMatrix);
                    ClippingRegionTrace.LogRenderBounds("apply.update", render);
                }
                // Reading the render's actual matrix only feeds the trace, so a failure there is
                // ignored and the region is still applied.
                try
                {
                    float[] actualMatrix = null;
                    render.GetModelTransformation(ref actualMatrix);
                    ClippingRegionTrace.LogMatrixDelta("apply.update", transformationMatrix, actualMatrix);
                }
                catch
                {
                }

                render.UpdateClippingRegions(region, transformationMatrix);
            }
        }

        /// <summary>
        /// Returns true only when a catalog was loaded, reports classification, and holds at least
        /// one class; OnCommand uses this to refuse classification modes.
        /// </summary>
        internal bool HasPointClassification()
        {
            ClassificationCatalog catalog = GetClassificationCatalog();
            return catalog != null &&
                   catalog.HasClassification &&
                   catalog.Classes != null &&
                   catalog.Classes.Count > 0;
        }

        /// <summary>
        /// Returns the cached catalog while it is not null and the source key is unchanged;
        /// otherwise it stores the new key and loads again. A load that returns null is repeated on
        /// every call, because a null cache never matches. For example, the folder Scans\A with the
        /// document in C:\Proj gives the key file:C:\Proj\Scans\A, so moving the document forces a
        /// reload.
        /// </summary>
        internal ClassificationCatalog GetClassificationCatalog()
        {
            string sourceKey = ClassificationSourceKey();
            if (_classificationCatalog != null && _classificationCatalogKey == sourceKey)
                return _classificationCatalog;

            _classificationCatalogKey = sourceKey;
            _classificationCatalog = LoadClassificationCatalog();
            return _classificationCatalog;
        }

        internal void InvalidateClassificationCatalog()
        {
            _classificationCatalog = null;
            _classificationCatalogKey = null;
        }

        /// <summary>
        /// Copies the indices into a new list, with null giving an empty one, so later changes to
        /// the caller's collection do not reach Data; renders only see the new list after
        /// UpdateClassification or a geometry rebuild.
        /// </summary>
        internal void SetHiddenClassIndices(IEnumerable<int> hiddenClassIndices)
        {
            var hidden = new List<int>();
            if (hiddenClassIndices != null)
            {
                foreach (int index in hiddenClassIndices)
                    hidden.Add(index);
            }
            Data.HiddenClassIndices = hidden;
        }

        /// <summary>
        /// Looks up the catalog once and applies its classes, which may be null, together with the
        /// stored hidden indices to every render.
        /// </summary>
        internal void UpdateClassification()
        {
            ClassificationCatalog catalog = GetClassificationCatalog();
            List<PointClassInfo> classes = catalog?.Classes;
            List<int> hiddenClassIndices = Data.HiddenClassIndices;
            foreach (RenderWrapper render in Renders)
                ApplyStoredClassification(render, classes, hiddenClassIndices);
        }

        /// <summary>
        /// Single-render form used when a wrapper is created; it takes the catalog and the hidden
        /// indices from this object.
        /// </summary>
        private void ApplyStoredClassification(RenderWrapper render)
        {
            ApplyStoredClassification(
                render,
                GetClassificationCatalog()?.Classes,
                Data.HiddenClassIndices);
        }

        /// <summary>
        /// Skips a null render; ClassificationCatalog.Apply does the actual work.
        /// </summary>
        private static void ApplyStoredClassification(
            RenderWrapper render,
            IEnumerable<PointClassInfo> classes,
            IEnumerable<int> hiddenClassIndices)
        {
            if (render == null)
                return;

            ClassificationCatalog.Apply(render, classes, hiddenClassIndices);
        }

        /// <summary>
        /// Builds the cache key from the source, with a folder taking precedence over a link, as in
        /// LoadClassificationCatalog and AddRenderToView; the folder is resolved against the
        /// owner's document first and the operation's document otherwise.
        /// </summary>
        private string ClassificationSourceKey()
        {
            if (!string.IsNullOrWhiteSpace(Data.Folder))
            {
                var document = Owner?.Document ?? Operation?.Document;
                return "file:" + ToAbsolutePath(Data.Folder, document?.FilePath);
            }

            if (Data.Link != null)
                return "url:" + Data.Link?.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Loads from the folder or the link, and falls back to LoadFolder(null) both when there is
        /// no source and when loading throws, so a failing source is treated the same as no source.
        /// </summary>
        private ClassificationCatalog LoadClassificationCatalog()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Data.Folder))
                {
                    var document = Owner?.Document ?? Operation?.Document;
                    string sourcePath = ToAbsolutePath(Data.Folder, document?.FilePath);
                    return ClassificationCatalog.LoadFolder(sourcePath);
                }

                if (Data.Link != null)
                    return ClassificationCatalog.LoadUrl(Data.Link.ToString());
            }
            catch (Exception)
            {
            }

            return ClassificationCatalog.LoadFolder(null);
        }

        /// <summary>
        /// Gets the source coordinate system for a point cloud
        /// </summary>
        public void GetSourceCoordinateSystem(RenderWrapper render, out WelbeTor.Model.Model3D.Geometry.Point3D origin, out WelbeTor.Model.Model3D.Geometry.Direction xAxis, out WelbeTor.Model.Model3D.Geometry.Direction yAxis, out WelbeTor.Model.Model3D.Geometry.Direction zAxis)
        {
            // Delegates to Data with the owner's document, which may be null.
            Data.GetSourceCoordinateSystem(Owner?.Document, render, out origin, out xAxis, out yAxis, out zAxis);
        }

        /// <summary>
        /// Gets the target coordinate system
        /// </summary>
        public void GetTargetCoordinateSystem(out WelbeTor.Model.Model3D.Geometry.Point3D origin, out WelbeTor.Model.Model3D.Geometry.Direction xAxis, out WelbeTor.Model.Model3D.Geometry.Direction yAxis, out WelbeTor.Model.Model3D.Geometry.Direction zAxis)
        {
            // Unlike the source system, the target system takes no render.
            Data.GetTargetCoordinateSystem(Owner?.Document, out origin, out xAxis, out yAxis, out zAxis);
        }

        /// <summary>
        /// Calculates and returns the source origin point by applying solid model transformations
        /// </summary>
        [Obsolete("Use GetSourceCoordinateSystem instead")]
        public WelbeTor.Model.Model3D.Geometry.Point3D GetSourceOriginPoint(RenderWrapper render)
        {
            // Only the origin is returned; the axes are computed and then dropped.
            GetSourceCoordinateSystem(render, out var origin, out var xAxis, out var yAxis, out var zAxis);
            return origin;
        }

        /// <summary>
        /// Calculates the transformation matrix for the render from coordinate systems and user transformations
        /// </summary>
        /// <param name="render">The RenderWrapper instance</param>
        public float[] CalculateTransformationMatrix(RenderWrapper render)
        {
            // AddRenderToView also calls this with a temporary render, before the real render
            // exists.
            return Data.CalculateTransformationMatrix(Owner?.Document, render);
        }

        /// <summary>
        /// Sets the model transformation of every non-null render to a freshly computed matrix; the
        /// clipping region code calls this first so that region matrices agree with what each
        /// render draws.
        /// </summary>
        public void ApplyTransformation()
        {
            foreach (RenderWrapper render in Renders)
            {
                if (render != null)
                {
                    render.SetModelTransformation(CalculateTransformationMatrix(render));
                }
            }
        }

        /// <summary>
        /// Opens the source as a temporary render attached to no view, exports its points to the
        /// chosen file and disposes it. A folder is preferred over a link, and errors or an empty
        /// export are reported to the user instead of being thrown.
        /// </summary>
        private void ExportPointCloud()
        {
            // Check if point cloud is loaded
            if (string.IsNullOrWhiteSpace(Data.Folder) && Data.Link == null)
            {
                AlertUtils.ShowError(Owner.Document, Resources.IDS_pointCloudObject_SourceNotAvailable);
                return;
            }

            // Create SaveFileDialog
            using (System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog())
            {
                saveDialog.Filter = Resources.IDS_pointCloudObject_ExportFilter;
                saveDialog.DefaultExt = Resources.IDS_pointCloudObject_ExportDefaultExt;
                saveDialog.FileName = Resources.IDS_pointCloudObject_ExportDefaultFileName;

                if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    try
                    {
                        // Create a temporary RenderWrapper to load the point cloud
                        RenderWrapper tempRender = null;
                        if (!string.IsNullOrWhiteSpace(Data.Folder))
                        {
                            var document = Owner.Document;
                            string absolutePath = ToAbsolutePath(Data.Folder, document?.FilePath);
                            // A relative folder is resolved against the document file, the same
                            // way as for view renders.
                            tempRender = Session.Create(absolutePath);
                        }
                        else if (Data.Link != null)
                        {
                            tempRender = Session.Create(Data.Link);
                        }

                        if (tempRender != null)
                        {
                            try
                            {
                                // A false result is reported as having no points to export.
                                bool success = tempRender.ExportPointsToFile(saveDialog.FileName);
                                if (success)
                                {
                                    AlertUtils.ShowInfo(Owner.Document, 
                                        string.Format(Resources.IDS_pointCloudObject_ExportSuccessFormat, saveDialog.FileName));
                                }
                                else
                                {
                                    AlertUtils.ShowError(Owner.Document, 
                                        Resources.IDS_pointCloudObject_ExportFailedNoPoints);
                                }
                            }
                            finally
                            {
                                tempRender?.Dispose();
                            }
                        }
                        else
                        {
                            AlertUtils.ShowError(Owner.Document, 
                                Resources.IDS_pointCloudObject_ExportFailedRenderWrapper);
                        }
                    }
                    catch (Exception ex)
                    {
                        AlertUtils.ShowError(Owner.Document, 
                            string.Format(Resources.IDS_pointCloudObject_ExportErrorFormat, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Shows metadata.json from the source folder in a dialog; a source that has only a link is
        /// reported as unavailable, because the file is looked up only in a folder.
        /// </summary>
        private void ShowMetadataInfo()
        {
            // Check if point cloud is loaded
            if (string.IsNullOrWhiteSpace(Data.Folder))
            {
                AlertUtils.ShowError(Owner.Document, Resources.IDS_pointCloudObject_SourceNotAvailable);
                return;
            }

            // Resolve absolute path to folder
            var document = Owner.Document;
            string absoluteFolderPath = ToAbsolutePath(Data.Folder, document?.FilePath);

            // metadata.json should be in the folder
            string metadataFilePath = Path.Combine(absoluteFolderPath, "metadata.json");
            if (!File.Exists(metadataFilePath))
            {
                AlertUtils.ShowError(Owner.Document, Resources.IDS_pointCloudObject_MetadataNotFound);
                return;
            }

            try
            {
                // Read and parse metadata.json
                string jsonContent = File.ReadAllText(metadataFilePath);
                // JToken.Parse accepts any JSON value, not just an object; read and parse errors
                // are shown with their message.
                JToken jsonToken = JToken.Parse(jsonContent);

                // Show metadata in window
                var window = new MetadataInfoWindow(Resources.IDS_pointCloudObject_MetadataInfo, jsonToken);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                AlertUtils.ShowError(Owner.Document, 
                    string.Format(Resources.IDS_pointCloudObject_MetadataParseErrorFormat, ex.Message));
            }
        }

        /// <summary>
        /// Removes the GL render from every 3D view but keeps the wrappers in Renders, so Show can
        /// insert them again with their mode and settings.
        /// </summary>
        public void Hide()
        {
            foreach (View view in Owner.Document.Views)
            {
                if (view is View3D view3D)
                {
                    string viewID = Session.GetViewID(view3D);
                    RenderWrapper render = Renders.Find(item => item.ID == viewID);
                    if (null != render)
                    {
                        Session.RemoveGLRender(view3D, render);
                    }
                }
            }
        }

        /// <summary>
        /// Needs a document and a source. A 3D view without a wrapper gets one from AddRenderToView
        /// with no mode, so it draws nothing until a mode is chosen; an existing wrapper is
        /// inserted again only if it has a mode.
        /// </summary>
        public void Show()
        {
            if (Owner?.Document == null)
                return;
                
            if (string.IsNullOrWhiteSpace(Data.Folder) && Data.Link == null)
                return;

            foreach (View view in Owner.Document.Views)
            {
                if (view is View3D view3D)
                {
                    string viewID = Session.GetViewID(view3D);
                    RenderWrapper render = Renders.Find(item => item.ID == viewID);
                    if (render == null)
                    {
                        AddRenderToView(view3D);
                    }
                    else
                    {
                        if(render.Mode != null)
                            Session.InsertGLRender(view3D, render);
                    }
                }
            }
        }
        /// <summary>
        /// Builds this view's wrapper in two passes. A temporary render from the same source
        /// supplies the transformation matrix and, the first time only, default display values for
        /// Data. The real render is then created with that matrix, given its mode, display settings
        /// and classification, tagged with the view ID and added to Renders.
        /// </summary>
        public void AddRenderToView(View3D view3D, string renderModeName = null, bool createGlRender = true)
        {
            // Rendering requires a valid license.
            if (view3D == null || !PointCloudPlugin.IsLicenseValid)
            {
                return;
            }

            float[] transformationMatrix = null;

            // Create temporary Render to get metadata properties (only if not already calculated)
            RenderWrapper tempRender = null;
            try
            {
                // Create temporary render just to read properties
                if (!string.IsNullOrWhiteSpace(Data.Folder))
                {
                    var document = view3D.Document;
                    string absolutePath = ToAbsolutePath(Data.Folder, document?.FilePath);
                    tempRender = Session.Create(absolutePath);
                }
                else if (Data.Link != null)
                {
                    tempRender = Session.Create(Data.Link);
                }
                
                if (tempRender != null)
                {
                    // The matrix comes from the temporary render so the real render can be created
                    // already transformed.
                    transformationMatrix = CalculateTransformationMatrix(tempRender);
                    
                    // Calculate properties only if they haven't been set yet from metadata
                    if (!Data.PropertiesAreDefined)
                    {
                        // PropertiesAreDefined makes this a one-time step, so values the user
                        // edits later are not reset when renders are added again.
                        Data.MaxPointSize = tempRender.MaxPointSize;
                        Data.PointSize = Data.DefaultPointSize = tempRender.DefaultPointSize;
                        Data.Brightness = tempRender.Brightness;
                        Data.Contrast = tempRender.Contrast;
                        Data.PropertiesAreDefined = true;
                    }
                }
            }
            finally
            {
                // Dispose temporary render
                tempRender?.Dispose();
            }
            
            // Now create actual render with transformation set
            RenderWrapper renderWrapper = null;
            
            // If the temporary render could not be created, the matrix stays null and is passed on
            // as null.
            if (!string.IsNullOrWhiteSpace(Data.Folder))
            {
                var document = view3D.Document;
                string absolutePath = ToAbsolutePath(Data.Folder, document?.FilePath);
                renderWrapper = Session.Create(absolutePath, transformationMatrix);
            }
            else if (Data.Link != null)
                renderWrapper = Session.Create(Data.Link, transformationMatrix);
            
            if (renderWrapper != null)
            {
                // A null name and an empty name both give a render with no mode, while a name that
                // is not found falls back to the first mode; with three modes and the name X, for
                // example, Modes[0] is used, and with no modes the render has no mode.
                if (renderModeName == null)
                {
                    renderWrapper.Mode = null;
                }
                else if (!string.IsNullOrEmpty(renderModeName))
                {
                    renderWrapper.Mode = Modes.Find(m => m.Name == renderModeName);
                    if (renderWrapper.Mode == null && Modes.Count > 0)
                        renderWrapper.Mode = Modes[0];
                }
                else
                {
                    renderWrapper.Mode = null;
                }
                
                // These match the values EditProperties pushes to existing renders, so new and
                // existing renders use the same display settings.
                renderWrapper.PointSize = (float)Data.PointSize;
                renderWrapper.Brightness = (float)Data.Brightness;
                renderWrapper.Contrast = GetEffectiveContrast(Data.Contrast);
                renderWrapper.Transparency = (float)Data.Transparency;
                this.ApplyStoredClassification(renderWrapper);

                // The ID ties the wrapper to this view for every later Renders.Find.
                renderWrapper.ID = Session.GetViewID(view3D);
                Renders.Add(renderWrapper);
                // A wrapper without a mode is still kept in Renders, but it gets no GL render and
                // no ZoomAll.
                if (createGlRender && renderWrapper.Mode != null)
                {
                    Session.InsertGLRender(view3D, renderWrapper);
                    view3D.ZoomAll();
                }
            }
            else
                AlertUtils.ShowError(Owner.Document, Resources.IDS_pointCloudObject_SourceNotAvailable);
        }
    }
}
