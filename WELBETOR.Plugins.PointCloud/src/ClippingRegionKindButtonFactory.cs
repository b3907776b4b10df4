/*
 * Builds the toolbar of 24x24 icon buttons for creating clipping regions, one button per kind.
 * Each button gets a tooltip from ClippingRegionTypeNames and a ClippingRegionMenuTag that tells
 * the shared click handler which kind was chosen and whether it is for an operand. Kinds are laid
 * out in groups divided by thin separators. Kinds in HiddenToolbarKinds are skipped, and a group
 * whose kinds are all hidden loses its separator too. The union, intersection and inverted kinds
 * are added only when not building for an operand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ClippingRegionKindButtonFactory
    {
        /// <summary>
        /// Kinds filtered out of every toolbar group. IsKindVisibleOnToolbar exposes the same check
        /// to other code.
        /// </summary>
        private static readonly ClippingRegionKind[] HiddenToolbarKinds =
        {
            ClippingRegionKind.RectangularClippingRegion,
            ClippingRegionKind.PolygonalClippingRegion
        };

        public static void PopulateGroupedButtons(Panel panel, bool forOperand, RoutedEventHandler clickHandler)
        {
            // Clearing first means a repeated call rebuilds the panel instead of appending
            // duplicate buttons.
            panel.Children.Clear();

            AppendGroup(panel, forOperand, clickHandler,
                ClippingRegionKind.BoundingBoxClippingRegion,
                ClippingRegionKind.SphericalClippingRegion,
                ClippingRegionKind.FiniteCylindricalClippingRegion);
            // With Rectangular and Polygonal hidden, only Circular remains in this group, so one
            // separator and one button are added. If all three were hidden, the separator would be
            // skipped as well, which avoids two separators side by side.
            AppendGroupWithLeadingSeparator(panel, forOperand, clickHandler,
                ClippingRegionKind.RectangularClippingRegion,
                ClippingRegionKind.CircularClippingRegion,
                ClippingRegionKind.PolygonalClippingRegion);
            // When building for an operand, the union, intersection and inverted kinds, and the
            // separator before them, are left out.
            if (!forOperand)
            {
                AppendSeparator(panel);
                AppendGroup(panel, forOperand, clickHandler,
                    ClippingRegionKind.UnionClippingRegion,
                    ClippingRegionKind.IntersectionClippingRegion,
                    ClippingRegionKind.InvertedClippingRegion);
            }
        }

        internal static bool IsKindVisibleOnToolbar(ClippingRegionKind kind)
            => IsToolbarKindVisible(kind);

        private static bool IsToolbarKindVisible(ClippingRegionKind kind)
        {
            foreach (var hidden in HiddenToolbarKinds)
            {
                if (hidden == kind)
                    return false;
            }
            return true;
        }

        private static void AppendGroupWithLeadingSeparator(
            Panel panel,
            bool forOperand,
            RoutedEventHandler clickHandler,
            params ClippingRegionKind[] kinds)
        {
            // The separator is added only if at least one kind in the group will produce a button.
            if (!HasVisibleToolbarKind(kinds))
                return;

            AppendSeparator(panel);
            AppendGroup(panel, forOperand, clickHandler, kinds);
        }

        private static bool HasVisibleToolbarKind(ClippingRegionKind[] kinds)
        {
            foreach (var kind in kinds)
            {
                if (IsToolbarKindVisible(kind))
                    return true;
            }

            return false;
        }

        private static void AppendGroup(
            Panel panel,
            bool forOperand,
            RoutedEventHandler clickHandler,
            params ClippingRegionKind[] kinds)
        {
            foreach (var kind in kinds)
            {
                if (!IsToolbarKindVisible(kind))
                {
                    continue;
                }

                panel.Children.Add(CreateButton(kind, forOperand, clickHandler));
            }
        }

        private static void AppendSeparator(Panel panel)
        {
            // A vertical 1x18 line in the system dark control colour, centred against the buttons.
            panel.Children.Add(new Border
            {
                Width = 1,
                Height = 18,
                Margin = new Thickness(6, 2, 6, 2),
                Background = SystemColors.ControlDarkBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        /// <summary>
        /// No visibility filter is applied here, so a hidden kind still gets a button when this
        /// method is called directly.
        /// </summary>
        public static Button CreateButton(ClippingRegionKind kind, bool forOperand, RoutedEventHandler clickHandler)
        {
            ImageSource icon = ClippingRegionIcons.GetIconForKind(kind);

            var button = new Button
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 2, 0),
                ToolTip = ClippingRegionTypeNames.GetDisplayName(kind),
                Tag = new ClippingRegionMenuTag { Kind = kind, ForOperand = forOperand },
                Content = new Image { Source = icon, Width = 16, Height = 16, Stretch = Stretch.Uniform }
            };
            // A null handler is accepted and leaves Click unsubscribed. The icon may also be null,
            // which gives an empty image.
            if (clickHandler != null)
                button.Click += clickHandler;
            return button;
        }
    }
}
