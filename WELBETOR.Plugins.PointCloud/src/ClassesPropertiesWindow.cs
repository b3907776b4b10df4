/*
 * A properties panel with OK and Cancel enabled and Zoom disabled, hosting a ClassesForm built
 * from the command's document and operation; Control is null until that form exists.
 */
using WelbeTor.Command;
using WelbeTor.Model.Model3D;

namespace WELBETOR.Plugins.PointCloud
{
  internal class ClassesPropertiesWindow : PropertiesWindow
  {
    public ClassesForm ClassesForm { get; private set; }
    public ClassesControl Control => ClassesForm?.Control;

    public ClassesPropertiesWindow(ClassesCommand command)
    {
      PropertiesHeaderType = HeaderType.OkCancelZoom;
      EnableHeaderButton(PropertiesWindowHeaderButton.Zoom, false);
      EnableHeaderButton(PropertiesWindowHeaderButton.Ok, true);
      EnableHeaderButton(PropertiesWindowHeaderButton.Cancel, true);

      ClassesForm = new ClassesForm(command.Document, command.ExternalOperation);
      AppendWpfForm(ClassesForm);
    }
  }
}
