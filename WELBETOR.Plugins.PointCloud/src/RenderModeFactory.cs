/*
 * Builds a list of the five standard render modes, each made by a RenderMode factory method and
 * labelled with a resource string.
 */
using System.Collections.Generic;
using WelbeTor.Plugins.PointCloud;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Factory for render modes.
    /// </summary>
    internal static class RenderModeFactory
    {
        /// <summary>
        /// Create list of standard modes.
        /// </summary>
        /// <returns>List of render modes.</returns>
        public static List<RenderMode> GetStandardModes()
        {
            // Each call returns a new list, so one caller can change it without affecting other
            // callers; entries keep the order shown.
            return new List<RenderMode>()
            {
                RenderMode.CreateColor(Resources.IDS_ColorMode),
                RenderMode.CreateTomographicDark(Resources.IDS_TomographicDark),
                RenderMode.CreateTomographicBright(Resources.IDS_TomographicBright),
                RenderMode.CreateColorizeByNormal(Resources.IDS_ColorizeByNormal),
                RenderMode.CreateColorizeByClassification(Resources.IDS_ColorizeByClassification)
            };
        }
    }
}
