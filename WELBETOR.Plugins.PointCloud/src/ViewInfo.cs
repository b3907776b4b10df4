/*
 * Holds view settings: a mode string, an index that starts at -1, a list of sections that starts
 * empty, and the active clipping region's name, null by default.
 */
using System.Collections.Generic;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    public class ViewInfo
    {
        #region Public properties
        public string Mode { get; set; }        
        public int Index { get; set; } = -1;
        
        public List<SectionInfo> Sections { get; set; } = new List<SectionInfo>();

        /// <summary>Name of the active clipping region.</summary>
        public string ActiveClippingRegionName { get; set; } = null;
        #endregion
    }
}
