// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.Linq;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;

namespace WelbeTor
{
    // The drawing context handed to ProxyObject.Draw; the stand-in never draws.
    public class Graphics
    {
    }

    public class CommandParameters
    {
        public string Prompt { get; set; }
        public string Description { get; set; }
        public System.Drawing.Icon SmallIcon { get; set; }
        public System.Drawing.Icon LargeIcon { get; set; }
    }

    // Asks a plug-in whether a command is enabled.
    public class CommandUI
    {
        public CommandUI(Document document, int id)
        {
            Document = document;
            ID = id;
        }

        public Document Document { get; }
        public int ID { get; }
        public bool Enabled { get; private set; } = true;

        public void Enable(bool enable = true) => Enabled = enable;
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class RegenerateDocumentEventArgs : DocumentEventArgs
    {
        public RegenerateDocumentEventArgs(Document document)
            : base(document)
        {
        }
    }

    public class ViewEventArgs : DocumentEventArgs
    {
        public ViewEventArgs(Document document, View view)
            : base(document)
        {
            View = view;
        }

        public View View { get; }
    }

    public class ObjectEventArgs : DocumentEventArgs
    {
        public ObjectEventArgs(Document document, ModelObject obj)
            : base(document)
        {
            Object = obj;
        }

        public ModelObject Object { get; }
    }

    public class TrackingContextPopupMenuEventArgs : DocumentEventArgs
    {
        public TrackingContextPopupMenuEventArgs(Document document, ModelObject obj, View view, Menu menu)
            : base(document)
        {
            Object = obj;
            View = view;
            Menu = menu;
        }

        public ModelObject Object { get; }
        public View View { get; }
        public Menu Menu { get; }
    }

    public class ImportFilter
    {
        internal ImportFilter(string name, int id, string description, string group)
        {
            Name = name;
            Id = id;
            Description = description;
            Group = group;
        }

        public string Name { get; }
        public int Id { get; }
        public string Description { get; }
        public string Group { get; }
    }

    public class ShowingImportExportDialogEventArgs : DocumentEventArgs
    {
        private readonly List<ImportFilter> _filters = new List<ImportFilter>();

        public ShowingImportExportDialogEventArgs(Document document)
            : base(document)
        {
        }

        public IReadOnlyList<ImportFilter> Filters => _filters.AsReadOnly();

        public void AddFilter(string name, int id, string description, string group)
        {
            _filters.Add(new ImportFilter(name, id, description, group));
        }
    }

    public class ImportExportDialogShownEventArgs : DocumentEventArgs
    {
        public ImportExportDialogShownEventArgs(Document document, string filePath, int filterId)
            : base(document)
        {
            FilePath = filePath;
            FilterId = filterId;
        }

        public string FilePath { get; }
        public int FilterId { get; }
    }

    public class SubMenu
    {
        internal SubMenu(Menu menu, string caption, int position)
        {
            Menu = menu;
            Caption = caption;
            Position = position;
        }

        public Menu Menu { get; }
        public string Caption { get; }
        public int Position { get; }
    }

    public abstract class PluginFactory
    {
        protected PluginFactory()
        {
        }

        public virtual Guid ID => Guid.Empty;
        public virtual string Name => GetType().Name;
        public virtual Plugin CreateInstance() => null;
    }

    public abstract class Plugin
    {
        private readonly Dictionary<int, CommandParameters> _commands = new Dictionary<int, CommandParameters>();
        private readonly Dictionary<int, string> _objectCommands = new Dictionary<int, string>();
        private readonly List<SubMenu> _subMenus = new List<SubMenu>();
        private readonly Dictionary<int, System.Drawing.Icon> _objectTypeIcons = new Dictionary<int, System.Drawing.Icon>();

        protected Plugin(PluginFactory factory)
        {
            Factory = factory;
        }

        public PluginFactory Factory { get; }
        public Guid ID => Factory?.ID ?? Guid.Empty;

        // What the plug-in has registered with the host.
        public IReadOnlyDictionary<int, CommandParameters> RegisteredCommands => _commands;
        public IReadOnlyDictionary<int, string> RegisteredObjectCommands => _objectCommands;
        public IReadOnlyList<SubMenu> RegisteredSubMenus => _subMenus.AsReadOnly();
        public IReadOnlyDictionary<int, System.Drawing.Icon> RegisteredObjectTypeIcons => _objectTypeIcons;

        protected void RegisterCommand(int id, CommandParameters parameters) => _commands[id] = parameters;

        protected void RegisterObjectCommand(int id, string prompt) => _objectCommands[id] = prompt;

