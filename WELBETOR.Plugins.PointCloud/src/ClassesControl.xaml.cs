/*
 * Lists the classes of one point cloud as visibility checkboxes, picked from a combo of each
 * external operation whose object is a point cloud, and previews changes live by passing the
 * hidden class indices to every render of that cloud. Each toggle stores the cloud's full hidden
 * list in a pending map keyed by cloud, so switching clouds keeps earlier edits and reloading rows
 * shows them instead of the stored hidden indices. CommitEdits writes the pending lists into the
 * clouds, while RestoreEdits only calls UpdateClassification on them. Initialize must run before
 * the other members do anything useful.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelbeTor.Model;
using WelbeTor.Model.Model3D;

namespace WELBETOR.Plugins.PointCloud
{
  public partial class ClassesControl : UserControl
  {
    private WelbeTor.Model.Document _document;
    private PointCloudObject _pointCloud;
    /// <summary>
    /// True while rows are rebuilt or set in bulk, so Row_PropertyChanged ignores those changes and
    /// the caller records and previews once.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Set during the first load so the SelectionChanged that code triggers does not load rows
    /// before Initialize assigns _pointCloud.
    /// </summary>
    private bool _suppressPointCloudSelectionChanged;
    private readonly ObservableCollection<PointClassRow> _rows = new ObservableCollection<PointClassRow>();
    private readonly ObservableCollection<PointCloudObjectItem> _pointCloudObjects =
      new ObservableCollection<PointCloudObjectItem>();
    /// <summary>
    /// One hidden-index list per cloud from its latest edit; any entry makes HasEdits true, and
    /// entries are replaced whole rather than changed.
    /// </summary>
    private readonly Dictionary<PointCloudObject, List<int>> _pendingHidden =
      new Dictionary<PointCloudObject, List<int>>();

    public ClassesControl()
    {
      InitializeComponent();

      HorizontalAlignment = HorizontalAlignment.Stretch;
      VerticalAlignment = VerticalAlignment.Stretch;
      HorizontalContentAlignment = HorizontalAlignment.Stretch;
      VerticalContentAlignment = VerticalAlignment.Stretch;
      // NaN sizes mean automatic sizing, letting the control stretch to fill its host panel.
      Width = double.NaN;
      Height = double.NaN;
      MinWidth = 0;
      MinHeight = 0;

      ClassList.ItemsSource = _rows;
      PointCloudComboBox.ItemsSource = _pointCloudObjects;
    }

    public bool HasClasses => _rows.Count > 0;
    public bool HasEdits => _pendingHidden.Count > 0;

    public void Initialize(WelbeTor.Model.Document document, ExternalOperation initialObject)
    {
      _document = document;
      _suppressPointCloudSelectionChanged = true;
      LoadPointCloudObjects(initialObject);
      _suppressPointCloudSelectionChanged = false;
      // Stays null when the document has no point clouds, and LoadRows then shows the empty text.
      _pointCloud = (PointCloudComboBox.SelectedItem as PointCloudObjectItem)?.PointCloudObject;
      LoadRows();
    }

    internal bool TryApplyPreview(PointCloudObject pointCloudObject)
    {
      if (pointCloudObject == null)
        return false;

      // For the cloud being edited, the live checkbox state wins over its pending entry; other
      // clouds use their pending list, and false means the caller has nothing to apply.
      if (ReferenceEquals(pointCloudObject, _pointCloud) && _rows.Count > 0)
      {
        ApplyTo(pointCloudObject, CollectHiddenIndices());
        return true;
      }

      if (!_pendingHidden.TryGetValue(pointCloudObject, out List<int> pending))
        return false;

      ApplyTo(pointCloudObject, pending);
      return true;
    }

    internal void CommitEdits()
    {
      // Writes each pending list and then refreshes that cloud; the map is not cleared here.
      foreach (var pair in _pendingHidden)
      {
        pair.Key.SetHiddenClassIndices(pair.Value);
        pair.Key.UpdateClassification();
      }
    }

    internal void RestoreEdits()
    {
      // Pending lists are not written, so each cloud is refreshed from what it already stores.
      foreach (PointCloudObject pointCloudObject in _pendingHidden.Keys)
        pointCloudObject.UpdateClassification();
    }

    public IEnumerable<int> CollectHiddenIndices()
    {
      var result = new List<int>();
      // Order follows the rows, which follow the catalog: rows 2, 6, 9 with only 6 unchecked give
      // [6].
      foreach (PointClassRow row in _rows)
      {
        if (!row.IsVisible)
          result.Add(row.Index);
      }

      return result;
    }

    public void ApplyPreview()
    {
      if (_pointCloud == null || _rows.Count == 0)
        return;

      ApplyTo(_pointCloud, CollectHiddenIndices());
      _document?.Redraw();
    }

    private void LoadPointCloudObjects(ExternalOperation initialObject)
    {
      _pointCloudObjects.Clear();
      // Without a document the combo stays empty.
      if (_document == null)
        return;

      List<ExternalOperation> operations = Document3D.GetExternalOperations(_document)
        .Where(operation => operation.ConstObject is PointCloudObject).ToList();
      foreach (ExternalOperation operation in operations)
      {
        if (!(operation.ConstObject is PointCloudObject pointCloudObject))
          continue;

        var item = new PointCloudObjectItem
        {
          ExternalOperation = operation,
          PointCloudObject = pointCloudObject,
          DisplayName = GetDisplayName(pointCloudObject, operation)
        };
        _pointCloudObjects.Add(item);
        // Matched by ObjectId, not by reference; if nothing matches, the first item is selected
        // below.
        if (initialObject != null && operation.ObjectId == initialObject.ObjectId)
          PointCloudComboBox.SelectedItem = item;
      }

      if (PointCloudComboBox.SelectedItem == null && _pointCloudObjects.Count > 0)
        PointCloudComboBox.SelectedItem = _pointCloudObjects[0];
    }

    private static string GetDisplayName(PointCloudObject pointCloudObject,
      ExternalOperation externalOperation)
    {
      // Reading the name is guarded, and a failure falls through to the folder and then to a
      // formatted ObjectId, which is 0 when the operation is null.
      try
      {
        if (!string.IsNullOrWhiteSpace(externalOperation?.Name))
          return externalOperation.Name;
      }
      catch (Exception)
      {
        // Some WelbeTor builds may throw while reading an external operation name.
      }

      if (!string.IsNullOrWhiteSpace(pointCloudObject?.Data?.Folder))
        return pointCloudObject.Data.Folder;

      return string.Format(Properties.Resources.IDS_Transform_PointCloudObjectFormat,
        externalOperation?.ObjectId ?? 0);
    }

    private void PointCloudComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_suppressPointCloudSelectionChanged)
        return;

      _pointCloud = (PointCloudComboBox.SelectedItem as PointCloudObjectItem)?.PointCloudObject;
      LoadRows();
    }

    private void ApplyTo(PointCloudObject pointCloudObject, IEnumerable<int> hiddenClassIndices)
    {
      if (pointCloudObject == null)
        return;

      // The catalog may be null and is passed on as it is to each non-null render.
      List<PointClassInfo> catalog = pointCloudObject.GetClassificationCatalog()?.Classes;
      foreach (RenderWrapper renderWrapper in pointCloudObject.Renders)
      {
        if (renderWrapper == null)
          continue;

        ClassificationCatalog.Apply(renderWrapper, catalog, hiddenClassIndices);
      }
    }

    private void RememberCurrentEdit()
    {
      if (_pointCloud == null || _rows.Count == 0)
        return;

      // Stores the whole hidden set for this cloud, replacing any earlier entry, so each edit
      // overwrites rather than accumulates.
      _pendingHidden[_pointCloud] = new List<int>(CollectHiddenIndices());
    }

    private void LoadRows()
    {
      _applying = true;
      // Old rows lose their handler so they no longer raise edits into this control.
      foreach (PointClassRow row in _rows)
        row.PropertyChanged -= Row_PropertyChanged;
      _rows.Clear();

      ClassificationCatalog catalog = _pointCloud?.GetClassificationCatalog();
      bool hasClasses = catalog != null && catalog.HasClassification &&
        catalog.Classes != null && catalog.Classes.Count > 0;

      if (hasClasses)
      {
        var hidden = new HashSet<int>();
        // Pending edits come before the stored HiddenClassIndices, so returning to a cloud with 3
        // hidden in its pending list but none stored shows 3 unchecked.
        IEnumerable<int> hiddenIndices =
          _pendingHidden.TryGetValue(_pointCloud, out List<int> pending) ? pending :
          _pointCloud.Data?.HiddenClassIndices;
        if (hiddenIndices != null)
        {
          foreach (int index in hiddenIndices)
            hidden.Add(index);
        }

        foreach (PointClassInfo info in catalog.Classes)
        {
          if (info == null)
            continue;

          Color color = Color.FromRgb(info.Red, info.Green, info.Blue);
          var brush = new SolidColorBrush(color);
          // A frozen brush cannot be changed, which lets WPF skip tracking changes to it.
          brush.Freeze();

          var row = new PointClassRow
          {
            Index = info.Index,
            Name = PointClassNames.Get(info.Index),
            CountText = info.Count.ToString("N0"),
            ColorBrush = brush,
            IsVisible = !hidden.Contains(info.Index)
          };
          row.PropertyChanged += Row_PropertyChanged;
          _rows.Add(row);
        }
      }

      _applying = false;
      bool hasRows = _rows.Count > 0;
      ClassList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
      EmptyText.Visibility = hasRows ? Visibility.Collapsed : Visibility.Visible;
      ShowAllButton.IsEnabled = hasRows;
      HideAllButton.IsEnabled = hasRows;
    }

    private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only user toggles of IsVisible record an edit and refresh the preview.
      if (_applying || e.PropertyName != "IsVisible")
        return;

      RememberCurrentEdit();
      ApplyPreview();
    }

    private void ShowAllButton_Click(object sender, RoutedEventArgs e)
    {
      SetAllVisible(true);
    }

    private void HideAllButton_Click(object sender, RoutedEventArgs e)
    {
      SetAllVisible(false);
    }

    private void SetAllVisible(bool visible)
    {
      _applying = true;
      // Rows already in the target state raise no event, and the rest are ignored while _applying
      // is set.
      foreach (PointClassRow row in _rows)
        row.IsVisible = visible;
      _applying = false;
      RememberCurrentEdit();
      ApplyPreview();
    }
  }

  internal sealed class PointClassRow : INotifyPropertyChanged
  {
    /// <summary>
    /// Rows start visible, and the setter raises PropertyChanged only when the value actually
    /// changes.
    /// </summary>
    private bool _isVisible = true;

    public int Index { get; set; }
    public string Name { get; set; }
    public string CountText { get; set; }
    public Brush ColorBrush { get; set; }

    public bool IsVisible
    {
      get => _isVisible;
      set
      {
        if (_isVisible == value)
          return;

        _isVisible = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }
}
