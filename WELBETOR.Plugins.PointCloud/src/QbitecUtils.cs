/*
 * Reads the "name" value from metadata.json in a point-cloud folder, returning null when the
 * folder is blank, when the file is missing, or when reading or parsing fails.
 */
using System;
using System.IO;
using WelbeTor.Plugins.PointCloud;
using Newtonsoft.Json.Linq;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class QbitecUtils
    {
        internal static string GetNameFromMetadataInfo(string pointCloudFolder)
        {
            if (string.IsNullOrWhiteSpace(pointCloudFolder))
                return null;
            var path = Path.Combine(pointCloudFolder, "metadata.json");
            if (!File.Exists(path))
                return null;
            try
            {
                var json = File.ReadAllText(path);
                JToken jToken = JToken.Parse(json);
                // A missing "name" key also yields null, through the null-conditional.
                return jToken["name"]?.Value<string>();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
