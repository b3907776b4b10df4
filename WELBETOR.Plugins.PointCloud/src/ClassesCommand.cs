using WelbeTor;
using WelbeTor.Command;
using WelbeTor.Model.Model3D;

namespace WELBETOR.Plugins.PointCloud
{
  internal class ClassesCommand : PluginCommand
  {
    /// <summary>
    /// Only one command instance is reachable for live preview; a newer command replaces it.
    /// </summary>
    private static ClassesCommand _activeInstance;
    private bool _changesCommitted;

    public WelbeTor.Model.Document Document { get; private set; }
    public ExternalOperation ExternalOperation { get; private set; }
    private PointCloudObject PointCloudObject { get; set; }

    public ClassesCommand(Plugin plugin, WelbeTor.Model.Document document, ExternalOperation externalOperation)
      : base(plugin)
    {
      Document = document;
      ExternalOperation = externalOperation;
      PointCloudObject = externalOperation?.ConstObject as PointCloudObject;
    }

    public override int ID => (int)Commands.Classes;

    public override void OnInitialize(InitializeEventArgs e)
    {
      base.OnInitialize(e);
      // Registering here lets TryApplyCommandPreview reach this command's control during rebuilds.
      _activeInstance = this;

      PropertiesWindow = new ClassesPropertiesWindow(this);
      PropertiesWindow.HeaderButtonPressed += PropertiesWindow_HeaderButtonPressed;
    }

    public override void OnExit(ExitEventArgs e)
    {
      // Only clear the static slot if no newer command has already taken it. Cleared before
      // restoring, so rebuilds from now on show the stored classes instead of the panel's edits.
      if (ReferenceEquals(_activeInstance, this))
        _activeInstance = null;

      // کاربر با Esc از فرمان خارج شده؛ ویرایش‌های موقت همه پاک‌پوش‌های باز
      // باید به حالت ذخیره‌شده برگردند.
      if (!_changesCommitted)
        RestoreStoredClassification();

      base.OnExit(e);
    }

    /// <summary>
    /// پیش‌نمایش زنده فقط وقتی فرمان فعال است اعمال می‌شود. هر Rebuild
    /// گزینه‌های کلاس پاک‌پوش فعلی را از باکس کلاس فرمان دوباره می‌سازد.
    /// </summary>
    internal static bool TryApplyCommandPreview(WelbeTor.Model.Document document,
      PointCloudObject pointCloudObject)
    {
      ClassesCommand command = _activeInstance;
      // Preview applies only to the document this command was started on; any other document keeps
      // its stored classes.
      if (command == null || !ReferenceEquals(command.Document, document) ||
        pointCloudObject == null)
        return false;

      ClassesControl control = command.ClassesWindow?.Control;
      return control?.TryApplyPreview(pointCloudObject) == true;
    }

    private ClassesPropertiesWindow ClassesWindow => PropertiesWindow as ClassesPropertiesWindow;

    private void PropertiesWindow_HeaderButtonPressed(object sender,
      PropetiesWindowHeaderButtonPressedEventArgs e)
    {
      switch (e.Button)
      {
        case PropertiesWindowHeaderButton.Ok: OnOk(); break;
        case PropertiesWindowHeaderButton.Cancel: OnCancel(); break;
      }
    }

    private void OnOk()
    {
      ClassesControl control = ClassesWindow?.Control;
      // With no pending edits no transaction is opened, so OK without changes adds no undo step.
      if (control != null && control.HasEdits && Document != null)
      {
        Document.BeginChanges(Properties.Resources.IDS_Classes_EditTransaction);
        // Commit runs inside Begin/EndChanges so all clouds' changes become one undoable step.
        control.CommitEdits();
        Document.EndChanges();
        Document.Changed = true;
        Document.Redraw();
      }

      // Set even when nothing was committed, so OnExit does not restore again after OK.
      _changesCommitted = true;
      Terminate();
    }

    private void OnCancel()
    {
      // Cancel restores right away; OnExit would also restore since the flag stays false.
      RestoreStoredClassification();

      Terminate();
    }

    private void RestoreStoredClassification()
    {
      ClassesWindow?.Control?.RestoreEdits();
      Document?.Redraw();
    }
  }
}
