/*
 * Wraps a ClippingRegionsControl in a WPF properties form. A static helper builds the control,
 * stretches it to fill the form and initializes it with the document and starting operation before
 * the base constructor receives it. The out parameter then returns the same instance so the
 * Control property can expose it.
 */
using WelbeTor.Model.Model3D;
using WelbeTor.Plugins.PointCloud;
using WelbeTor.Command;
using System.Windows;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;
using WelbeTor.Geometry;
using Icons = WelbeTor.Common.Icons;

namespace WELBETOR.Plugins.PointCloud
{
    public class ClippingRegionsForm : PropertiesWindowWpfForm
    {
        public ClippingRegionsControl Control { get; private set; }

        public ClippingRegionsForm(WelbeTor.Model.Document document, ExternalOperation initialObject)
            : base(CreateControl(document, initialObject, out ClippingRegionsControl control))
        {
            Control = control;
        }

        /// <summary>
        /// Static because it runs inside the base-constructor call, before this instance exists.
        /// </summary>
        private static UIElement CreateControl(WelbeTor.Model.Document document, ExternalOperation initialObject, out ClippingRegionsControl control)
        {
            control = new ClippingRegionsControl
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            control.Initialize(document, initialObject);
            return control;
        }

    }
}
