/*
 * Builds a stretched ClassesControl, initializes it with the document and starting operation, and
 * hands it to the base WPF form through the constructor chain, while the out parameter keeps a
 * typed reference in Control.
 */
using System.Windows;
using System.Windows.Forms;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WelbeTor.Command;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;

namespace WELBETOR.Plugins.PointCloud
{
  public class ClassesForm : PropertiesWindowWpfForm
  {
    public ClassesControl Control { get; private set; }

    public ClassesForm(WelbeTor.Model.Document document, ExternalOperation initialObject)
      : base(CreateControl(document, initialObject, out ClassesControl control))
    {
      Control = control;
    }

    private static UIElement CreateControl(WelbeTor.Model.Document document, ExternalOperation initialObject,
      out ClassesControl control)
    {
      control = new ClassesControl
      {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch
      };
      control.Initialize(document, initialObject);
      return control;
    }
  }
}
