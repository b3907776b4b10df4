using System;
using System.Collections.Generic;
using System.Linq;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// One classification class of a point cloud: its class code, colour and number of points.
    /// </summary>
    public class PointClassInfo
    {
        public int Index { get; set; }

        public byte Red { get; set; }

        public byte Green { get; set; }

        public byte Blue { get; set; }

        public long Count { get; set; }
    }

    /// <summary>
    /// The classes of a point cloud.
    /// </summary>
    public class ClassificationCatalog
    {
        public bool HasClassification { get; set; }

        public List<PointClassInfo> Classes { get; set; }

        /// <summary>
        /// The classes of the point cloud in folder; empty for null or an unreadable folder.
        /// </summary>
        public static ClassificationCatalog LoadFolder(string folder)
        {
            return Load(folder == null ? null : () => Qbitec.Cloud.OpenFolder(folder));
        }

        /// <summary>
        /// The classes of the point cloud at an http(s) link; empty when it cannot be read.
        /// </summary>
        public static ClassificationCatalog LoadUrl(string url)
        {
            return Load(url == null ? null : () => Qbitec.Cloud.OpenUrl(url));
        }

        /// <summary>
        /// Hides the given class codes in the render; when classes is given, only codes among
        /// them are hidden.
        /// </summary>
        public static void Apply(RenderWrapper render, IEnumerable<PointClassInfo> classes, IEnumerable<int> hiddenClassIndices)
        {
            if (render == null)
            {
                return;
            }

            IEnumerable<int> hidden = hiddenClassIndices ?? Enumerable.Empty<int>();
            if (classes != null)
            {
                HashSet<int> known = new HashSet<int>(classes.Where(info => info != null).Select(info => info.Index));
                hidden = hidden.Where(known.Contains);
            }

            render.Native.SetHiddenClasses(hidden);
        }

        private static ClassificationCatalog Load(Func<Qbitec.Cloud> open)
        {
            ClassificationCatalog catalog = BridgeUtils.CreateClassificationCatalog();
            try
            {
                Qbitec.Cloud cloud = open?.Invoke();
                if (cloud != null)
                {
                    foreach (KeyValuePair<int, long> entry in cloud.CountClasses())
                    {
                        int color = Qbitec.Cloud.ClassColor(entry.Key);
                        catalog.Classes.Add(new PointClassInfo
                        {
                            Index = entry.Key,
                            Red = (byte)(color >> 16),
                            Green = (byte)(color >> 8),
                            Blue = (byte)color,
                            Count = entry.Value
                        });
                    }

                    catalog.HasClassification = catalog.Classes.Count > 0;
                }
            }
            catch (Exception)
            {
                BridgeUtils.ClearClassificationCatalog(catalog);
            }

            return catalog;
        }
    }
}
