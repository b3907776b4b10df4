using WelbeTor.Command;
using System.Windows;

namespace WELBETOR.Plugins.PointCloud
{
	/// <summary>
	/// Properties window with Ok and Cancel; Ok commits through the command, Cancel restores the
	/// snapshot.
	/// </summary>
	internal class CutPropertiesWindow : PropertiesWindow
	{
		#region Public properties

		public CutCommand Command { get; private set; }
		public CutForm CutForm { get; private set; }
		public CutControl Control => CutForm?.Control;

		#endregion // Public properties

		#region Public methods

		public CutPropertiesWindow(CutCommand command) : base()
		{
			Command = command;

			// Set header type with both Ok and Cancel buttons
			PropertiesHeaderType = HeaderType.OkCancel;

			// Configure button states
			EnableHeaderButton(PropertiesWindowHeaderButton.Deselect, false);
			EnableHeaderButton(PropertiesWindowHeaderButton.Ok, true);
			EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);

			// Create and add the form with the control
			CutForm = new CutForm(command.Document, command.ExternalOperation);
			// The form must be appended before the control is usable from the window.
			AppendWpfForm(CutForm);

			// Set the active command for the control
			if (CutForm?.Control != null)
				CutForm.Control.Command = command;
		}

		#endregion // Public methods
	} // class CutPropertiesWindow
} // namespace WELBETOR.Plugins.PointCloud
