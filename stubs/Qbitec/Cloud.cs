// Stand-in for the native point-cloud engine (Qbitec), not the engine itself: see the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Qbitec
{
    /// <summary>
    /// A loaded point cloud. A source is a folder, or an http(s) URL serving the same two files:
    /// metadata.json, a JSON object with "name" and optional display defaults "pointSize",
    /// "maxPointSize", "brightness", "contrast" and a reference position "reference": [x, y, z]
    /// in metres; and points.txt, one point a line: "x y z" in metres, then optionally "r g b"
    /// (0-255) and a class code (3, 4, 6 or 7 numbers, the same count on every line; blank lines
    /// and lines starting with '#' are skipped).
    /// </summary>
    public sealed class Cloud
    {
        public const string MetadataFile = "metadata.json";
        public const string PointsFile = "points.txt";

        // Display colours of class codes 0-18 (LAS meaning: unclassified, ground, vegetation,
        // building, noise, water, rail, road, wires, tower, bridge deck...), repeated above 18.
        private static readonly int[] ClassPalette =
        {
            0xA0A0A0, 0xC8C8C8, 0x966432, 0x96DC78, 0x3CB43C, 0x146E14, 0xDC3C32, 0xFF00FF, 0xFFFF00, 0x3C78E6,
            0x8C5A3C, 0x787878, 0xFFA500, 0x00C8C8, 0x0064FF, 0x505050, 0xC800C8, 0xB4B4FF, 0xFF0000
        };

        private Cloud()
        {
        }

        public string Name { get; private set; }

        public float PointSize { get; private set; } = 2f;

        public float MaxPointSize { get; private set; } = 10f;

        public float Brightness { get; private set; }

        public float Contrast { get; private set; } = 1f;

        /// <summary>The reference position in metres, or null when the metadata has none.</summary>
        public double[] Reference { get; private set; }

        /// <summary>x, y, z of each point in metres.</summary>
        public float[] Positions { get; private set; }

        /// <summary>r, g, b of each point, or null.</summary>
        public byte[] Colors { get; private set; }

        /// <summary>Class code of each point, or null.</summary>
        public byte[] Classes { get; private set; }

        public int Count => Positions.Length / 3;

        public float[] Minimum { get; } = new float[3];

        public float[] Maximum { get; } = new float[3];

        /// <summary>Null when the folder does not hold a readable point cloud.</summary>
        public static Cloud OpenFolder(string folder)
        {
            try
            {
                return Parse(File.ReadAllText(Path.Combine(folder, MetadataFile)), File.ReadLines(Path.Combine(folder, PointsFile)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Null when the URL is not http(s) or does not serve a readable point cloud.</summary>
        public static Cloud OpenUrl(string url)
        {
            try
            {
                using (WebClient client = OpenClient(url))
                {
                    string metadata = client.DownloadString(MetadataFile);
                    return Parse(metadata, client.DownloadString(PointsFile).Split('\n'));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>A client whose relative addresses resolve inside the http(s) location.</summary>
        internal static WebClient OpenClient(string url)
        {
            Uri uri = new Uri(url.TrimEnd('/') + "/");
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Only http and https locations are supported.", "url");
            }

            return new WebClient { BaseAddress = uri.AbsoluteUri, Encoding = Encoding.UTF8 };
        }

        /// <summary>Reads the metadata object; throws when it is not JSON with a "name" string.</summary>
        internal static JObject ReadMetadata(string json)
        {
            JObject metadata = JObject.Parse(json);
            if (metadata.Value<string>("name") == null)
            {
                throw new InvalidDataException("metadata.json has no \"name\".");
            }

            return metadata;
        }

        /// <summary>
        /// Parses the point lines, calling add with each line and its numbers. Returns null, or an
        /// error text naming the first bad line.
        /// </summary>
        internal static string ReadPoints(IEnumerable<string> lines, Action<string, double[]> add)
        {
            int number = 0;
            int columns = 0;
            foreach (string raw in lines)
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 && parts.Length != 4 && parts.Length != 6 && parts.Length != 7)
                {
                    return "line " + number + ": expected x y z, optionally r g b and a class code.";
                }

                if (columns != 0 && parts.Length != columns)
                {
                    return "line " + number + ": every line must have the same number of values.";
                }

                columns = parts.Length;
                double[] values = new double[columns];
                for (int i = 0; i < columns; i++)
                {
                    bool isByte = i >= 3;
                    if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                        || (isByte && (values[i] < 0 || values[i] > 255 || values[i] != Math.Floor(values[i]))))
                    {
                        return "line " + number + ": '" + parts[i] + "' is not " + (isByte ? "a whole number from 0 to 255." : "a number.");
                    }
                }

                add(line, values);
            }

            return columns == 0 ? "the file holds no points." : null;
        }

        /// <summary>Number of points per class code, in code order; empty without classes.</summary>
        public SortedDictionary<int, long> CountClasses()
        {
            SortedDictionary<int, long> counts = new SortedDictionary<int, long>();
            if (Classes != null)
            {
                foreach (byte code in Classes)
                {
                    counts.TryGetValue(code, out long count);
                    counts[code] = count + 1;
                }
            }

            return counts;
        }

        /// <summary>Display colour of a class code as 0xRRGGBB.</summary>
        public static int ClassColor(int code)
        {
            return ClassPalette[Math.Abs(code) % ClassPalette.Length];
        }

        private static Cloud Parse(string metadataJson, IEnumerable<string> lines)
        {
            JObject metadata = ReadMetadata(metadataJson);
            Cloud cloud = new Cloud { Name = metadata.Value<string>("name") };
            cloud.PointSize = metadata.Value<float?>("pointSize") ?? cloud.PointSize;
            cloud.MaxPointSize = metadata.Value<float?>("maxPointSize") ?? cloud.MaxPointSize;
            cloud.Brightness = metadata.Value<float?>("brightness") ?? cloud.Brightness;
            cloud.Contrast = metadata.Value<float?>("contrast") ?? cloud.Contrast;
            if (metadata["reference"] is JArray reference && reference.Count == 3)
            {
                cloud.Reference = reference.ToObject<double[]>();
            }

            List<float> positions = new List<float>();
            List<byte> colors = new List<byte>();
            List<byte> classes = new List<byte>();
            string error = ReadPoints(lines, (line, values) =>
            {
                for (int i = 0; i < 3; i++)
                {
                    positions.Add((float)values[i]);
                }

                for (int i = 3; i < 6 && values.Length >= 6; i++)
                {
                    colors.Add((byte)values[i]);
                }

                if (values.Length == 4 || values.Length == 7)
                {
                    classes.Add((byte)values[values.Length - 1]);
                }
            });
            if (error != null)
            {
                throw new InvalidDataException(error);
            }

            cloud.Positions = positions.ToArray();
            cloud.Colors = colors.Count > 0 ? colors.ToArray() : null;
            cloud.Classes = classes.Count > 0 ? classes.ToArray() : null;
            for (int axis = 0; axis < 3; axis++)
            {
                cloud.Minimum[axis] = float.MaxValue;
                cloud.Maximum[axis] = float.MinValue;
                for (int i = axis; i < cloud.Positions.Length; i += 3)
                {
                    cloud.Minimum[axis] = Math.Min(cloud.Minimum[axis], cloud.Positions[i]);
                    cloud.Maximum[axis] = Math.Max(cloud.Maximum[axis], cloud.Positions[i]);
                }
            }

            return cloud;
        }
    }
}
