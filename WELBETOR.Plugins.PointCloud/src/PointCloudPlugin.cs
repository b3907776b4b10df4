/*
 * Hosts a point-cloud plugin in a 3D CAD host. At startup it checks two licenses and registers
 * commands, ribbon, toolbar, import filters and an object-type icon. Command ids are routed
 * through the _commandInfos table to handlers that start interactive commands or create
 * PointCloudObject instances wrapped in ExternalOperation. Each PointCloudObject keeps renders
 * matched to 3D views by Session.GetViewID, and each render holds SectionInfo ids naming sections
 * or workplanes. Document events keep these in step: deletion strips ids, saving flattens renders
 * into ViewInfo records indexed by 3D-view order, and restoring windows rebuilds renders from
 * those records.
 */
#region Usings

using WELBETOR.Plugins.PointCloud.Properties;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;

using Microsoft.WindowsAPICodePack.Dialogs;

using Application = WelbeTor.Application;
using Menu = WelbeTor.Model.Model3D.Menu;

#endregion

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// One instance serves every open document: handlers receive the document through their
    /// arguments, and the only per-instance state is the command table, which OnCreateTools
    /// rebuilds.
    /// </summary>
    sealed class PointCloudPlugin : Plugin
    {
        /// <summary>
        /// Maps each registered command id to its name, run delegate and optional guard.
        /// RegisterCommand fills it, and OnCommand, OnUpdateCommand and GetCommandPrompt read it.
        /// Ids that are not in the table go to the base class instead.
        /// </summary>
        private readonly Dictionary<Commands, CommandInfo> _commandInfos = new Dictionary<Commands, CommandInfo>();
        /// <summary>
        /// Id of the host's custom license slot. It is passed to InitializeCustomLicense at startup
        /// and to GetCustomLicenseStatus in every combined license check.
        /// </summary>
        private const int LicenceID = 18;

        public PointCloudPlugin(PluginFactory Factory)
            : base(Factory)
        {
        }

        /// <summary>
        /// Runs PluginDependencies.Initialize before any member of the type is used; OnInitialize
        /// makes the same call again after base initialization.
        /// </summary>
        static PointCloudPlugin()
        {
            PluginDependencies.Initialize();
        }

        /// <summary>
        /// True only when both Session reports a valid license and the host's custom license
        /// LicenceID is active. It is evaluated on every read, so a change in either license takes
        /// effect at the next check.
        /// </summary>
        internal static bool IsLicenseValid => Session.IsLicenseValid() && Application.GetCustomLicenseStatus(LicenceID);

        /// <summary>
        /// Registers the custom license slot, then starts the point-cloud session and logs each
        /// license state separately so the combined result can be traced in the log. A non-empty
        /// message from Session.Init counts as failure and is shown to the user. An empty message
        /// with an invalid license is only logged. An exception from Init is logged and shown but
        /// not rethrown, so initialization continues to its final log line.
        /// </summary>
        protected override void OnInitialize()
        {
            base.OnInitialize();
            PluginDependencies.Initialize();
            PluginLog.Info(string.Format(
                "Plugin OnInitialize started (license id={0}, log='{1}')", LicenceID, PluginLog.LogFile));

            Application.InitializeCustomLicense(LicenceID);
            try
            {
                // A null or empty return means Init reported no error; any text is the error to
                // show.
                string message = InitializeQbitecSession();
                bool qbitecValid = Session.IsLicenseValid();
                PluginLog.Info(string.Format(
                    "Qbitec Session.Init message='{0}', Qbitec license valid={1}",
                    message ?? "", qbitecValid));

                bool welbeTorValid = Application.GetCustomLicenseStatus(LicenceID);
                PluginLog.Info(string.Format(
                    "WelbeTor custom license (id={0}) valid={1}", LicenceID, welbeTorValid));

                PluginLog.Info(string.Format("IsLicenseValid (combined)={0}", IsLicenseValid));

                // The message check comes first: a failure message is shown even when the license
                // later reads as valid.
                if (!string.IsNullOrEmpty(message))
                {
                    PluginLog.Error("Qbitec license initialization failed: " + message);
                    AlertUtils.ShowError(null, message);
                }
                else if (!qbitecValid)
                {
                    PluginLog.Error("Qbitec Session.Init returned empty message but license is not valid");
                }
            }
            catch (Exception ex)
            {
                PluginLog.Exception("Qbitec Session.Init threw", ex);
                AlertUtils.ShowError(null, ex.Message);
            }

            PluginLog.Info("Plugin OnInitialize finished");
        }

        /// <summary>
        /// Returns Session.Init's message unchanged; null or empty means no error was reported.
        /// </summary>
        private string InitializeQbitecSession()
        {
            return Session.Init();
        }

        protected override void OnExited()
        {
            base.OnExited();
        }

        /// <summary>
        /// Dispatches a command id. While the license is invalid, nothing runs. The ApplySection
        /// context item is handled first when the selection's first item is a section or workplane.
        /// After that, every id, ApplySection included, is looked up in _commandInfos. Matched ids
        /// run only if their guard is absent or returns true, and unmatched ids go to the base
        /// class.
        /// </summary>
        protected override void OnCommand(Document document, int cmdId)
        {
            if (!IsLicenseValid) return;
            //Обработка контекстного меню для проекции
            if (cmdId == (int)ObjectCommands.ApplySection && document.Selection is { } selection && selection.GetSize() > 0)
            {
                // Only the first selected item decides; further items in a multi-selection are
                // ignored.
                if (selection.GetAt(0) is Section3D section3D)
                    OnApplySection(document, section3D);
                else if (selection.GetAt(0) is Workplane wp)
                    OnApplySection(document, wp);
            }
            var commandId = (Commands)cmdId;

            if (_commandInfos.TryGetValue(commandId, out var info))
            {
                // A null guard lets the command run unconditionally. The registered guards can
                // have side effects, for example CanShowCommand saves a never-saved document
                // first.
                if (info.CanRunCommand is null || info.CanRunCommand(document, info))
                    info.Command(document, info);
            }
            else
                base.OnCommand(document, cmdId);
        }

        /// <summary>
        /// Toggles one section for the active 3D view across all point clouds. The first pass finds
        /// whether any render in this view already lists the id. The second pass removes the id
        /// from every render if so, or otherwise adds it to each render lacking it. Example: cloud
        /// A has id 7 and cloud B lacks it, so currState is true and 7 is removed from A while B
        /// stays without it, leaving both clouds in the same state.
        /// </summary>
        private void OnApplySection(Document document, Object3D section)
        {
            // Renders are keyed by view, so without a 3D active view there is no render to toggle.
            if (document.ActiveView is not View3D viewer)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_ActiveViewNot3D);
                return;
            }
            var viewID = Session.GetViewID(viewer);
            var currState = false;
            // Section ids are stored unsigned in SectionInfo, so the same cast is used wherever
            // ids are compared.
            var id = (uint)section.ObjectId;

            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (operation.ConstObject is not PointCloudObject pointCloudObject) continue;
                var render = pointCloudObject.Renders.Find(r => r.ID == viewID);
                if (render is not null)
                {
                    currState = HasSection(render, id);
                    // One match is enough to decide the toggle direction for all clouds.
                    if (currState) break;
                }
            }

            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (operation.ConstObject is not PointCloudObject pointCloudObject) continue;
                var render = pointCloudObject.Renders.Find(r => r.ID == viewID);
                if (render is not null)
                {
                    // New entries are added with the reverse flag off.
                    if (currState)
                        RemoveSection(render, id);
                    else if (!HasSection(render, id))
                        render.Sections.Add(new SectionInfo(id, false));

                    // Every render found for this view is refreshed, including one whose list did
                    // not change.
                    render.UpdateSections(document);
                }
            }
            // Marks the document modified; the render section lists are written into the saved
            // ViewInfo records by SavingDocumentEventHandler.
            document.Changed = true;
        }

        /// <summary>
        /// Adds the ApplySection item to a 3D-view context menu. This happens when the clicked
        /// object, or else the single selected object, is a section or workplane, and at least one
        /// point cloud has a render in that view. Whether any of those renders already lists the
        /// object's id is passed to Append as sectionExist.
        /// </summary>
        protected override void TrackingContextPopupMenuEventHandler(TrackingContextPopupMenuEventArgs args)
        {
            base.TrackingContextPopupMenuEventHandler(args);
            // The base handler has already run, so only this plugin's item is suppressed when the
            // license check fails.
            if (!IsLicenseValid) return;

            var document = args.Document;
            if (document == null) return;

            // The event's view takes precedence and the active view is the fallback; a non-3D view
            // ends the handler.
            var viewer = (args.View as View3D) ?? (document.ActiveView as View3D);
            if (viewer == null) return;

            Section3D section3D = args.Object as Section3D;
            Workplane wp = args.Object as Workplane;
            // The selection is consulted only when the clicked object is neither type and exactly
            // one object is selected; with two or more selected, no item is added.
            if (section3D == null && wp == null
                && document.Selection is { } selection && selection.GetSize() == 1)
            {
                section3D = selection.GetAt(0) as Section3D;
                if (section3D == null)
                    wp = selection.GetAt(0) as Workplane;
            }

            if (section3D != null || wp != null)
            {
                var viewID = Session.GetViewID(viewer);
                var sectionExist = false;
                var activePointCloud = false;
                var id = section3D != null ? (uint)section3D.ObjectId : (uint)wp.ObjectId;

                foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
                {
                    if (operation.ConstObject is not PointCloudObject pointCloudObject)
                        continue;

                    var render = pointCloudObject.Renders.Find(r => r.ID == viewID);
                    if (render is not null)
                    {
                        // Any cloud rendered in this view enables the item, even when none of them
                        // lists the id yet.
                        activePointCloud = true;
                        if (!sectionExist)
                            sectionExist = HasSection(render, id);
                    }
                }

                // With no rendered cloud in this view, the menu is left unchanged.
                if (activePointCloud)
                    args.Menu.Append((int)ObjectCommands.ApplySection, Resources.IDS_ApplySection, true, sectionExist, this);
            }
        }

        /// <summary>
        /// Attaches the plugin to the opened document. When the license check fails, it adds an
        /// error diagnostic for each point cloud already in the document.
        /// </summary>
        protected override void DocumentOpenEventHandler(DocumentEventArgs args)
        {
            base.DocumentOpenEventHandler(args);
            args.Document.AttachPlugin(this);
            MarkPointCloudObjectsWithLicenseError(args.Document);
        }

        /// <summary>
        /// Only attaches the plugin; no license diagnostics are added for new documents.
        /// </summary>
        protected override void NewDocumentCreatedEventHandler(DocumentEventArgs args)
        {
            base.NewDocumentCreatedEventHandler(args);
            args.Document.AttachPlugin(this);
        }

        /// <summary>
        /// After each regeneration every cloud recomputes its sections; this is the path
        /// ObjectChangedEventHandler relies on when a section or workplane changes.
        /// </summary>
        protected override void DocumentRegeneratedEventHandler(RegenerateDocumentEventArgs args)
        {
            base.DocumentRegeneratedEventHandler(args);
            UpdateAllRendersSections(args.Document);
        }

        protected override void ClosingDocumentEventHandler(DocumentEventArgs args)
        {
            base.ClosingDocumentEventHandler(args);
        }
        
        /// <summary>
        /// Adds one import filter per supported scan format under a shared group. The numeric ids
        /// given here are the FilterId values that ImportDialogShownEventHandler switches on, so
        /// both lists must change together.
        /// </summary>
        protected override void ShowingImportDialogEventHandler(ShowingImportExportDialogEventArgs args)
        {
            args.AddFilter(Resources.IDS_Filter_E57_Name, 1, Resources.IDS_Filter_E57_Description, Resources.IDS_Filter_Group_Qbitec);
            args.AddFilter(Resources.IDS_Filter_LasLaz_Name, 2, Resources.IDS_Filter_LasLaz_Description, Resources.IDS_Filter_Group_Qbitec);
            args.AddFilter(Resources.IDS_Filter_AutodeskRecap_Name, 3, Resources.IDS_Filter_AutodeskRecap_Description, Resources.IDS_Filter_Group_Qbitec);
            args.AddFilter(Resources.IDS_Filter_Riegl_Name, 4, Resources.IDS_Filter_Riegl_Description, Resources.IDS_Filter_Group_Qbitec);
            args.AddFilter(Resources.IDS_Filter_Zoller_Name, 5, Resources.IDS_Filter_Zoller_Description, Resources.IDS_Filter_Group_Qbitec);
        }

        /// <summary>
        /// Filter ids 0 through 5 hand the chosen file to Utils.ConvertPointCloudsToQbitec, and
        /// other ids are ignored. The returned path is not used here, whereas OnConvert passes it
        /// on to CreatePointCloudObjectByPath.
        /// </summary>
        protected override void ImportDialogShownEventHandler(ImportExportDialogShownEventArgs args)
        {
            switch (args.FilterId)
            {
                case 0:
                case 1: // E57
                case 2: // LAS/LAZ
                case 3: // Autodesk ReCap .rcp
                case 4: // Riegl .rxp
                case 5: // Zoller+Fröhlich .ZF / .ZFS
                    Utils.ConvertPointCloudsToQbitec(args.Document, args.FilePath);
                    break;
            }
        }

        /// <summary>
        /// Creates a point cloud from a converted folder within one BeginChanges/EndChanges block.
        /// The folder must pass Session.CheckPath and is stored relative to the document's own file
        /// path. The operation is given a unique name from the folder's metadata when a non-blank
        /// name is found. After EndChanges the cloud gets a render in the active 3D view using its
        /// first mode.
        /// </summary>
        private void CreatePointCloudObjectByPath(Document targetDoc, string folder)
        {
            if (!Session.CheckPath(folder))
            {
                AlertUtils.ShowError(targetDoc, Resources.IDS_Error_FolderNoPointCloud);
                return;
            }

            targetDoc.BeginChanges(Resources.IDS_CreatePointCloudObject);

            var pointCloudObject = new PointCloudObject();
            // The commands that reach here pass CanRunDocumentCommand first, which requires a
            // saved document, so FilePath is non-empty when the relative path is computed.
            string basePath = targetDoc.FilePath;
            pointCloudObject.Data.Folder = PointCloudObject.ToRelativePath(folder, basePath);

            var operation = new ExternalOperation(pointCloudObject, targetDoc, this);
            string name = QbitecUtils.GetNameFromMetadataInfo(folder);
            if (!string.IsNullOrWhiteSpace(name))
                operation.SetUniqueName(name);
            // The render is added after EndChanges, outside the change block. Modes must hold at
            // least one entry, since index 0 is read there.
            targetDoc.EndChanges();

            (operation.ConstObject as PointCloudObject)?.AddRenderToView(targetDoc.ActiveView as View3D, pointCloudObject?.Modes[0].Name, true);
        }

        /// <summary>
        /// Same flow for a remote source: the URI must pass Session.CheckLink and is stored as
        /// Data.Link. Unlike the folder case, there is no relative path and no metadata-derived
        /// name.
        /// </summary>
        private void CreatePointCloudObjectByUri(Document targetDoc, Uri uri)
        {
            if (!Session.CheckLink(uri.ToString()))
            {
                AlertUtils.ShowError(targetDoc, Resources.IDS_Error_LocationNotAccessible);
                return;
            }

            targetDoc.BeginChanges(Resources.IDS_Transaction_CreatepointCloudObject);

            var pointCloudObject = new PointCloudObject();
            pointCloudObject.Data.Link = uri;

            var operation = new ExternalOperation(pointCloudObject, targetDoc, this);
            targetDoc.EndChanges();

            (operation.ConstObject as PointCloudObject)?.AddRenderToView(targetDoc.ActiveView as View3D, pointCloudObject?.Modes[0].Name, true);
        }

        /// <summary>
        /// Object factory called with a type id. Only the PointCloudObject id is handled; any other
        /// id, or an exception from the constructor, yields null.
        /// </summary>
        protected override ProxyObject CreateObject(Document document, nint ownerHandle, int typeId)
        {
            try
            {
                switch (typeId)
                {
                    case (int)TFProxyObjectsId.PointCloudObject: return new PointCloudObject(ownerHandle);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads an .ico embedded in this assembly under the type's namespace plus Resources. For
        /// example, the name PointCloudObject resolves to the resource
        /// WELBETOR.Plugins.PointCloud.Resources.PointCloudObject.ico.
        /// </summary>
        internal static Icon LoadIconResource(string name)
        {
            Type proxyType = typeof(PointCloudPlugin);
            using Stream resource = proxyType.Assembly.GetManifestResourceStream($"{proxyType.Namespace}.Resources.{name}.ico");
            return new Icon(resource);
        }

        /// <summary>
        /// Gate for document commands: it requires a valid license and a saved document, and it may
        /// call document.Save as a side effect.
        /// </summary>
        internal static bool CanShowCommand(Document document)
        {
            if (!IsLicenseValid) return false;
            return PromptFileSave(document);
        }

        /// <summary>
        /// Calls Save only for a document with no file path, then checks again. If Save left
        /// FilePath empty, it shows a notice and returns false.
        /// </summary>
        private static bool PromptFileSave(Document document)
        {
            if (string.IsNullOrEmpty(document.FilePath))
            {
                document.Save();
            }

            if (string.IsNullOrEmpty(document.FilePath))
            {
                AlertUtils.ShowInfo(document, Resources.IDS_SaveFileMsg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Guard for the file and alignment commands; the CommandInfo argument is ignored.
        /// </summary>
        private static bool CanRunDocumentCommand(Document document, CommandInfo info)
        {
            return CanShowCommand(document);
        }

        /// <summary>
        /// Guard for commands that act on an existing cloud. The license and save check run first,
        /// so a document without a cloud may still be saved before it is rejected.
        /// </summary>
        private static bool CanRunPointCloudObjectCommand(Document document, CommandInfo info)
        {
            return CanShowCommand(document) && HasPointCloudObjects(document);
        }

        /// <summary>
        /// Stops at the first ExternalOperation whose object is a PointCloudObject. A null document
        /// or null operation entries count as no cloud.
        /// </summary>
        private static bool HasPointCloudObjects(Document document)
        {
            if (document == null) return false;
            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (operation?.ConstObject is PointCloudObject) return true;
            }
            return false;
        }

        /// <summary>
        /// Guard that always refuses. OnCommand never runs a command registered with it, and
        /// CanEnableCommand recognizes it by delegate equality to disable the command.
        /// </summary>
        private static bool DisabledCommand(Document document, CommandInfo info)
        {
            return false;
        }

        /// <summary>
        /// Looks up the localized button text by the registered command's name. Unregistered ids
        /// give an empty string, and a missing resource gives the null that
        /// ResourceManager.GetString returns.
        /// </summary>
        internal string GetCommandPrompt(Commands id)
        {
            if (_commandInfos.TryGetValue(id, out var info))
                return GetCommandPromptByName(info.Name);
            return "";
        }

        /// <summary>
        /// The menu entry text comes from the same resource key used for the ribbon button.
        /// </summary>
        private void AddMenuCommand(Menu menu, Commands id)
        {
            menu.Append((int)id, GetCommandPrompt(id), this);
        }

        /// <summary>
        /// Rebuilds the command table from scratch, then registers the object icon, the commands
        /// with their guards, the context-menu object commands and the popup menu, and finally the
        /// ribbon and toolbar. Clearing first matters because RegisterCommand silently skips any id
        /// or name that is already present.
        /// </summary>
        protected override void OnCreateTools()
        {
            base.OnCreateTools();

            _commandInfos.Clear();

            RegisterObjectTypeIcon((int)ObjectTypeIcons.PointCloudObject, LoadIconResource("PointCloudObject"));

            RegisterCommand(Commands.Convert, OnConvert, CanRunDocumentCommand);
            RegisterCommand(Commands.Open, OnOpen, CanRunDocumentCommand);
            RegisterCommand(Commands.Link, OnLink, CanRunDocumentCommand);
            RegisterCommand(Commands.Transform, OnTransform, CanRunDocumentCommand);
            // Projection is registered with the DisabledCommand guard, so it can neither run nor
            // be enabled.
            RegisterCommand(Commands.Projection, OnProjection, DisabledCommand);
            RegisterCommand(Commands.CreateNodes, OnCreateNodes, CanRunPointCloudObjectCommand);
            RegisterCommand(Commands.CreatePlanes, OnCreatePlanes, CanRunPointCloudObjectCommand);
            RegisterCommand(Commands.Cut, OnCut, CanRunPointCloudObjectCommand);
            RegisterCommand(Commands.ClippingRegions, OnClippingRegions, CanRunPointCloudObjectCommand);
            RegisterCommand(Commands.Classes, OnClasses, CanRunPointCloudObjectCommand);

            RegisterObjectCommand((int)ObjectCommands.NoRender, Resources.IDS_RenderMode);
            // Registers each id from RenderMode1 up to but excluding RenderModeN, all with the
            // same label; the clipping-region slots below follow the same half-open pattern.
            for (int i = (int)ObjectCommands.RenderMode1; i < (int)ObjectCommands.RenderModeN; i++)
                RegisterObjectCommand(i, Resources.IDS_RenderMode);
            RegisterObjectCommand((int)ObjectCommands.ApplySection, Resources.IDS_ApplySection);
            RegisterObjectCommand((int)ObjectCommands.ExportPoints, Resources.IDS_ExportPointCloud);
            RegisterObjectCommand((int)ObjectCommands.ShowMetadataInfo, Resources.IDS_pointCloudObject_MetadataInfo);
            RegisterObjectCommand((int)ObjectCommands.NoActiveClippingRegion, Resources.IDS_ClippingRegions_Menu);
            for (int i = (int)ObjectCommands.ClippingRegion1; i < (int)ObjectCommands.ClippingRegionN; i++)
                RegisterObjectCommand(i, Resources.IDS_ClippingRegions_Menu);

            // Only the File, Align and Construction groups go into this menu; the other registered
            // commands reach the user through the ribbon and toolbar built afterwards.
            Menu menu = new Menu();
            menu.CreatePopup();

            Menu fileGroup = menu.AppendSubMenu(Resources.IDS_GroupFile);
            AddMenuCommand(fileGroup, Commands.Convert);
            AddMenuCommand(fileGroup, Commands.Open);
            AddMenuCommand(fileGroup, Commands.Link);

            Menu alignGroup = menu.AppendSubMenu(Resources.IDS_GroupAlign);
            AddMenuCommand(alignGroup, Commands.Transform);

            Menu constructionGroup = menu.AppendSubMenu(Resources.IDS_GroupConstruction);
            AddMenuCommand(constructionGroup, Commands.CreateNodes);
            AddMenuCommand(constructionGroup, Commands.CreatePlanes);

            CreateSubMenu(menu, Resources.IDS_TabName, 6);

            CreateRibbonAndToolbar();
        }

        /// <summary>
        /// Builds the toolbar and ribbon panel from every Commands value except End, then
        /// reconciles the plugin's ribbon tab with the state file. Groups whose captions are not
        /// listed in the file are removed. The tab is reloaded from the file when it is missing or
        /// its group count differs from the listed count. If the file is absent or unreadable the
        /// caption list is empty, so nothing is pruned, and any existing tab with groups is
        /// reloaded.
        /// </summary>
        private void CreateRibbonAndToolbar()
        {
            var allCommands = (Commands[])Enum.GetValues(typeof(Commands));
            // Enum.GetValues returns the values sorted by value, so button order follows the
            // Commands numbering.
            int[] ids = allCommands
                .Where(c => c != Commands.End)
                .Select(c => (int)c)
                .ToArray();
            CreateToolbar(Resources.IDS_TabName, ids);
            CreateMainBarPanel(Resources.IDS_TabName, ids, ID, true);

            string ribbonPath = Utils.GetApplicationDirectoryPath(Resources.IDS_RibbonStateFileName);

            List<string> stateGroupCaptions = ReadStateFileGroupCaptions(ribbonPath);
            RibbonBar ribbon = Application.ActiveMainWindow.RibbonBar;
            // The plugin's tab is found by matching its GUID to the plugin ID passed to
            // CreateMainBarPanel.
            RibbonTab tab = ribbon.Tabs.FirstOrDefault(t => t.GUID == ID);
            if (tab != null && stateGroupCaptions.Count > 0)
            {
                // ToList copies the groups so that removing one does not alter the collection
                // being enumerated.
                foreach (var group in tab.Groups.ToList())
                {
                    if (group == null) continue;
                    // A null caption becomes empty, which never matches, because empty captions
                    // are never collected.
                    string caption = group.Caption ?? string.Empty;
                    if (stateGroupCaptions.Contains(caption))
                        continue;

                    PluginLog.Info($"Removing ribbon group '{caption}' left by an older build");
                    group.Remove();
                }
            }

            // Uses the pruned count. Example: the file lists 3 groups and the tab holds 4, one
            // with an unknown caption; after pruning there are 3, so the file is not reloaded.
            if (tab == null || tab.GroupCount != stateGroupCaptions.Count)
                RibbonBar.LoadTabsFromFile(ribbonPath);

            // Looked up again so that a tab created by LoadTabsFromFile is found.
            tab = ribbon.Tabs.FirstOrDefault(t => t.GUID == ID);
            if (tab == null)
                PluginLog.Error(string.Format(
                    "Ribbon tab failed to load (ribbon state path='{0}', plugin id={1}). ", ribbonPath, ID) +
                    "Commands will be registered but the PointCloud ribbon tab may be missing.");
            else
                PluginLog.Info(string.Format(
                    "Ribbon tab ready (path='{0}', groups={1})", ribbonPath, tab.GroupCount));
        }

        // Panel captions from the plugin's ribbon state file: every group element, titled either
        // by a plain title attribute or by one in the i18n namespace.
        private static List<string> ReadStateFileGroupCaptions(string ribbonPath)
        {
            var captions = new List<string>();
            try
            {
                if (!File.Exists(ribbonPath))
                    return captions;

                XName title = XName.Get("title", "urn:x-tfcad:i18n");
                var doc = XDocument.Load(ribbonPath);
                foreach (var group in doc.Descendants("group"))
                {
                    // The plain title attribute wins when both are present. Groups with neither
                    // attribute or an empty title are skipped, and duplicate captions are kept.
                    string caption = (string)group.Attribute("title") ?? (string)group.Attribute(title);
                    if (!string.IsNullOrEmpty(caption))
                        captions.Add(caption);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged, and the captions gathered so far are
                // returned.
                PluginLog.Exception(
                    "Failed to read the ribbon state file '" + ribbonPath + "'", ex);
            }
            return captions;
        }

        /// <summary>
        /// Asks for one scan file, converts it, and creates a point cloud from the folder the
        /// converter returns. A null or whitespace path means nothing is created.
        /// </summary>
        private void OnConvert(Document document, CommandInfo info)
        {
            using OpenFileDialog fdlg = new OpenFileDialog
                                 {
                                     Filter = Resources.IDS_OpenFileDialog_Filter,
                                     Multiselect = false
                                 };

            if (fdlg.ShowDialog() == DialogResult.OK)
            {
                string path = Utils.ConvertPointCloudsToQbitec(document, fdlg.FileName);

                if (!string.IsNullOrWhiteSpace(path)) CreatePointCloudObjectByPath(document, path);
            }
        }

        /// <summary>
        /// Picks an existing converted folder with a folder picker and creates a point cloud from
        /// it. CreatePointCloudObjectByPath rejects folders that fail Session.CheckPath.
        /// </summary>
        private void OnOpen(Document document, CommandInfo info)
        {
            using (var fdlg = new CommonOpenFileDialog())
            {
                fdlg.IsFolderPicker = true;
                fdlg.Title = Resources.IDS_Dialog_SelectQbitecFolder;
                if (fdlg.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    string path = fdlg.FileName;
                    CreatePointCloudObjectByPath(document, path);
                }
            }
        }

        private void OnLink(Document document, CommandInfo info)
        {
            var dialog = new HttpEditDialog("https://");
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                CreatePointCloudObjectByUri(document, new Uri(dialog.Url));
            }
        }

        /// <summary>
        /// Builds the key IDS_Commands_&lt;name&gt;_Button; for example, Commands.Cut looks up
        /// IDS_Commands_Cut_Button.
        /// </summary>
        private string GetCommandPromptByName(string name)
        {
            return Resources.ResourceManager.GetString($"IDS_Commands_{name}_Button");
        }

        /// <summary>
        /// Registers a command once; a repeated id, or a different id with the same name, is
        /// ignored without error. The button text falls back to the enum name when no resource text
        /// exists. Both icon sizes share the single IDI_Ribbon&lt;name&gt; icon, which is null when
        /// the resource is absent or not an Icon. The tooltip comes from
        /// IDS_Commands_&lt;name&gt;_Tooltip.
        /// </summary>
        private void RegisterCommand(Commands id, RunCommand command, CanRunCommand canRunCommand = null)
        {
            string name = id.ToString();

            if (_commandInfos.ContainsKey(id)
                || _commandInfos.Any(it => it.Value.Name == name))
            {
                return;
            }

            _commandInfos[id] = new CommandInfo
            {
                Name = name,
                Command = command,
                CanRunCommand = canRunCommand
            };

            string id_button = $"IDS_Commands_{name}_Button";
            string text = Resources.ResourceManager.GetString(id_button);
            if (string.IsNullOrEmpty(text))
                text = GetCommandPromptByName(name);
            if (string.IsNullOrEmpty(text))
            {
                text = name;
            }

            var icon = Resources.ResourceManager.GetObject($"IDI_Ribbon{name}") as Icon;
            CommandParameters param = new CommandParameters
            {
                Prompt = text,
                SmallIcon = icon,
                LargeIcon = icon,
                Description = Resources.ResourceManager.GetString($"IDS_Commands_{name}_Tooltip")
            };

            // Registers with the host under the numeric id, the same value OnCommand and
            // OnUpdateCommand later cast back to Commands.
            RegisterCommand((int)id, param);
        }

        protected override void ObjectChangedEventHandler(ObjectEventArgs args)
        {
            base.ObjectChangedEventHandler(args);
            // A changed section or workplane regenerates the document, and the regenerate handler
            // refreshes renders. If regeneration throws, the renders are refreshed directly instead.
            if (args.Object is Section3D or Workplane)
            {
                try
                {
                    var options = new RegenerateOptions();
                    args.Document.Regenerate(options);
                }
                catch ( Exception ex)
                {
                    UpdateAllRendersSections(args.Document);
                }
            }
            else if (args.Object is ExternalOperation externalOperation)
            {
                // Keeps the cloud's own Visible flag equal to its wrapper's visibility whenever
                // the operation changes.
                if (externalOperation.ConstObject is PointCloudObject pointCloudObject)
                    pointCloudObject.Visible = externalOperation.Visible;
            }
        }

        protected override void DeletingObjectEventHandler(ObjectEventArgs args)
        {
            // The deleted section or workplane is removed from every render in every view, not just
            // the active one, so no render keeps an id that no longer exists.
            if (args.Object is Section3D or Workplane)
            {
                var id = (uint)args.Object.ObjectId;
                foreach (var operation in Document3D.GetExternalOperations(args.Document))
                {
                    if (operation.ConstObject is PointCloudObject pointCloudObject)
                    {
                        foreach (var render in pointCloudObject.Renders)
                        {
                            if (HasSection(render, id))
                            {
                                RemoveSection(render, id);
                                render.UpdateSections(args.Document);
                            }
                        }
                    }
                }
            }

            // Deleting the wrapper operation itself hides its cloud; other object types stop here.
            if (args.Object is not ExternalOperation externalOperation)
                return;
            if (externalOperation.ConstObject is not PointCloudObject pointCloudObjectToHide)
                return;
            pointCloudObjectToHide.Hide();
        }

        /// <summary>
        /// Before saving, rebuilds each cloud's Views list from its live renders. It writes one
        /// ViewInfo per 3D view that has a render, holding the view's position among the document's
        /// 3D views, the mode name, copies of the section entries and the active clipping region
        /// name. The position counter advances for every 3D view, with or without a render.
        /// Example: 3D views V0, V1 and V2 with renders only in V0 and V2 save Index values 0 and
        /// 2.
        /// </summary>
        protected override void SavingDocumentEventHandler(DocumentEventArgs args)
        {
            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(args.Document))
            {
                if (operation.ConstObject is PointCloudObject pointCloudObject)
                {
                    // Diagnostics: snapshot in-memory regions before save.
                    ClippingRegionTrace.BeginSession("SAVE");
                    ClippingRegionTrace.Log("before-save", $"objectId={operation.ObjectId}");
                    ClippingRegionTrace.LogRegions("before-save.memory",
                        pointCloudObject.Data?.ClippingRegions);
                    ClippingRegionTrace.RememberBeforeSaveCoords(
                        pointCloudObject.Data?.ClippingRegions);

                    // Cleared first so that views closed since the last save leave no entries.
                    pointCloudObject.Views.Clear();
                    int index = 0;
                    foreach (var view in args.Document.Views)
                    {
                        if (view is View3D viewer)
                        {
                            string viewID = Session.GetViewID(viewer);
                            var render = pointCloudObject.Renders.Find(render => render.ID == viewID);
                            if (render is not null)
                            {
                                var viewInfo = new ViewInfo();
                                viewInfo.Index = index;
                                viewInfo.Mode = render.Mode?.Name;
                                foreach (var section in render.Sections)
                                {
                                    if (section is not null)
                                        viewInfo.Sections.Add(new SectionInfo(section.Id, section.Reverse));
                                }
                                viewInfo.ActiveClippingRegionName = render.ActiveClippingRegionName;
                                pointCloudObject.Views.Add(viewInfo);
                            }
                            index++;
                        }
                    }
                }
            }
        }

        protected override void ViewActivatedEventHandler(ViewEventArgs args)
        {
            base.ViewActivatedEventHandler(args);
        }

        protected override void ViewCreatedEventHandler(ViewEventArgs args)
        {
            base.ViewCreatedEventHandler(args);
        }

        /// <summary>
        /// Before a 3D view closes, each cloud's render for it is removed through
        /// Session.RemoveGLRender and dropped from Renders, so later saves and view lookups no
        /// longer find it. The base handler runs after this cleanup.
        /// </summary>
        protected override void DestroyingViewEventHandler(ViewEventArgs args)
        {
            if (args.View is View3D viewer)
            {
                var viewID = Session.GetViewID(viewer);
                foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(args.Document))
                {
                    if (operation.ConstObject is PointCloudObject pointCloudObject)
                    {
                        var render = pointCloudObject.Renders.Find(render => render.ID == viewID);
                        if (render is not null)
                        {
                            Session.RemoveGLRender(viewer, render);
                            pointCloudObject.Renders.Remove(render);
                        }                        
                    }
                }
            }

            base.DestroyingViewEventHandler(args);
        }

        /// <summary>
        /// Rebuilds renders from the saved ViewInfo records. 3D views are collected in the order of
        /// document.Views, the same enumeration SavingDocumentEventHandler counted, and each
        /// record's Index picks its view. Section lists are replaced rather than merged. Clipping
        /// regions are refreshed once per cloud after all its records.
        /// </summary>
        protected override void RestoreDocumentWindowsHandler(DocumentEventArgs args)
        {
            List<View3D> views = [];
            foreach (var view in args.Document.Views)
            {
                if (view is View3D viewer)
                    views.Add(viewer);
            }
            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(args.Document))
            {
                if (operation.ConstObject is not PointCloudObject pointCloudObject)
                    continue;
                foreach (var viewInfo in pointCloudObject.Views)
                {
                    // break rather than continue: save writes indices in rising order, so every
                    // later record is also out of range.
                    if (viewInfo.Index >= views.Count)
                        break;
                    var viewer = views[viewInfo.Index];
                    // The cloud's current Visible flag is passed through, and the mode comes from
                    // the saved record.
                    pointCloudObject.AddRenderToView(viewer, viewInfo.Mode, pointCloudObject.Visible);
                    var viewID = Session.GetViewID(viewer);
                    var render = pointCloudObject.Renders.Find(r => r.ID == viewID);
                    // A view where no render was created is skipped without restoring its
                    // sections.
                    if (render is null)
                        continue;
                    render.Sections.Clear();
                    foreach (var sectionInfo in viewInfo.Sections)
                    {
                        if (sectionInfo is not null)
                            render.Sections.Add(new SectionInfo(sectionInfo.Id, sectionInfo.Reverse));
                    }
                    render.ActiveClippingRegionName = viewInfo.ActiveClippingRegionName;
                    render.UpdateSections(args.Document);
                }
                pointCloudObject.UpdateClippingRegions();
            }
        }

        /// <summary>
        /// Enabling check that never calls the prompting guards, so a UI refresh never triggers
        /// Save. A null guard, or any guard other than the two checked by delegate equality,
        /// enables the command. DisabledCommand disables it. CanRunPointCloudObjectCommand reduces
        /// to whether a cloud exists.
        /// </summary>
        private static bool CanEnableCommand(Document document, CommandInfo info)
        {
            if (info?.CanRunCommand is null) return true;
            if (info.CanRunCommand == (CanRunCommand)DisabledCommand) return false;
            if (info.CanRunCommand == (CanRunCommand)CanRunPointCloudObjectCommand) return HasPointCloudObjects(document);
            return true;
        }

        /// <summary>
        /// Disables the command while the license is invalid or there is no document. Ids not in
        /// the table, such as the object commands, are enabled unconditionally.
        /// </summary>
        protected override void OnUpdateCommand(CommandUI cmdUI)
        {
            if (cmdUI is null) return;
            if (!IsLicenseValid)
            {
                cmdUI.Enable(false);
                return;
            }
            var document = cmdUI.Document;
            if (document is null)
            {
                cmdUI.Enable(false);
                return;
            }
            var commandId = (Commands)cmdUI.ID;
            if (_commandInfos.TryGetValue(commandId, out var info))
                cmdUI.Enable(CanEnableCommand(document, info));
            else
                cmdUI.Enable();
        }

        /// <summary>
        /// Calls UpdateSections on every point cloud in the document; it serves the regenerate
        /// handler and the fallback when regeneration throws.
        /// </summary>
        private void UpdateAllRendersSections(Document document)
        {
            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                PointCloudObject pointCloudObject = operation.ConstObject as PointCloudObject;
                if (pointCloudObject is not null)
                {
                    pointCloudObject.UpdateSections();
                }
            }
        }

        private static bool HasSection(RenderWrapper render, uint sectionId)
        {
            // A null render or a null list counts as not present, and null entries in the list are
            // skipped.
            if (render is null || render.Sections is null) return false;
            return render.Sections.Any(section => section is not null && section.Id == sectionId);
        }

        private static void RemoveSection(RenderWrapper render, uint sectionId)
        {
            if (render is null || render.Sections is null) return;
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            // Every copy of the id is removed; for example, ids [7, 3, 7] become [3].
            for (int i = render.Sections.Count - 1; i >= 0; i--)
            {
                var section = render.Sections[i];
                if (section is not null && section.Id == sectionId)
                    render.Sections.RemoveAt(i);
            }
        }

        /// <summary>
        /// Runs only when the license check fails. It adds one error diagnostic per point-cloud
        /// operation, titled by its object id and carrying Session's license message.
        /// </summary>
        private void MarkPointCloudObjectsWithLicenseError(Document document)
        {
            if (document is null || IsLicenseValid) return;
            string message = Session.GetLicenseMessage();
            foreach (var operation in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (operation.ConstObject is PointCloudObject)
                {
                    string title = string.Format(Resources.IDS_Transform_PointCloudObjectFormat, operation.ObjectId);
                    document.Diagnostics.Add(new DiagnosticsMessage(
                        DiagnosticsMessageType.Error,
                        string.Format(Resources.IDS_pointCloudObject_LicenseInvalidFormat, title, message)));
                }
            }
        }

        /// <summary>
        /// Reachable only through OnCommand, where the DisabledCommand guard blocks it.
        /// </summary>
        private void OnProjection(Document document, CommandInfo info) {
            var command = new ProjectionCommand(this, document);
            command.Run(document.ActiveView);

        }

        /// <summary>
        /// Starts the interactive nodes command in the active view; its guard has already required
        /// at least one cloud.
        /// </summary>
        private void OnCreateNodes(Document document, CommandInfo info)
        {
            var command = new NodesCommand(this, document);
            command.Run(document.ActiveView);
        }

        /// <summary>
        /// Starts the interactive planes command in the active view, under the same cloud-requiring
        /// guard as the nodes command.
        /// </summary>
        private void OnCreatePlanes(Document document, CommandInfo info)
        {
            var command = new PlanesCommand(this, document);
            command.Run(document.ActiveView);
        }

        /// <summary>
        /// Targets the first point-cloud operation found, so with several clouds the others cannot
        /// be chosen here. The error branch matters because Transform's guard,
        /// CanRunDocumentCommand, does not require a cloud to exist.
        /// </summary>
        private void OnTransform(Document document, CommandInfo info)
        {
            ExternalOperation targetOperation = null;
            foreach (var op in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                var pco = op.ConstObject as PointCloudObject;
                if (pco is not null) { targetOperation = op; break; }
            }

            if (targetOperation is null)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_NoPointCloudObjectFound);
                return;
            }

            var command = new TransformCommand(this, document, targetOperation);
            command.Run(document.ActiveView);
        }

        /// <summary>
        /// Requires a 3D active view and checks it before looking up a cloud, then picks the first
        /// cloud as OnTransform does.
        /// </summary>
        private void OnCut(Document document, CommandInfo info)
        {
            if (document.ActiveView is not View3D viewer)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_ActiveViewNot3D);
                return;
            }

            ExternalOperation targetOperation = null;
            foreach (var op in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                var pco = op.ConstObject as PointCloudObject;
                if (pco is not null) { targetOperation = op; break; }
            }

            if (targetOperation is null)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_NoPointCloudObjectFound);
                return;
            }

            var command = new CutCommand(this, document, targetOperation);
            command.Run(document.ActiveView);
        }

        /// <summary>
        /// Same checks and first-cloud choice as OnCut, then starts the clipping-regions command
        /// for that operation.
        /// </summary>
        private void OnClippingRegions(Document document, CommandInfo info)
        {
            if (document.ActiveView is not View3D)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_ActiveViewNot3D);
                return;
            }

            ExternalOperation targetOperation = null;
            foreach (var op in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (op.ConstObject is PointCloudObject) { targetOperation = op; break; }
            }

            if (targetOperation is null)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_NoPointCloudObjectFound);
                return;
            }

            var command = new ClippingRegionsCommand(this, document, targetOperation);
            command.Run(document.ActiveView);
        }

        /// <summary>
        /// Same checks and first-cloud choice as OnCut, then starts the classes command for that
        /// operation.
        /// </summary>
        private void OnClasses(Document document, CommandInfo info)
        {
            if (document.ActiveView is not View3D)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_ActiveViewNot3D);
                return;
            }

            ExternalOperation targetOperation = null;
            foreach (var op in WelbeTor.Model.Model3D.Document3D.GetExternalOperations(document))
            {
                if (op.ConstObject is PointCloudObject) { targetOperation = op; break; }
            }

            if (targetOperation is null)
            {
                AlertUtils.ShowError(document, Resources.IDS_Error_NoPointCloudObjectFound);
                return;
            }

            var command = new ClassesCommand(this, document, targetOperation);
            command.Run(document.ActiveView);
        }
    }
}
