/*
 * Asks for a single URL: the box starts with the given text, and OK or Cancel sets DialogResult
 * and closes the window. Afterwards the caller reads Url, which has surrounding whitespace
 * trimmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Диалог ввода / редактирования HTTP-ссылки.
    /// </summary>
    public partial class HttpEditDialog : Window
    {
        internal string Url => UrlBox.Text.Trim();

        internal HttpEditDialog(string initialUrl = "https://")
        {
            InitializeComponent();
            UrlBox.Text = initialUrl;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
