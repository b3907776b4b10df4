/*
 * Sets up a properties window for a nodes command, with a Nodes-type header, a localized caption
 * and chosen header buttons, and a node list form built from the command's selected points.
 */
using WelbeTor.Command;

namespace WELBETOR.Plugins.PointCloud
{
    class NodesPropertiesWindow : PropertiesWindow
    {
        public NodesCommand Command { get; private set; }
        public NodeListForm NodeListForm { get; private set; }

        public NodesPropertiesWindow(NodesCommand i_command)
        {
            Command = i_command;
            this.Caption = Properties.Resources.IDS_NodesProperties;
            this.PropertiesHeaderType = PropertiesWindow.HeaderType.Nodes;
            this.EnableHeaderButton(PropertiesWindowHeaderButton.ExportNodesButton, false);
            this.EnableHeaderButton(PropertiesWindowHeaderButton.ShowProjectionDefinitionButton, true);
            this.EnableHeaderButton(PropertiesWindowHeaderButton.SettingsButton, true);
            // The form is created from the selected points before AppendWpfForm adds it, so the
            // NodeListForm property holds the same form the window shows.
            this.NodeListForm = new NodeListForm(i_command.SelectedPoints);
            this.AppendWpfForm(this.NodeListForm);
        }
    }
}