        protected void RegisterObjectTypeIcon(int iconId, System.Drawing.Icon icon) => _objectTypeIcons[iconId] = icon;

        // The stand-in shows no toolbars.
        protected void CreateToolbar(string caption, int[] commandIds)
        {
        }

        // Adds the plug-in's menu under the application menu at the given position.
        protected void CreateSubMenu(Menu menu, string caption, int position) => _subMenus.Add(new SubMenu(menu, caption, position));

        // Adds a ribbon panel (one group) to the main window's tab with the given GUID, making the
        // tab when it is missing.
        protected void CreateMainBarPanel(string caption, int[] commandIds, Guid tabId, bool ownTab)
        {
            RibbonTab tab = Application.ActiveMainWindow.RibbonBar.GetOrAddTab(tabId, caption);
            tab.AddGroup(caption, commandIds);
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnCreateTools()
        {
        }

        protected virtual void OnExited()
        {
        }

        protected virtual void OnCommand(Document document, int cmdId)
        {
        }

        protected virtual void OnUpdateCommand(CommandUI cmdUI)
        {
        }

        protected virtual ProxyObject CreateObject(Document document, nint ownerHandle, int typeId) => null;

        protected virtual void NewDocumentCreatedEventHandler(DocumentEventArgs args)
        {
        }

        protected virtual void DocumentOpenEventHandler(DocumentEventArgs args)
        {
        }

        protected virtual void RestoreDocumentWindowsHandler(DocumentEventArgs args)
        {
        }

        protected virtual void SavingDocumentEventHandler(DocumentEventArgs args)
        {
        }

        protected virtual void ClosingDocumentEventHandler(DocumentEventArgs args)
        {
        }

        protected virtual void DocumentRegeneratedEventHandler(RegenerateDocumentEventArgs args)
        {
        }

        protected virtual void ViewCreatedEventHandler(ViewEventArgs args)
        {
        }

        protected virtual void ViewActivatedEventHandler(ViewEventArgs args)
        {
        }

        protected virtual void DestroyingViewEventHandler(ViewEventArgs args)
        {
        }

        protected virtual void ObjectChangedEventHandler(ObjectEventArgs args)
        {
        }

        protected virtual void DeletingObjectEventHandler(ObjectEventArgs args)
        {
        }

        protected virtual void TrackingContextPopupMenuEventHandler(TrackingContextPopupMenuEventArgs args)
        {
        }

        protected virtual void ShowingImportDialogEventHandler(ShowingImportExportDialogEventArgs args)
        {
        }

        protected virtual void ImportDialogShownEventHandler(ImportExportDialogShownEventArgs args)
        {
        }

        // The host's own calls into the protected members.
        internal void InvokeOnInitialize() => OnInitialize();
        internal void InvokeOnCreateTools() => OnCreateTools();
        internal void InvokeOnExited() => OnExited();
        internal void InvokeOnCommand(Document document, int cmdId) => OnCommand(document, cmdId);
        internal void InvokeOnUpdateCommand(CommandUI cmdUI) => OnUpdateCommand(cmdUI);
        internal ProxyObject InvokeCreateObject(Document document, IntPtr ownerHandle, int typeId) => CreateObject(document, ownerHandle, typeId);
        internal void InvokeNewDocumentCreated(DocumentEventArgs args) => NewDocumentCreatedEventHandler(args);
        internal void InvokeDocumentOpen(DocumentEventArgs args) => DocumentOpenEventHandler(args);
        internal void InvokeRestoreDocumentWindows(DocumentEventArgs args) => RestoreDocumentWindowsHandler(args);
        internal void InvokeSavingDocument(DocumentEventArgs args) => SavingDocumentEventHandler(args);
        internal void InvokeDocumentRegenerated(RegenerateDocumentEventArgs args) => DocumentRegeneratedEventHandler(args);
        internal void InvokeViewCreated(ViewEventArgs args) => ViewCreatedEventHandler(args);
        internal void InvokeDestroyingView(ViewEventArgs args) => DestroyingViewEventHandler(args);
        internal void InvokeObjectChanged(ObjectEventArgs args) => ObjectChangedEventHandler(args);
        internal void InvokeDeletingObject(ObjectEventArgs args) => DeletingObjectEventHandler(args);
        internal void InvokeShowingImportDialog(ShowingImportExportDialogEventArgs args) => ShowingImportDialogEventHandler(args);
        internal void InvokeImportDialogShown(ImportExportDialogShownEventArgs args) => ImportDialogShownEventHandler(args);
    }
}
