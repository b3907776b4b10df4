/*
 * Plain data holder that pairs a region name with a separate display string for one combo entry.
 * Both properties can be set freely, and the class has no behaviour or validation of its own.
 */
using WelbeTor.Common;
using WelbeTor.Common.Extensions;
using WelbeTor.Geometry;
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using WelbeTor.Utilities.Base;
using WelbeTor.Utilities.Native;
using WelbeTor.Utilities.UI;
using WelbeTor.Command;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using Screen = System.Windows.Forms.Screen;
using Icons = WelbeTor.Common.Icons;

namespace WELBETOR.Plugins.PointCloud
{
    internal sealed class ActiveRegionComboItem
    {
        public string RegionName { get; set; }
        public string DisplayName { get; set; }
    }
}
