/*
 * Shows a JSON token as a tree of key/value nodes in a window. The constructor turns the token
 * into a list with one root MetadataNode and binds it to the tree view. Once the window has
 * loaded, every level of the tree is expanded. Each value text box gets a context menu that copies
 * its text to the clipboard.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WELBETOR.Plugins.PointCloud
{
    public partial class MetadataInfoWindow : Window
    {
        public MetadataInfoWindow(string title, JToken metadataToken)
        {
            InitializeComponent();

            Title = title;
            // A null token gives an empty list, so the tree shows nothing.
            MetadataTreeView.ItemsSource = BuildTree(metadataToken);

            Loaded += (sender, args) =>
            {
                // Item containers exist only after layout; without this call, ContainerFromItem
                // would return null and nothing would expand.
                MetadataTreeView.UpdateLayout();
                ExpandAll(MetadataTreeView);
            };
        }

        private static List<MetadataNode> BuildTree(JToken token)
        {
            var root = new List<MetadataNode>();

            if (token == null)
                return root;

            // Every tree has one root labelled "metadata"; for example {"a":[1,2]} gives metadata
            // > a > [0] = 1 and [1] = 2.
            root.Add(CreateNode("metadata", token));
            return root;
        }

        /// <summary>
        /// An object gets a child per property and an array a child per item ("[0]", "[1]", ...);
        /// any other token is a leaf showing its value.
        /// </summary>
        private static MetadataNode CreateNode(string key, JToken token)
        {
            var node = new MetadataNode { Key = key };

            if (token is JObject jsonObject)
            {
                foreach (var property in jsonObject.Properties())
                    node.Children.Add(CreateNode(property.Name, property.Value));
            }
            else if (token is JArray jsonArray)
            {
                for (int i = 0; i < jsonArray.Count; i++)
                    node.Children.Add(CreateNode("[" + i + "]", jsonArray[i]));
            }
            else
            {
                // Objects and arrays keep Value null; only leaves carry text.
                node.Value = token.ToString();
            }

            return node;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ValueTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // The menu is rebuilt each time it opens and replaces any menu already set on the
                // box.
                var contextMenu = new ContextMenu();
                var copyMenuItem = new MenuItem { Header = "Copy Value" };
                copyMenuItem.Click += (s, args) =>
                {
                    // Empty text is not copied, so the clipboard is left as it was.
                    if (!string.IsNullOrEmpty(textBox.Text))
                        Clipboard.SetText(textBox.Text);
                };
                contextMenu.Items.Add(copyMenuItem);
                textBox.ContextMenu = contextMenu;
            }
        }

        private static void ExpandAll(ItemsControl parent)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container)
                {
                    container.IsExpanded = true;
                    // Laying out the expanded item generates its child containers so the recursion
                    // can find them; items that have no container yet are skipped.
                    container.UpdateLayout();
                    if (container.Items.Count > 0)
                        ExpandAll(container);
                }
            }
        }
    }
}
