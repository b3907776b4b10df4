using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WELBETOR.Plugins.PointCloud
{
    // Loads the native dependency Qbitec.dll by its absolute path in the
    // plugin folder (LoadLibraryEx + LOAD_WITH_ALTERED_SEARCH_PATH, pinned for
    // the process lifetime), so its own sibling DLLs are resolved from that
    // folder independent of the process working directory. An
    // AssemblyResolve handler looks up managed assemblies in the plugin
    // folder as well.
    internal static class PluginDependencies
    {
        /// <summary>
        /// Makes LoadLibraryEx search the loaded DLL's own folder for its dependencies instead of
        /// the process folder.
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008;
        private static bool _initialized = false;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryExW(string lpFileName, IntPtr hFile, uint dwFlags);

        internal static void Initialize()
        {
            // Not thread-safe; a second call is a no-op even when the first one failed.
            if (_initialized)
                return;
            _initialized = true;
            try
            {
                string pluginFolder = Path.GetDirectoryName(typeof(PluginDependencies).Assembly.Location);
                PluginLog.Info("PluginDependencies.Initialize: plugin folder '" + pluginFolder + "'");
                // Registered before the native load so managed lookups work even if the native
                // library is missing.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPluginFolder;
                LoadNative(Path.Combine(pluginFolder, "Qbitec.dll"));
            }
            catch (Exception ex)
            {
                PluginLog.Exception("PluginDependencies.Initialize failed", ex);
            }
        }

        private static Assembly ResolveFromPluginFolder(object sender, ResolveEventArgs args)
        {
            try
            {
                string shortName = new AssemblyName(args.Name).Name;
                string pluginFolder = Path.GetDirectoryName(typeof(PluginDependencies).Assembly.Location);
                string candidate = Path.Combine(pluginFolder, shortName + ".dll");
                // Only the short name is matched; version and public key in the request are
                // ignored.
                if (File.Exists(candidate))
                    return Assembly.LoadFrom(candidate);
            }
            catch
            {
                // let the CLR try its other locations
            }
            // Null tells the CLR this handler could not resolve the assembly.
            return null;
        }

        private static void LoadNative(string path)
        {
            if (!File.Exists(path))
            {
                PluginLog.Error("PluginDependencies: native dependency missing: '" + path + "'");
                return;
            }
            IntPtr handle = LoadLibraryExW(path, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
            if (handle == IntPtr.Zero)
            {
                // Must be read right after the call; SetLastError on the import keeps the value
                // for this call.
                int error = Marshal.GetLastWin32Error();
                PluginLog.Error("PluginDependencies: LoadLibraryEx('" + path + "') failed with Win32 error " + error);
            }
            else
            {
                // The returned HMODULE is deliberately leaked: pinning the
                // module for the process lifetime is the point.
                PluginLog.Info("PluginDependencies: pinned '" + path + "'");
            }
        }
    }
}
