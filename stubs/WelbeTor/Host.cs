// Stand-in for the CAD host (not the host itself): see the README.
// This is the host's own side: the example program and the tests drive the plug-in through it,
// as the host would. The plug-in itself never calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model2D;
using WelbeTor.Model.Model3D;

namespace WelbeTor
{
    public static class Host
    {
        private static readonly List<Plugin> _plugins = new List<Plugin>();

        // Forgets the loaded plug-ins and open documents and starts with a new main window.
        public static void Reset()
        {
            _plugins.Clear();
            Application.Reset();
        }

        // Creates the plug-in, then lets it initialise and create its tools.
        public static Plugin LoadPlugin(PluginFactory factory)
        {
            Plugin plugin = factory.CreateInstance() ?? throw new InvalidOperationException($"{factory.Name} made no plug-in.");
            _plugins.Add(plugin);
            plugin.InvokeOnInitialize();
            plugin.InvokeOnCreateTools();
            return plugin;
        }

        // Tells every plug-in that the application ends.
        public static void Exit()
        {
            foreach (var document in Application.Documents.ToList())
                document.RunningCommand?.Terminate();
            foreach (var plugin in _plugins.ToList())
                plugin.InvokeOnExited();
            _plugins.Clear();
        }

        // A new document with one 3D view (the active view), made the active document.
        public static Document NewDocument()
        {
            var document = new Document();
            var view = new View3D(document);
            document.AddView(view);
            document.ActiveView = view;
            Application.AddDocument(document);
            document.Raise(p => p.InvokeNewDocumentCreated(new DocumentEventArgs(document)), _plugins);
            return document;
        }

        public static void SaveDocument(Document document, string path) => DocumentFile.Save(document, path);

        // Reads a saved document, makes it the active one, then raises document-open in every
        // plug-in and restore-windows in the attached ones.
        public static Document OpenDocument(string path)
        {
            Document document = DocumentFile.Open(path, _plugins);
            Application.AddDocument(document);
            document.Raise(p => p.InvokeDocumentOpen(new DocumentEventArgs(document)), _plugins);
            document.Raise(p => p.InvokeRestoreDocumentWindows(new DocumentEventArgs(document)));
            return document;
        }

        public static View3D CreateView3D(Document document) => AddView(document, new View3D(document));

        public static View2D CreateView2D(Document document, Page page) => AddView(document, new View2D(document, page));

        private static T AddView<T>(Document document, T view) where T : View
        {
            document.AddView(view);
            document.Raise(p => p.InvokeViewCreated(new ViewEventArgs(document, view)));
            return view;
        }

        // Raises destroying-view while the view still exists, then removes it.
        public static void DestroyView(Document document, View view)
        {
            document.Raise(p => p.InvokeDestroyingView(new ViewEventArgs(document, view)));
            document.RemoveView(view);
        }

        public static void Regenerate(Document document) => document.Regenerate(new RegenerateOptions());

        // Raises deleting-object, then removes the object from the document.
        public static void DeleteObject(Document document, ModelObject obj)
        {
            document.Raise(p => p.InvokeDeletingObject(new ObjectEventArgs(document, obj)));
            document.Remove(obj);
        }

        public static void ChangeObject(Document document, ModelObject obj)
        {
            document.Raise(p => p.InvokeObjectChanged(new ObjectEventArgs(document, obj)));
        }

        // The plug-in that registered the command id (as a command or an object command).
        private static Plugin OwnerOf(int commandId)
        {
            return _plugins.FirstOrDefault(p => p.RegisteredCommands.ContainsKey(commandId))
                ?? _plugins.FirstOrDefault(p => p.RegisteredObjectCommands.ContainsKey(commandId));
        }

        // Runs a command (ribbon, toolbar, menu) in its plug-in; false when no plug-in has it.
        public static bool RunCommand(Document document, int commandId)
        {
            Plugin plugin = OwnerOf(commandId);
            plugin?.InvokeOnCommand(document, commandId);
            return plugin != null;
        }

        public static CommandUI UpdateCommand(Document document, int commandId)
        {
            var commandUI = new CommandUI(document, commandId);
            OwnerOf(commandId)?.InvokeOnUpdateCommand(commandUI);
            return commandUI;
        }

        // The filters the plug-ins add to the import dialog.
        public static IReadOnlyList<ImportFilter> ShowImportDialog(Document document)
        {
            var args = new ShowingImportExportDialogEventArgs(document);
            foreach (var plugin in _plugins.ToList())
                plugin.InvokeShowingImportDialog(args);
            return args.Filters;
        }

        // The user chose a file in the import dialog with the filter of that id.
        public static void ImportFile(Document document, string path, int filterId)
        {
            foreach (var plugin in _plugins.ToList())
                plugin.InvokeImportDialogShown(new ImportExportDialogShownEventArgs(document, path, filterId));
        }

        public static PropertyArray GetPropList(ExternalOperation operation)
        {
            var list = new PropertyArray(PropertyArray.ReasonType.Properties);
            operation.ConstObject?.InvokeGetPropList(list);
            return list;
        }

        public static string GetTextProp(ExternalOperation operation, string name) => operation.ConstObject?.InvokeGetTextProp(name);

        // Copies an operation: its proxy object is cloned for the new operation of the same document.
        public static ExternalOperation CloneOperation(ExternalOperation operation)
        {
            Document document = operation.Document;
            var handle = new IntPtr((long)(uint)document.NextObjectId);
            ProxyObject copy = operation.ConstObject.InvokeClone(handle);
            var clone = new ExternalOperation(copy, document, operation.Plugin) { Visible = operation.Visible };
            clone.SetUniqueName(operation.Name);
            return clone;
        }

        // Sends a key or mouse button at view pixel (x, y) to a running command.
        public static KeyEventArgs PressKey(PluginCommand command, KeyCode code, int x, int y, ModelObject selectedObject = null)
        {
            var args = new KeyEventArgs(code, x, y, command.CommandView, selectedObject);
            if (command.IsRunning)
                command.OnKeyPressed(args);
            return args;
        }
    }
}
