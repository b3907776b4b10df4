/*
 * Helpers for the point-cloud plugin: loading embedded icons and resource streams by name, small
 * stream, sequence and vector utilities, and the folder housekeeping that
 * ConvertPointCloudsToQbitec relies on. Conversion asks for an output folder and runs
 * Session.Convert under a progress wrapper into unique processing and output subfolders.
 * MoveFilesFromFolderToFolder then flattens the produced files into the chosen folder, and
 * RemoveEmptySubfolders prunes what is left. FindUniquePath picks the folder names and
 * IsDirectoryEmpty decides whether a folder may be used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using WelbeTor.Model;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;
using Microsoft.WindowsAPICodePack.Dialogs;
using static WelbeTor.Plugins.PointCloud.Session;
using Icon = WelbeTor.Dialogs.Icon;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class Utils
    {
        /// <summary>
        /// Loads an embedded .ico resource from the plugin's Resources namespace at the requested
        /// size and wraps it in the dialogs Icon type; the stream is disposed after the icon has
        /// been built from it.
        /// </summary>
        internal static Icon LoadIcon(string name, int width, int height)
        {
            Type type = typeof(Utils);
            using Stream stream = type.Assembly.GetManifestResourceStream($"WELBETOR.Plugins.PointCloud.Resources.{name}.ico");

            return new Icon(new System.Drawing.Icon(stream, width, height));
        }

        internal static Icon LoadIcon(string name)
        {
            return LoadIcon(name, 24, 24);
        }

        /// <summary>
        /// Uses the same resource lookup as LoadIcon but returns the System.Drawing icon directly,
        /// at 32 by 32.
        /// </summary>
        internal static System.Drawing.Icon LoadFormsIcon(string name)
        {
            Type type = typeof(Utils);
            Stream stream = type.Assembly.GetManifestResourceStream($"WELBETOR.Plugins.PointCloud.Resources.{name}.ico");
            return new System.Drawing.Icon(stream, 32, 32);
        }

        /// <summary>
        /// Lengths are compared first so streams of different sizes are rejected without copying;
        /// otherwise ToArray copies each whole buffer, regardless of Position, and the bytes are
        /// compared in order.
        /// </summary>
        internal static bool EqualsStreams(MemoryStream ms1, MemoryStream ms2)
        {
            if (ms1.Length != ms2.Length)
                return false;
            byte[] bytes1 = ms1.ToArray();
            byte[] bytes2 = ms2.ToArray();
            return bytes1.SequenceEqual(bytes2);
        }

        internal static string GetApplicationDirectoryPath(string filename = "")
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(filename))
                path = Path.Combine(path, filename);
            return path;
        }

        /// <summary>
        /// Pairs each item with its zero-based position; a null source gives an empty list instead
        /// of throwing.
        /// </summary>
        public static IEnumerable<(T item, int index)> WithIndex<T>(this IEnumerable<T> self) => self?.Select((item, index) => (item, index)) ?? new List<(T item, int index)>();

        /// <summary>
        /// Builds the manifest name from the plugin's Resources prefix, resourceName and extension,
        /// so "abc" with the default extension looks up "...Resources.abc.txt"; the lookup gives
        /// null when no such resource exists.
        /// </summary>
        public static Stream ProvideResourceStream(string resourceName, string extension = "txt")
        {
            return typeof(Utils).Assembly.GetManifestResourceStream($"WELBETOR.Plugins.PointCloud.Resources.{resourceName}.{extension}");
        }

        /// <summary>
        /// Scales to unit length. Null input, or a length below 1e-10, falls back to the X axis
        /// instead of dividing by zero. Example: (3, 4, 0) has length 5 and becomes (0.6, 0.8, 0).
        /// </summary>
        internal static Direction NormalizeDirection(Direction dir)
        {
            if (dir == null)
                return new Direction(1, 0, 0);

            double length = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            if (length < 1e-10)
                return new Direction(1, 0, 0);

            return new Direction(dir.X / length, dir.Y / length, dir.Z / length);
        }

        /// <summary>
        /// A missing directory counts as empty, but a directory whose listing throws counts as not
        /// empty, which makes the conversion reject it.
        /// </summary>
        internal static bool IsDirectoryEmpty(string path)
        {
            if (!Directory.Exists(path))
                return true;

            try
            {
                if (Directory.GetFiles(path).Length > 0)
                    return false;

                if (Directory.GetDirectories(path).Length > 0)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens a tree: files from sourceFolder and all its subfolders land directly in
        /// destinationFolder, and the emptied subfolders stay behind for RemoveEmptySubfolders.
        /// </summary>
        internal static void MoveFilesFromFolderToFolder(string sourceFolder, string destinationFolder)
        {
            if (!Directory.Exists(sourceFolder))
                return;

            if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

            string[] files = Directory.GetFiles(sourceFolder);
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string destinationFile = Path.Combine(destinationFolder, fileName);

                // On a name clash a suffix is tried until one is free, starting again at 1 for
                // each file: if a.txt and a_1.txt exist, the file lands as a_2.txt.
                int counter = 1;
                while (File.Exists(destinationFile))
                {
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string ext = Path.GetExtension(fileName);
                    destinationFile = Path.Combine(destinationFolder, $"{nameWithoutExt}_{counter}{ext}");
                    counter++;
                }

                File.Move(file, destinationFile);
            }

            // Subfolders are handled after the top-level files, so top-level files keep their
            // names and nested duplicates get the suffixes.
            string[] subdirs = Directory.GetDirectories(sourceFolder);
            foreach (string subdir in subdirs)
            {
                MoveFilesFromFolderToFolder(subdir, destinationFolder);
            }
        }

        /// <summary>
        /// Works depth-first: children are pruned before their parent is tested, so a chain of
        /// otherwise empty folders, including folder itself, is removed. Errors are swallowed and
        /// leave that folder in place.
        /// </summary>
        internal static void RemoveEmptySubfolders(string folder)
        {
            if (!Directory.Exists(folder))
                return;

            string[] subdirs = Directory.GetDirectories(folder);
            foreach (string subdir in subdirs)
            {
                RemoveEmptySubfolders(subdir);
            }

            try
            {
                if (Directory.GetFiles(folder).Length == 0 && Directory.GetDirectories(folder).Length == 0)
                {
                    Directory.Delete(folder);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first name that is not an existing directory, appending a counter with no
        /// separator: for Scan it tries Scan, Scan1, Scan2 and so on. An existing file with that
        /// name does not count.
        /// </summary>
        internal static string FindUniquePath(string i_folder, string i_name)
        {
            string path = Path.Combine(i_folder, i_name);
            uint index = 1;

            while (Directory.Exists(path))
            {
                path = Path.Combine(i_folder, i_name + index);
                ++index;
            }
            return path;
        }

        /// <summary>
        /// Returns the chosen output folder after a successful conversion. It returns null on empty
        /// input, on cancel, on a non-empty chosen folder, or on a conversion error, which is shown
        /// to the user.
        /// </summary>
        internal static string ConvertPointCloudsToQbitec(Document targetDoc, string selectedFile)
        {
            if (targetDoc is null || string.IsNullOrWhiteSpace(selectedFile))
                return null;

            string savedFilePath = targetDoc.FilePath;
            // An unsaved document has no FilePath, so the working directory becomes the parent
            // folder.
            string currentPath = string.IsNullOrWhiteSpace(savedFilePath) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(savedFilePath);
            string pcName = Path.GetFileNameWithoutExtension(selectedFile);
            string temporaryFolder = FindUniquePath(currentPath, pcName);

            // The placeholder folder, named after the point cloud, is created first so the picker
            // can open on it and the user can just confirm it.
            Directory.CreateDirectory(temporaryFolder);
            var folderDlg = new CommonOpenFileDialog()
            {
                IsFolderPicker = true,
                InitialDirectory = temporaryFolder,
                Title = Properties.Resources.IDS_Dialog_SelectOrConfirmOutputFolder,
            };
            if (folderDlg.ShowDialog() == CommonFileDialogResult.Ok)
            {
                string outputFolderPath = folderDlg.FileName;
                // A non-empty target is refused, and the placeholder is removed only if nothing
                // was put into it.
                if (!IsDirectoryEmpty(outputFolderPath))
                {
                    AlertUtils.ShowError(targetDoc, string.Format(Properties.Resources.IDS_Error_SelectedFolderNotEmptyFormat, outputFolderPath));
                    if (IsDirectoryEmpty(temporaryFolder))
                        Directory.Delete(temporaryFolder);
                    return null;
                }

                // Comparison ignores case because Windows paths do; the placeholder is removed
                // only when another folder was chosen, and kept when the user made that folder
                // inside it.
                if (string.Compare(outputFolderPath, temporaryFolder, true) != 0)
                {
                    if (IsDirectoryEmpty(temporaryFolder))
                        Directory.Delete(temporaryFolder);
                    Directory.CreateDirectory(outputFolderPath);
                }

                // Conversion works in two unique subfolders of the chosen folder; outputFolder is
                // only named here and is passed to Session.Convert.
                string processingFolder = FindUniquePath(outputFolderPath, Properties.Resources.IDS_Folder_Processing);
                Directory.CreateDirectory(processingFolder);

                string outputFolder = FindUniquePath(outputFolderPath, Properties.Resources.IDS_Folder_Qbitec);
                string convertResult = ProgressWrapper.ExecuteWithProgress(() => Session.Convert(selectedFile, processingFolder, outputFolder), null, Properties.Resources.IDS_Progress_ConvertingPointCloud, 100);

                // An empty or whitespace result means success; any other text is shown as the
                // error message.
                if (string.IsNullOrWhiteSpace(convertResult))
                {
                    // Produced files are lifted from the output subfolder into the chosen folder,
                    // then any empty leftovers of both subfolders are deleted.
                    MoveFilesFromFolderToFolder(outputFolder, outputFolderPath);
                    RemoveEmptySubfolders(outputFolder);
                    RemoveEmptySubfolders(processingFolder);

                    return outputFolderPath;
                }
                else
                {
                    AlertUtils.ShowError(targetDoc, convertResult);
                    return null;
                }
            }
            // Reached when the picker is cancelled, and the placeholder is removed.
            Directory.Delete(temporaryFolder);
            return null;
        }
    }
}
