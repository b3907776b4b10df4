/*
 * Builds context-menu entries for creating clipping regions. Each kind item carries a display
 * name, an optional 16x16 icon and a ClippingRegionMenuTag for the shared click handler, and group
 * items nest such items under a header.
 */
using System.Windows;
using System.Windows.Controls;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ClippingRegionMenuFactory
    {
        public static MenuItem CreateKindMenuItem(
            ClippingRegionKind kind,
            RoutedEventHandler clickHandler,
            bool forOperand)
        {
            var item = new MenuItem
            {
                Header = ClippingRegionTypeNames.GetDisplayName(kind),
                Tag = new ClippingRegionMenuTag { Kind = kind, ForOperand = forOperand }
            };
            var icon = ClippingRegionIcons.GetIconForKind(kind);
            // The icon stays unset when the kind has no icon resource or the conversion failed.
            if (icon != null)
            {
                item.Icon = new Image { Source = icon, Width = 16, Height = 16 };
            }
            if (clickHandler != null)
                item.Click += clickHandler;
            return item;
        }

        public static MenuItem CreateGroupMenuItem(string header, params MenuItem[] children)
        {
            var parent = new MenuItem { Header = header };
            foreach (var child in children)
                parent.Items.Add(child);
            return parent;
        }
    }
}
