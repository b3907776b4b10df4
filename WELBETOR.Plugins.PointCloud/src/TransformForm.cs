/*
 * Wraps a TransformControl, stretched to fill its space, as a properties window form. The control
 * is initialised with the document and the starting object before the base class receives it, and
 * Control exposes it so callers can subscribe to its events.
 */
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;
using System.Windows;
using System.Windows.Controls;

namespace WELBETOR.Plugins.PointCloud
{
    public class TransformForm : WelbeTor.Command.PropertiesWindowWpfForm
    {
        public TransformControl Control { get; private set; }

        public TransformForm(WelbeTor.Model.Document document, ExternalOperation initialObject)
            : base(CreateControl(document, initialObject, out TransformControl control))
        {
            Control = control;
        }

        private static UIElement CreateControl(WelbeTor.Model.Document document, ExternalOperation initialObject, out TransformControl control)
        {
            control = new TransformControl();
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            control.VerticalAlignment = VerticalAlignment.Stretch;

            control.Initialize(document, initialObject);

            return control;
        }
    }
}
