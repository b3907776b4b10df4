/*
 * Builds the properties window for the clipping region command, with OK and Cancel enabled and
 * Edit disabled in the header. It creates the form from the command's document and operation,
 * appends it, and links the form's control back to the command.
 */
using WelbeTor.Command;
using WelbeTor.Geometry;
using WelbeTor.Model.Model3D;
using System.Windows;
using Icons = WelbeTor.Common.Icons;

namespace WELBETOR.Plugins.PointCloud
{
    internal class ClippingRegionsPropertiesWindow : PropertiesWindow
    {
        public ClippingRegionsCommand Command { get; private set; }
        public ClippingRegionsForm ClippingRegionsForm { get; private set; }
        public ClippingRegionsControl Control => this.ClippingRegionsForm?.Control;

        public ClippingRegionsPropertiesWindow(ClippingRegionsCommand command)
        {
            Command = command;
            this.PropertiesHeaderType = HeaderType.Regular;
            this.EnableHeaderButton(PropertiesWindowHeaderButton.Edit, false);
            this.EnableHeaderButton(PropertiesWindowHeaderButton.Ok, true);
            this.EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);

            // Reads Document and ExternalOperation from the command, so the command's own
            // constructor must have set them first.
            this.ClippingRegionsForm = new ClippingRegionsForm(command.Document, command.ExternalOperation);
            this.AppendWpfForm(this.ClippingRegionsForm);
            // Control is read through the form, so it is checked for null before the command is
            // linked.
            if (Control != null)
                Control.Command = command;
        }
    }
}
