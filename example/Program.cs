// The host's part for a run, done with the host stand-in: load the plug-in, let it initialise and
// create its tools, make a document (and open the drawing named on the command line), update and
// run each command as the host does when a button is pressed, and print what the host sees.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using WelbeTor;
using WelbeTor.Model;

namespace Example
{
    internal static class Program
    {
        private const string PluginAssembly = "WELBETOR.Plugins.PointCloud.dll";

        private static int Main(string[] args)
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // The plug-in is loaded from the program's own folder, so the DLL must sit beside the
            // executable.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, PluginAssembly));
            // First throws InvalidOperationException when no loadable concrete PluginFactory type
            // exists; if there are several, only the first found is used.
            Type factoryType = LoadableTypes(assembly).First(IsPluginFactory);
            var factory = (PluginFactory)Activator.CreateInstance(factoryType);
            Plugin plugin = Host.LoadPlugin(factory);
            Console.WriteLine($"Plug-in: {factory.Name} {factory.ID}");

            Document document = Host.NewDocument();
            // A new document is always made first; a path on the command line makes the opened
            // document the one every command below runs on.
            if (args.Length > 0)
                document = Host.OpenDocument(Path.GetFullPath(args[0]));

            Console.WriteLine("Licences:");
            foreach (int id in Application.InitializedCustomLicenses)
                Console.WriteLine($"  custom licence {id}: {(Application.GetCustomLicenseStatus(id) ? "valid" : "refused")}");

            Console.WriteLine("Commands (prompt, enabled, run):");
            // Commands run in ascending key order, and each is updated before it runs, as the host
            // does before a button press.
            foreach (var command in plugin.RegisteredCommands.OrderBy(c => c.Key))
            {
                bool enabled = Host.UpdateCommand(document, command.Key).Enabled;
                int changes = document.Transactions.Count;
                Host.RunCommand(document, command.Key);
                // A run counts as a change when it added a transaction or left a command running,
                // for example one still waiting for input.
                string result = document.Transactions.Count == changes && document.RunningCommand == null ? "no change" : "changed the document";
                Console.WriteLine($"  {command.Key,2} {command.Value.Prompt,-20} {(enabled ? "enabled" : "disabled"),-9} {result}");
            }
            // Min and Max throw InvalidOperationException if the plug-in registered no object
            // commands.
            Console.WriteLine($"Object commands: {plugin.RegisteredObjectCommands.Count} ids, {plugin.RegisteredObjectCommands.Keys.Min()} to {plugin.RegisteredObjectCommands.Keys.Max()}");

            foreach (var subMenu in plugin.RegisteredSubMenus)
                Console.Write($"Menu '{subMenu.Caption}':{Environment.NewLine}{subMenu.Menu}");
            foreach (var tab in Application.ActiveMainWindow.RibbonBar.Tabs)
                Console.WriteLine($"Ribbon tab '{tab.Caption}' {tab.GUID}: groups {string.Join(", ", tab.Groups.Select(g => $"'{g.Caption}'"))}");

            foreach (Document each in Application.Documents)
            {
                // A document with no file path is shown as "(new)".
                Console.WriteLine($"Document {each.FilePath ?? "(new)"}: {each.Objects.Count} objects, {each.Diagnostics.Count} diagnostics");
                foreach (DiagnosticsMessage message in each.Diagnostics)
                    Console.WriteLine($"  {message.Type}: {message.Text}");
            }

            // Exit is called before returning, and the exit code is always 0.
            Host.Exit();
            return 0;
        }

        // The plug-in's WPF types cannot load under Mono; the host looks only among the others.
        private static bool IsPluginFactory(Type type)
        {
            // A type whose base cannot be resolved counts as not being a factory, so the search
            // goes on.
            try
            {
                return typeof(PluginFactory).IsAssignableFrom(type) && !type.IsAbstract;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types holds null for each type that failed to load; dropping those keeps the
                // types that did load.
                return e.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
