/*
 * Edits a point cloud object's settings bound through DataContext. When a numeric text box loses
 * focus its value is clamped into range and written both to the bound data and back to the box.
 * The path box can be filled by picking a folder or by converting a chosen point cloud file, and
 * conversion needs Document to be set first. OK and Cancel only set DialogResult; the caller reads
 * FolderPath and the bound data afterwards.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WELBETOR.Plugins.PointCloud.Properties;
using forms = System.Windows.Forms;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Логика взаимодействия для PointCloudPropertiesDialog.xaml
    /// </summary>
    public partial class PointCloudPropertiesDialog : Window
    {
        public string ObjectName { get; set; }
        /// <summary>
        /// The folder or link shown in the path box, so a folder chosen or converted there is read
        /// back.
        /// </summary>
        public string FolderPath
        {
            get => FolderPathTextBox.Text;
            set => FolderPathTextBox.Text = value;
        }
        /// <summary>
        /// Needed by the conversion button; while it is null, that button does nothing.
        /// </summary>
        public WelbeTor.Model.Document Document { get; set; }

        /// <summary>
        /// Leaves DataContext unset, so every LostFocus clamp returns without change until a caller
        /// assigns a PointCloudObjectData.
        /// </summary>
        public PointCloudPropertiesDialog()
        {
            this.InitializeComponent();
            LoadButtonIcons();
        }

        public PointCloudPropertiesDialog(PointCloudObjectData data)
        {
            this.InitializeComponent();
            // The text boxes bind to this object, and the clamp handlers read and write it through
            // DataContextAsData.
            DataContext = data;
            LoadButtonIcons();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult on a window shown with ShowDialog also closes it, so no
            // Close call is needed.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void PointSizeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The upper bound comes from the bound data; the 0.0 fallback is never used for
            // clamping, because ClampValue returns when there is no data.
            ClampValue(
                data => data.PointSize,
                (data, value) => data.PointSize = value,
                 0.0,
                 DataContextAsData?.MaxPointSize ?? 0.0,
                PointSizeTextBox
            );
        }
        private void BrightnessTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ClampValue(
                data => data.Brightness,
                (data, value) => data.Brightness = value,
                Constants.MinBrightness,
                Constants.MaxBrightness,
                BrightnessTextBox
            );
        }
        private void ContrastTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ClampValue(
                data => data.Contrast,
                (data, value) => data.Contrast = value,
                Constants.MinContrast,
                Constants.MaxContrast,
                ContrastTextBox
            );
        }
        private void TransparencyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            ClampValue(
                data => data.Transparency,
                (data, value) => data.Transparency = value,
                Constants.MinTransparency,
                Constants.MaxTransparency,
                TransparencyTextBox
            );
        }
        private void XRayContrastTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Example: typing 150 leaves 100 in both the box and XRayContrast, while unparsable
            // text restores the current XRayContrast, clamped.
            ClampValue(
                data => data.XRayContrast,
                (data, value) => data.XRayContrast = value,
                0.0,
                100.0,
                XRayContrastTextBox
            );
        }

        private void SelectQbitecFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                dialog.Title = Properties.Resources.IDS_Dialog_SelectQbitecFolder;

                string path = FolderPathTextBox.Text;
                // An initial folder is set only for an existing directory, so a link or a stale
                // path opens the picker at its default location.
                if (!string.IsNullOrWhiteSpace(path) && System.IO.Directory.Exists(path))
                    dialog.InitialDirectory = path;

                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    FolderPathTextBox.Text = dialog.FileName;
                }
            }
        }

        private void ConvertPointCloudButton_Click(object sender, RoutedEventArgs e)
        {
            if (Document == null)
                return;

            forms.OpenFileDialog dialog = new forms.OpenFileDialog()
            {
                Filter = Properties.Resources.IDS_OpenFileDialog_Filter,
                Multiselect = false,
                InitialDirectory = GetDefaultBrowseDirectory()
            };

            if (dialog.ShowDialog() == forms.DialogResult.OK)
            {
                // Returns the folder produced by the conversion; a null or blank result leaves the
                // path box unchanged.
                string resultFolderPath = Utils.ConvertPointCloudsToQbitec(Document, dialog.FileName);
                if (!string.IsNullOrWhiteSpace(resultFolderPath))
                    FolderPathTextBox.Text = resultFolderPath;
            }
        }

        /// <summary>
        /// Picks where the file dialog opens: the working directory for an empty box, the box's
        /// folder if it exists, else its parent if that exists, else the working directory.
        /// Example: a path naming a removed subfolder of an existing folder opens that existing
        /// parent.
        /// </summary>
        private string GetDefaultBrowseDirectory()
        {
            string currentFolder = FolderPathTextBox.Text;
            if (string.IsNullOrWhiteSpace(currentFolder))
                return System.IO.Directory.GetCurrentDirectory();
            else if (System.IO.Directory.Exists(currentFolder))
                return currentFolder;

            string parentFolder = System.IO.Path.GetDirectoryName(currentFolder);
            if (!string.IsNullOrWhiteSpace(parentFolder) && System.IO.Directory.Exists(parentFolder))
                return parentFolder;

            return System.IO.Directory.GetCurrentDirectory();
        }

        private PointCloudObjectData DataContextAsData
        {
            // Null when DataContext is unset or holds another type.
            get => DataContext as PointCloudObjectData;
        }
        private void LoadButtonIcons()
        {
            // Any failure while loading icons is swallowed, so the dialog still opens, only with
            // buttons lacking pictures.
            try
            {
                SetButtonIcon(SelectQbitecFolderButtonIcon, Properties.Resources.IDI_RibbonOpen);
                SetButtonIcon(ConvertPointCloudButtonIcon, Properties.Resources.IDI_RibbonConvert);
            }
            catch
            {
            }
        }

        private static void SetButtonIcon(Image target, System.Drawing.Icon icon)
        {
            if (target == null || icon == null)
                return;

            // The GDI icon is saved as PNG, which keeps its transparency, and is then decoded
            // again as a WPF BitmapImage.
            using (System.Drawing.Bitmap bmp = icon.ToBitmap())
            {
                byte[] imageBytes;
                using (MemoryStream stream = new MemoryStream())
                {
                    bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    imageBytes = stream.ToArray();
                }

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(imageBytes);
                // OnLoad decodes the whole stream during EndInit, so the image no longer relies on
                // the stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the image immutable and usable from other threads.
                image.Freeze();

                target.Source = image;
            }
        }

        private void ClampValue(
            Func<PointCloudObjectData, double> getter,
            Action<PointCloudObjectData, double> setter,
            double min,
            double max,
            TextBox textBox)
        {
            PointCloudObjectData data = DataContextAsData;
            if (data == null || textBox == null)
                return;

            double currentVal;
            // Parsing uses the current culture, the same one used to write the value back below,
            // so the culture's decimal separator is accepted.
            if (!double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out currentVal))
                currentVal = getter(data);

            // Values already inside the range pass unchanged, but the box is still rewritten,
            // which normalises its text to the culture's number format.
            if (currentVal < min)
                currentVal = min;
            if (currentVal > max)
                currentVal = max;

            setter(data, currentVal);
            textBox.Text = currentVal.ToString(CultureInfo.CurrentCulture);
        }
    }
}
