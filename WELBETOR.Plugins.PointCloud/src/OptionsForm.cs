/*
 * Builds the options panel for a TransformCommand from three check boxes: bounding box
 * decorations, their diagonals and the coordinate system drawing. Each box starts from the
 * command's current setting. Every change writes the new setting back to the command and then
 * calls OnTransformationSettingsChanged. The diagonals box depends on the bounding box option and
 * is disabled and cleared whenever decorations are off.
 */
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELBETOR.Plugins.PointCloud
{
    internal class OptionsForm : WelbeTor.Command.PropertiesWindowWpfForm
    {
        public TransformCommand Command { get; private set; }

        private CheckBox _showBoundingBoxCheckBox;
        private CheckBox _showDiagonalsCheckBox;
        private CheckBox _drawCSCheckBox;

        public OptionsForm(TransformCommand command)
            : base(CreateControl(command, out CheckBox showBoundingBoxCheckBox, out CheckBox showDiagonalsCheckBox, out CheckBox drawCSCheckBox))
        {
            Command = command;
            _showBoundingBoxCheckBox = showBoundingBoxCheckBox;
            _showDiagonalsCheckBox = showDiagonalsCheckBox;
            _drawCSCheckBox = drawCSCheckBox;
        }

        private static UIElement CreateControl(TransformCommand command, out CheckBox showBoundingBoxCheckBox, out CheckBox showDiagonalsCheckBox, out CheckBox drawCSCheckBox)
        {
            showBoundingBoxCheckBox = null;
            showDiagonalsCheckBox = null;
            drawCSCheckBox = null;

            Border controlBorder;
            StackPanel controlPanel;

            controlBorder = new Border
            {
                Background = new SolidColorBrush(SystemColors.WindowColor),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            controlPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10)
            };
            // With a null command all three boxes start checked and enabled, and no handlers are
            // attached, so toggling them does nothing.
            showBoundingBoxCheckBox = new CheckBox
            {
                Content = Plugins.PointCloud.Properties.Resources.IDS_Transform_Options_ShowBoundingBox,
                IsChecked = command?.ShowBoundingBoxDecorations ?? true,
                Margin = new Thickness(0, 0, 0, 10)
            };
            showDiagonalsCheckBox = new CheckBox
            {
                Content = Plugins.PointCloud.Properties.Resources.IDS_Transform_Options_ShowDiagonals,
                IsChecked = command?.ShowBoundingBoxDiagonals ?? true,
                Margin = new Thickness(0, 0, 0, 10),
                IsEnabled = command?.ShowBoundingBoxDecorations ?? true
            };
            // Out parameters cannot be captured by lambdas, so the handlers use this local copy;
            // cb below does the same for the drawing box.
            var diagonalsCheckBox = showDiagonalsCheckBox;
            if (command != null)
            {
                // Handlers are attached after the initial IsChecked values are set, so building
                // the panel does not notify the command.
                showBoundingBoxCheckBox.Checked += (s, e) =>
                {
                    command.ShowBoundingBoxDecorations = true;
                    // Turning decorations back on leaves the diagonals box unchecked, and the user
                    // must check it again.
                    diagonalsCheckBox.IsEnabled = true;
                    command.OnTransformationSettingsChanged();
                };
                showBoundingBoxCheckBox.Unchecked += (s, e) =>
                {
                    command.ShowBoundingBoxDecorations = false;
                    diagonalsCheckBox.IsEnabled = false;
                    // If diagonals were checked, this also raises the diagonals Unchecked handler,
                    // so the command is notified twice.
                    diagonalsCheckBox.IsChecked = false;
                    command.ShowBoundingBoxDiagonals = false;
                    command.OnTransformationSettingsChanged();
                };
                diagonalsCheckBox.Checked += (s, e) =>
                {
                    command.ShowBoundingBoxDiagonals = true;
                    command.OnTransformationSettingsChanged();
                };
                diagonalsCheckBox.Unchecked += (s, e) =>
                {
                    command.ShowBoundingBoxDiagonals = false;
                    command.OnTransformationSettingsChanged();
                };
            }
            drawCSCheckBox = new CheckBox
            {
                Content = Plugins.PointCloud.Properties.Resources.IDS_Transform_Options_DrawCS,
                IsChecked = command?.DrawCS ?? true,
                Margin = new Thickness(0, 0, 0, 10)
            };
            var cb = drawCSCheckBox;
            if (command != null)
            {
                cb.Checked += (s, e) =>
                {
                    command.DrawCS = true;
                    command.OnTransformationSettingsChanged();
                };
                cb.Unchecked += (s, e) =>
                {
                    command.DrawCS = false;
                    command.OnTransformationSettingsChanged();
                };
            }

            // The boxes are stacked top to bottom in this order inside a bordered vertical panel
            // with the window background colour.
            controlPanel.Children.Add(showBoundingBoxCheckBox);
            controlPanel.Children.Add(showDiagonalsCheckBox);
            controlPanel.Children.Add(drawCSCheckBox);
            controlBorder.Child = controlPanel;

            return controlBorder;
        }
    }
}
