/*
 * Sets up the projection command's properties panel with a caption and an OK/Cancel header. Apply
 * is disabled while OK and Cancel are enabled, and presses of those buttons are handled by the
 * command that created the panel.
 */
using WelbeTor.Command;
using System.Windows.Controls;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    internal class ProjectionPropertiesWindow : PropertiesWindow
    {
        /// <summary>Команда, к которой привязана панель значений</summary>
        public ProjectionCommand Command { get; private set; }

        public ProjectionPropertiesWindow(ProjectionCommand i_command)
        {
            Command = i_command;

            Caption = Resources.IDS_ProjectionProperties;
            PropertiesHeaderType = HeaderType.OkCancel;

            EnableHeaderButton(PropertiesWindowHeaderButton.Apply, false); 
            EnableHeaderButton(PropertiesWindowHeaderButton.Ok, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);
        }
    }
}
