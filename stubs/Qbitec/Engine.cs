// Stand-in for the native point-cloud engine (Qbitec), not the engine itself: see the README.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Qbitec
{
    /// <summary>
    /// The engine session: start, licence, checks of sources and conversion of scan files. Texts
    /// come back as UTF-8 bytes, null meaning none.
    /// </summary>
    public static class Engine
    {
        private static string licenseMessage = "The point-cloud engine session is not started.";

        public static bool IsLicenseValid => false;

        /// <summary>Starts the session and checks the licence, which the stand-in always refuses; null = started.</summary>
        public static byte[] Start()
        {
            licenseMessage = "No licence for the point-cloud engine: this is a stand-in for the engine, and its licence always refuses.";
            return null;
        }

        public static byte[] GetLicenseMessage()
        {
            return Utf8(licenseMessage);
        }

        /// <summary>True when the folder holds metadata.json with a name, and points.txt.</summary>
        public static bool CheckFolder(string folder)
        {
            try
            {
                Cloud.ReadMetadata(File.ReadAllText(Path.Combine(folder, Cloud.MetadataFile)));
                return File.Exists(Path.Combine(folder, Cloud.PointsFile));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when the http(s) location serves metadata.json with a name, and points.txt.</summary>
        public static bool CheckUrl(string url)
        {
            try
            {
                using (WebClient client = Cloud.OpenClient(url))
                {
                    Cloud.ReadMetadata(client.DownloadString(Cloud.MetadataFile));
                    WebRequest request = WebRequest.Create(new Uri(new Uri(client.BaseAddress), Cloud.PointsFile));
                    request.Method = "HEAD";
                    request.GetResponse().Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a plain points file (.txt or .xyz, the points file format) into a point-cloud
        /// folder at outputFolder, which is created; the points are checked in processingFolder
        /// first. Returns null, or an error text. Keeps no shared state, so it may run on any thread.
        /// </summary>
        public static byte[] Convert(string inputFile, string processingFolder, string outputFolder)
        {
            string extension = Path.GetExtension(inputFile ?? string.Empty).ToLowerInvariant();
            if (extension != ".txt" && extension != ".xyz")
            {
                return Utf8("Cannot convert '" + Path.GetFileName(inputFile) + "': the point-cloud engine stand-in converts plain points files (.txt, .xyz) only.");
            }

            try
            {
                Directory.CreateDirectory(processingFolder);
                string scratch = Path.Combine(processingFolder, Cloud.PointsFile);
                string error;
                using (StreamWriter writer = new StreamWriter(scratch))
                {
                    error = Cloud.ReadPoints(File.ReadLines(inputFile), (line, values) => writer.WriteLine(line));
                }

                if (error != null)
                {
                    File.Delete(scratch);
                    return Utf8(Path.GetFileName(inputFile) + ", " + error);
                }

                Directory.CreateDirectory(outputFolder);
                File.Move(scratch, Path.Combine(outputFolder, Cloud.PointsFile));
                JObject metadata = new JObject { ["name"] = Path.GetFileNameWithoutExtension(inputFile) };
                File.WriteAllText(Path.Combine(outputFolder, Cloud.MetadataFile), metadata.ToString());
                return null;
            }
            catch (Exception ex)
            {
                return Utf8(ex.Message);
            }
        }

        private static byte[] Utf8(string text)
        {
            return text == null ? null : Encoding.UTF8.GetBytes(text);
        }
    }
}
