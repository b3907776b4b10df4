using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace WELBETOR.Plugins.PointCloud
{
    // Lightweight "crash diary" for the welbeTor point cloud plugin.
    //
    // Writes to a fixed, well-known location so that a support session has a
    // single place to collect breadcrumbs from.
    //
    // Writes are best-effort: any failure (disk full, permissions, ...)
    // is swallowed so the plugin can never crash *because* of its own
    // logging. lock() keeps lines from interleaving if the plugin ever
    // logs from both the UI thread and a background thread.
    //
    // Location:
    //   %ProgramData%\welbeTor\Logs\PointCloud\plugin.log
    internal static class PluginLog
    {
        private const string LogFolder = @"welbeTor\Logs\PointCloud";
        private const string LogFileName = "plugin.log";

        private static readonly object Sync = new object();
        private static bool _headerWritten = false;
        /// <summary>
        /// Resolved once per process; every write after that goes to the same path.
        /// </summary>
        private static readonly string LogPath = ResolveLogPath();

        // All users share one log; falls back to the temp folder when the
        // common application data folder is not available.
        private static string ResolveLogPath()
        {
            // Any failure while resolving falls back to a bare file in the temp folder, without
            // the welbeTor subfolders.
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.GetTempPath();
                return Path.Combine(root, LogFolder, LogFileName);
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), LogFileName);
            }
        }

        internal static string LogDirectory
        {
            get
            {
                try { return Path.GetDirectoryName(LogPath) ?? string.Empty; } catch { return string.Empty; }
            }
        }

        internal static string LogFile { get { return LogPath; } }

        internal static void Info(string message) { Write("INFO", message, null); }
        internal static void Warning(string message) { Write("WARNING", message, null); }
        internal static void Error(string message) { Write("ERROR", message, null); }

        /// <summary>
        /// A null exception still writes the context line, so the call site is never lost from the
        /// log.
        /// </summary>
        internal static void Exception(string context, Exception ex)
        {
            if (ex == null)
            {
                Write("ERROR", context, null);
                return;
            }
            Write("ERROR", context + ": " + ex.GetType().FullName + ": " + ex.Message, ex.ToString());
        }

        private static void Write(string level, string message, string detail)
        {
            try
            {
                lock (Sync)
                {
                    // The header is written inside the lock so it always comes before the first
                    // entry line.
                    EnsureHeader();
                    StringBuilder line = new StringBuilder();
                    line.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ");
                    line.Append('[').Append(level).Append("] ");
                    line.Append(message ?? string.Empty);
                    if (!string.IsNullOrEmpty(detail))
                    {
                        line.Append(Environment.NewLine).Append(detail);
                    }
                    line.Append(Environment.NewLine);
                    // Recreated on every write so the log survives the folder being deleted while
                    // the plugin runs.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line.ToString());
                }
            }
            catch
            {
                // Logging must never break the plugin.
            }
        }

        // One session banner per process so a support reader can see app
        // restarts / reattaches as distinct blocks in the same file.
        private static void EnsureHeader()
        {
            // Reached only under Write's lock, so the unsynchronised flag is never checked by two
            // threads at once.
            if (_headerWritten)
                return;
            // Set before the write, so a failed header is not retried and the session simply has
            // no banner.
            _headerWritten = true;
            try
            {
                Assembly asm = typeof(PluginLog).Assembly;
                AssemblyName name = asm.GetName();
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath,
                    "=== welbeTor PointCloud plugin session " + DateTime.Now.ToString("O") + " " +
                    "version=" + name.Version + " file=" + Path.GetFileName(asm.Location) + " ===" +
                    Environment.NewLine);
            }
            catch
            {
                // Logging must never break the plugin.
            }
        }
    }
}
