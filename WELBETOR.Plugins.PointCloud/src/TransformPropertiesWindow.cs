/*
 * Builds the transform side panel and keeps the command and both forms. Object selections made in
 * the transform control are forwarded to the command.
 */
using WelbeTor.Command;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Side panel for a TransformCommand: a transform form followed by an options form, with OK,
    /// Cancel and Help enabled.
    /// </summary>
    internal class TransformPropertiesWindow : PropertiesWindow
    {
        public TransformCommand Command { get; private set; }

        public TransformForm TransformForm { get; private set; }

        public OptionsForm OptionsForm { get; private set; }

        /// <summary>
        /// Null when no transform form has been created.
        /// </summary>
        public TransformControl Control { get => TransformForm?.Control; }

        public TransformPropertiesWindow(TransformCommand i_command)
        {
            Command = i_command;
            Caption = Plugins.PointCloud.Properties.Resources.IDS_TransformProperties;
            PropertiesHeaderType = PropertiesWindow.HeaderType.Full;
            EnableHeaderButton(PropertiesWindowHeaderButton.OK, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Help, true);

            TransformForm = new TransformForm(i_command.Document, i_command.ExternalOperation);
            // Subscribed before the form is appended, so selections made in the panel reach the
            // command.
            TransformForm.Control.SelectedObjectChanged += Control_SelectedObjectChanged;
            AppendWpfForm(TransformForm);

            OptionsForm = new OptionsForm(i_command);
            AppendWpfForm(OptionsForm);
        }

        private void Control_SelectedObjectChanged(object sender, PointCloudObjectItem e)
        {
            // A null item leaves the command's selected object unchanged.
            if (e != null && Command != null)
            {
                Command.SetSelectedObject(e.ExternalOperation);
            }
        }
    }
}
