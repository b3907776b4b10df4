/*
 * Builds the planes properties window for a PlanesCommand. It sets the caption and standard header
 * buttons, then creates a PlaneListForm from the command's SelectedPlanes and SeveralModePoints
 * collections and appends it to the window.
 */
using WelbeTor.Command;
using WELBETOR.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal class PlanesPropertiesWindow : PropertiesWindow
    {
        public PlanesCommand Command { get; private set; }
        public PlaneListForm PlaneListForm { get; private set; }

        /// <summary>
        /// Header allows OK, which creates the planes, Cancel and Backward.
        /// </summary>
        public PlanesPropertiesWindow(PlanesCommand i_command)
        {
            Command = i_command;

            Caption = Properties.Resources.IDS_Planes_Caption;
            PropertiesHeaderType = HeaderType.Standard;
            EnableHeaderButton(PropertiesWindowHeaderButton.OK, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Backward, true);

            // The form receives the command's own collection objects rather than new ones.
            PlaneListForm = new PlaneListForm(i_command.SelectedPlanes, i_command.SeveralModePoints);
            AppendWpfForm(PlaneListForm);
        }
    }
}
