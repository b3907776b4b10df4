/*
 * Hosts a CutControl that fills the available space and is already initialized with the document
 * and initial operation, and exposes that control through Control.
 */
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using System.Windows;

namespace WELBETOR.Plugins.PointCloud
{
	public class CutForm : PropertiesWindowWpfForm
	{
		#region Properties

		public CutControl Control { get; private set; }

		#endregion // Properties

		#region Constructors

		public CutForm(Document document, ExternalOperation initialObject)
			: base(CreateControl(document, initialObject, out CutControl control))
		{
			Control = control;
		}

		#endregion // Constructors

		#region Private methods

		/// <summary>
		/// The out parameter lets the constructor build and initialize the control inside the
		/// base-constructor call and still keep a reference to it.
		/// </summary>
		private static UIElement CreateControl(Document document, ExternalOperation initialObject, out CutControl control)
		{
			control = new CutControl
			{
				HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
				VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
			};
			control.Initialize(document, initialObject);
			return control;
		}

		#endregion // Private methods
	}
}
