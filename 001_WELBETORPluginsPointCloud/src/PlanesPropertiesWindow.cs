using WELBETOR.Command;
using WELBETOR.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal class PlanesPropertiesWindow : PropertiesWindow
    {
        public PlanesCommand Command { get; private set; }
        public PlaneListForm PlaneListForm { get; private set; }

        /// <summary>
        /// Header allows Cancel and Backward but not Commit, so the panel can only be left by
        /// cancelling or stepping back.
        /// </summary>
        public PlanesPropertiesWindow(PlanesCommand i_command)
        {
            Command = i_command;

            Caption = Properties.Resources.IDS_Planes_Caption;
            PropertiesHeaderType = HeaderType.Standard;
            EnableHeaderButton(PropertiesWindowHeaderButton.Commit, false);
            EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);
            EnableHeaderButton(PropertiesWindowHeaderButton.Backward, true);

            // The form shares the command's collections rather than copies, so planes and points
            // the command adds or removes show in the list.
            PlaneListForm = new PlaneListForm(i_command.SelectedPlanes, i_command.SeveralModePoints);
            AppendWpfForm(PlaneListForm);
        }
    }
}
