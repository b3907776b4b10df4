/*
 * Stores two per-user preferences, a yes/no mode flag and a plane-fit method, each as a small text
 * file under the local application data folder. Loaders return false or CrossProductPairs when the
 * file is missing, empty, unreadable or holds an unrecognised value. Savers create the folder
 * first and ignore any failure. The paired Load and Save methods share one file path and one text
 * format, so a value written by a saver is read back by the matching loader.
 */
using System;
using System.Globalization;
using System.IO;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class CreatePlanesPreferences
    {
        /// <summary>
        /// The path is rebuilt on every access from the current user's local application data
        /// folder, so each user on a machine keeps separate settings.
        /// </summary>
        private static string PreferenceFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELBETOR",
                "PointCloud",
                "create_planes_at_several_points.txt");

        private static string FitMethodFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WELBETOR",
                "PointCloud",
                "several_points_plane_fit_method.txt");

        internal static bool LoadAtSeveralPointsMode()
        {
            try
            {
                string path = PreferenceFilePath;
                if (!File.Exists(path))
                    return false;
                string s = File.ReadAllText(path).Trim();
                if (string.IsNullOrEmpty(s))
                    return false;
                // Only "1" or "true" in any letter case counts, after trimming; a file holding "
                // TRUE " loads as true, while "0", "yes" or any other text loads as false.
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        internal static void SaveAtSeveralPointsMode(bool value)
        {
            try
            {
                string path = PreferenceFilePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Writes "1" or "0", which LoadAtSeveralPointsMode reads back; if the folder or
                // file cannot be written, the catch swallows the error and the previous file, if
                // any, stays unchanged.
                File.WriteAllText(path, value ? "1" : "0");
            }
            catch
            {
            }
        }

        internal static SeveralPointsPlaneFitMethod LoadSeveralPointsPlaneFitMethod()
        {
            try
            {
                string path = FitMethodFilePath;
                if (!File.Exists(path))
                    return SeveralPointsPlaneFitMethod.CrossProductPairs;
                string s = File.ReadAllText(path).Trim();
                int v;
                // Parsing uses the invariant culture, and the number must match a defined enum
                // member; a file holding "99" that matches no member falls through to the
                // CrossProductPairs return below.
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) &&
                    Enum.IsDefined(typeof(SeveralPointsPlaneFitMethod), v))
                    return (SeveralPointsPlaneFitMethod)v;
            }
            catch
            {
            }

            return SeveralPointsPlaneFitMethod.CrossProductPairs;
        }

        internal static void SaveSeveralPointsPlaneFitMethod(SeveralPointsPlaneFitMethod method)
        {
            try
            {
                string path = FitMethodFilePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // The enum is saved as its integer value, not its name, so renaming a member keeps
                // old files readable but renumbering members changes what they load as.
                File.WriteAllText(path, ((int)method).ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }
    }
}
