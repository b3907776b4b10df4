/*
 * Hosts a WPF panel for editing the named clipping regions of point-cloud objects in a document. A
 * combo picks the point cloud, a list picks a named region, a tree edits the typed regions under
 * it, and a second combo picks which named region is ACTIVE for the render of the current 3D view.
 * Initialize fills the point-cloud combo, builds RegionsTree from the selected object's data
 * ClippingRegions list and fills the ACTIVE combo. Later edits go through ClippingRegionTreeEditor
 * and then ApplyPreview, which first pushes tree state into the data through SyncNamedRegionRoot
 * and then refreshes the active render's clipping. Boolean suppress flags block re-entrant
 * selection events while the code changes selections itself, and a separate list keeps the
 * Ctrl/Shift multi-selection, since the TreeView selects a single item.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using DataFormat = System.Windows.DataFormat;
using Button = System.Windows.Controls.Button;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using TextBox = System.Windows.Controls.TextBox;
using WelbeTor.Model;
using WelbeTor.Plugins.PointCloud;
using WelbeTor.Model.Model3D;

namespace WELBETOR.Plugins.PointCloud
{
    public partial class ClippingRegionsControl : UserControl
    {
        /// <summary>
        /// Items for PointCloudComboBox, one per external operation whose ConstObject is a
        /// PointCloudObject; LoadPointCloudObjects clears and refills it each time.
        /// </summary>
        ObservableCollection<PointCloudObjectItem> _pointCloudObjects;
        /// <summary>
        /// Entries of ActiveRegionComboBox. Index 0 always has a null RegionName and turns clipping
        /// off; after it comes one entry per named root with a non-blank name, in tree order.
        /// </summary>
        private readonly ObservableCollection<ActiveRegionComboItem> _activeRegionItems = new ObservableCollection<ActiveRegionComboItem>();
        /// <summary>
        /// Top-level items are the named roots built from the selected object's data regions; every
        /// change to this collection refreshes the button states through the constructor's
        /// CollectionChanged handler.
        /// </summary>
        public ObservableCollection<ClippingRegionTreeItem> RegionsTree { get; } = new ObservableCollection<ClippingRegionTreeItem>();

        /// <summary>
        /// Registered as a dependency property so the selected named root can take part in WPF
        /// binding; SelectNamedRegion and the list-box handler write it.
        /// </summary>
        public static readonly DependencyProperty SelectedNamedRegionProperty =
            DependencyProperty.Register(nameof(SelectedNamedRegion), typeof(ClippingRegionTreeItem), typeof(ClippingRegionsControl));

        public ClippingRegionTreeItem? SelectedNamedRegion
        {
            get => (ClippingRegionTreeItem?)GetValue(SelectedNamedRegionProperty);
            set => SetValue(SelectedNamedRegionProperty, value);
        }

        /// <summary>
        /// Item currently chosen in PointCloudComboBox. Initialize and the combo handler set it,
        /// and it stays null when the document has no point clouds.
        /// </summary>
        public PointCloudObjectItem? SelectedObject { get; private set; }
        private WelbeTor.Model.Document? _document;
        /// <summary>
        /// While one of these flags is true, the matching handler or raise method returns at once;
        /// each flag is set around code that changes that selection itself and is cleared in a
        /// finally block.
        /// </summary>
        private bool _suppressPointCloudSelectionChanged;
        private bool _suppressNamedRegionSelectionChanged;
        private bool _suppressActiveRegionSelectionChanged;
        private bool _suppressRegionSelectionChanged;
        /// <summary>
        /// Name of the named root when renaming began; EndRegionNameEdit compares it with the
        /// view's active region name and then clears it.
        /// </summary>
        private string? _regionNameBeforeEdit;
        /// <summary>
        /// Start point for Shift range selection; plain clicks, Ctrl-add clicks and ordinary tree
        /// selection changes set it.
        /// </summary>
        private ClippingRegionTreeItem? _selectionAnchor;
        /// <summary>
        /// While true, ClippingRegionsTreeView_SelectedItemChanged leaves _multiSelection and the
        /// anchor as they are instead of resetting them to the newly selected item.
        /// </summary>
        private bool _keepMultiSelection;
        /// <summary>
        /// Items picked with Ctrl or Shift. ReplaceMultiSelection keeps out named roots and
        /// duplicates, and items are highlighted only when the list holds two or more.
        /// </summary>
        private readonly List<ClippingRegionTreeItem> _multiSelection = new List<ClippingRegionTreeItem>();

        public event EventHandler? RegionSelectionChanged;
        public event EventHandler? PointCloudObjectChanged;
        internal ClippingRegionsCommand? Command { get; set; }

        public ClippingRegionsControl()
        {
            InitializeComponent();
            _pointCloudObjects = new ObservableCollection<PointCloudObjectItem>();
            PointCloudComboBox.ItemsSource = _pointCloudObjects;
            ActiveRegionComboBox.ItemsSource = _activeRegionItems;
            // Any add, remove or clear of named roots re-evaluates which toolbar buttons are
            // enabled.
            RegionsTree.CollectionChanged += (sender, args) => UpdateButtonsState();
            // Toolbar icons and the add-kind buttons are created in the Loaded handler, not here.
            Loaded += ClippingRegionsControl_Loaded;
        }

        private void ClippingRegionsControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadToolbarIcons();
            BuildAddRegionTypeButtons();
            UpdateButtonsState();
        }

        private void BuildAddRegionTypeButtons()
        {
            // forOperand: false requests the full top-level set of kinds; each created button is
            // wired to AddRegionTypeButton_Click, which reads the button's ClippingRegionMenuTag.
            ClippingRegionKindButtonFactory.PopulateGroupedButtons(
                AddRegionTypesPanel,
                forOperand: false,
                AddRegionTypeButton_Click);
        }

        /// <summary>
        /// Entry point for a document. The point-cloud flag stays set while loading, so choosing
        /// the initial combo item does not run the sync-and-reload path of
        /// PointCloudComboBox_SelectionChanged. SelectedObject is read from the combo only after
        /// LoadPointCloudObjects has chosen an item, and the tree is built before the ACTIVE combo
        /// so that the combo can list the tree's named roots.
        /// </summary>
        public void Initialize(WelbeTor.Model.Document document, ExternalOperation? initialObject)
        {
            _document = document;
            _suppressPointCloudSelectionChanged = true;

            try
            {
                LoadPointCloudObjects(initialObject);
                SelectedObject = PointCloudComboBox.SelectedItem as PointCloudObjectItem;
                LoadClippingRegionsTree();
                LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);
            }
            finally
            {
                _suppressPointCloudSelectionChanged = false;
            }
        }

        private void LoadToolbarIcons()
        {
            SetButtonIcon(AddNamedRegionButtonIcon, Properties.Resources.IDI_Add);
            SetButtonIcon(RemoveNamedRegionButtonIcon, Properties.Resources.IDI_RemoveSel);
            SetButtonIcon(ClearNamedRegionsButtonIcon, Properties.Resources.IDI_RemoveAll);
            SetButtonIcon(RemoveTypedRegionButtonIcon, Properties.Resources.IDI_RemoveSel);
            SetButtonIcon(ClearTypedRegionButtonIcon, Properties.Resources.IDI_RemoveAll);
        }

        /// <summary>
        /// Converts a GDI icon into a frozen WPF BitmapImage by writing it as PNG bytes and
        /// decoding them again. Null arguments and any conversion failure leave the target's Source
        /// unchanged.
        /// </summary>
        internal static void SetButtonIcon(Image? target, System.Drawing.Icon? icon)
        {
            if (target == null || icon == null) return;
            try
            {
                using var bmp = icon.ToBitmap();
                byte[] bytes;
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    bytes = ms.ToArray();
                }
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad caching decodes the whole stream during EndInit. Freeze then makes the
                // image immutable, so it can be shared.
                img.StreamSource = new MemoryStream(bytes);
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                target.Source = img;
            }
            catch
            {
                // игнорируем ошибки преобразования иконок
            }
        }

        /// <summary>
        /// Rebuilds the combo from the document's external operations whose ConstObject is a
        /// PointCloudObject. With an initialObject, the item with the same ObjectId is selected,
        /// and none is selected if no id matches. Without one, the first item is selected when any
        /// exist. A null document leaves the combo empty.
        /// </summary>
        private void LoadPointCloudObjects(ExternalOperation? initialObject)
        {
            _pointCloudObjects.Clear();

            if (_document == null)
                return;

            var pointCloudExternalOperations = Document3D.GetExternalOperations(_document)
                .Where(op => op.ConstObject is PointCloudObject)
                .ToList();

            foreach (var externalOperation in pointCloudExternalOperations)
            {
                var pointCloudObject = externalOperation.ConstObject as PointCloudObject;
                if (pointCloudObject == null)
                    continue;

                var displayName = GetDisplayName(pointCloudObject, externalOperation);
                var item = new PointCloudObjectItem
                {
                    ExternalOperation = externalOperation,
                    PointCloudObject = pointCloudObject,
                    DisplayName = displayName
                };

                _pointCloudObjects.Add(item);

                if (initialObject != null &&
                    externalOperation.ObjectId == initialObject.ObjectId)
                {
                    PointCloudComboBox.SelectedItem = item;
                }
            }

            if (initialObject == null && _pointCloudObjects.Count > 0)
                PointCloudComboBox.SelectedItem = _pointCloudObjects[0];
        }

        /// <summary>
        /// Picks a label in this order: the operation's non-blank Name, then the data Folder, then
        /// a formatted resource string holding the object id.
        /// </summary>
        private static string GetDisplayName(PointCloudObject pointCloudObject, ExternalOperation externalOperation)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(externalOperation?.Name))
                    return externalOperation.Name;
            }
            catch
            {
            }

            // Если имя облака не задано, используем имя его папки как идентификатор
            if (!string.IsNullOrWhiteSpace(pointCloudObject?.Data?.Folder))
                return pointCloudObject.Data.Folder;

            // When the operation is null, the id falls back to 0.
            return string.Format(Properties.Resources.IDS_Transform_PointCloudObjectFormat, externalOperation?.ObjectId ?? (ObjectId)0u);
        }

        /// <summary>
        /// The tree is flushed into the old object's data and that object's clipping regions are
        /// recomputed before SelectedObject changes. Doing these steps after
        /// LoadClippingRegionsTree would fail, because that call clears RegionsTree. The tree and
        /// ACTIVE combo are then rebuilt for the new object and listeners are notified.
        /// </summary>
        private void PointCloudComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPointCloudSelectionChanged)
                return;

            // Синхронизируем дерево с данными старого объекта (его регионы подлежат сохранению).
            SyncTreeToData();

            // Пересчитываем clipping regions для старого объекта.
            SelectedObject?.PointCloudObject?.UpdateClippingRegions();

            SelectedObject = PointCloudComboBox.SelectedItem as PointCloudObjectItem;
            LoadClippingRegionsTree();
            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);
            RaisePointCloudObjectChanged();
        }

        private void ActiveRegionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressActiveRegionSelectionChanged)
                return;

            ApplyActiveRegionSelection();
        }

        /// <summary>
        /// Finds the selected point cloud's render whose ID equals the session's view ID for the
        /// document's active view. Returns null when there is no object or document, when the
        /// active view is not a View3D, or when no render matches.
        /// </summary>
        private RenderWrapper? GetActiveRender()
        {
            var pointCloudObject = SelectedObject?.PointCloudObject;
            if (pointCloudObject == null || _document == null)
                return null;

            if (_document.ActiveView is not View3D activeView3D)
                return null;

            var viewID = WelbeTor.Plugins.PointCloud.Session.GetViewID(activeView3D);
            // Renders may be null, and null entries in the list are skipped.
            return pointCloudObject.Renders?.Find(render => render != null && render.ID == viewID);
        }

        /// <summary>
        /// Имя ACTIVE clipping region для точечного облака в текущем активном виде (рендере).
        /// </summary>
        private string? GetCurrentViewActiveRegionName()
        {
            return GetActiveRender()?.ActiveClippingRegionName;
        }

        /// <summary>
        /// Заполняет список ACTIVE region по именованным областям дерева и выбирает текущий активный регион вида.
        /// </summary>
        private void LoadActiveRegionComboBox(bool selectCurrentViewActiveRegion)
        {
            // The ACTIVE handler is suppressed while the list is rebuilt, so clearing and
            // reselecting items does not write to the render by itself.
            _suppressActiveRegionSelectionChanged = true;

            try
            {
                _activeRegionItems.Clear();
                // Пустой вариант выключает clipping region для текущего активного вида (рендера).
                _activeRegionItems.Add(new ActiveRegionComboItem
                {
                    RegionName = null,
                    DisplayName = Properties.Resources.IDS_ClippingRegions_TurnOff
                });

                // В списке ACTIVE могут быть только именованные области.
                foreach (var namedRoot in RegionsTree)
                {
                    if (namedRoot == null || string.IsNullOrWhiteSpace(namedRoot.Name))
                        continue;

                    _activeRegionItems.Add(new ActiveRegionComboItem
                    {
                        RegionName = namedRoot.Name,
                        DisplayName = namedRoot.Name
                    });
                }

                // Starts from the turn-off entry. With selectCurrentViewActiveRegion, the view's
                // active name replaces it only on an exact ordinal match. Example: roots A and B
                // with the view active on B give [off, A, B] with B selected; with the view active
                // on C, off stays selected and the sync below writes null to the render.
                var selected = _activeRegionItems[0];

                if (selectCurrentViewActiveRegion)
                {
                    var activeName = GetCurrentViewActiveRegionName();

                    if (!string.IsNullOrEmpty(activeName))
                    {
                        var matched = _activeRegionItems.FirstOrDefault(
                            item => item != null &&
                                    !string.IsNullOrEmpty(item.RegionName) &&
                                    string.Equals(item.RegionName, activeName, StringComparison.Ordinal));

                        if (matched != null)
                            selected = matched;
                    }
                }

                ActiveRegionComboBox.SelectedItem = selected;

                // Если выбранный в ComboBox регион не совпадает с активным регионом вида,
                // применяем выбор ComboBox к виду.
                if (selectCurrentViewActiveRegion)
                    SyncActiveRegionFromComboIfNeeded();
            }
            finally
            {
                _suppressActiveRegionSelectionChanged = false;
            }

            // Runs after the flag is cleared, so the combo is enabled or disabled even when the
            // rebuild returned early in the try block.
            UpdateActiveRegionComboBoxState();
        }
        /// <summary>
        /// Writes to the render only when the combo and render names differ, treating null and
        /// empty as equal; this avoids a needless preview rebuild when they already agree.
        /// </summary>
        private void SyncActiveRegionFromComboIfNeeded()
        {
            var render = GetActiveRender();
            if (render == null)
                return;

            var comboName = GetSelectedActiveRegionName();

            if (string.Equals(
                render.ActiveClippingRegionName ?? string.Empty,
                comboName ?? string.Empty,
                StringComparison.Ordinal))
            {
                return;
            }

            ApplyActiveRegionSelection();
        }

        /// <summary>
        /// Enabled whenever a point cloud is selected, even when only the turn-off entry exists.
        /// </summary>
        private void UpdateActiveRegionComboBoxState()
        {
            ActiveRegionComboBox.IsEnabled = SelectedObject?.PointCloudObject != null;
        }

        internal string? GetSelectedActiveRegionName()
        {
            return (ActiveRegionComboBox.SelectedItem as ActiveRegionComboItem)?.RegionName;
        }

        /// <summary>
        /// Copies the combo's region name into the active render (null for the turn-off entry). The
        /// tree is then flushed into the data. With a Command, the preview is rebuilt through
        /// ApplyPreview; without one, the object recomputes its clipping regions and the document
        /// redraws. Nothing happens when there is no active render.
        /// </summary>
        private void ApplyActiveRegionSelection()
        {
            RenderWrapper? render = GetActiveRender();
            if (render == null)
                return;

            var selectedItem = ActiveRegionComboBox.SelectedItem as ActiveRegionComboItem;
            render.ActiveClippingRegionName = selectedItem?.RegionName;

            // Дерево и NamedRegion должны совпадать с ACTIVE для Preview и для TryGetPreviewClippingRegion.
            SyncTreeToData();

            // Применение активной области к виду (composite зависит от выбора в списке ACTIVE).
            if (Command != null)
                ApplyPreview();
            else
            {
                SelectedObject?.PointCloudObject?.UpdateClippingRegions();
                _document?.Redraw();
            }
        }


        /// <summary>
        /// Accessor for the owning command; null when no point cloud is selected.
        /// </summary>
        internal PointCloudObject? GetSelectedPointCloudObject()
        {
            return SelectedObject?.PointCloudObject;
        }

        /// <summary>
        /// Narrowing of TryGetEditableClippingRegion; returns null for editable regions of any
        /// other type.
        /// </summary>
        internal WelbeTor.Plugins.PointCloud.BoundingBoxClippingRegion? TryGetEditableBoundingBoxRegion()
        {
            return TryGetEditableClippingRegion() as WelbeTor.Plugins.PointCloud.BoundingBoxClippingRegion;
        }

        /// <summary>
        /// Returns the selected tree node's region only when
        /// ClippingRegionManipulatorFactory.TryCreate yields a non-null result for it; otherwise,
        /// or with no selection, returns null.
        /// </summary>
        internal WelbeTor.Plugins.PointCloud.ClippingRegion? TryGetEditableClippingRegion()
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected?.Region == null)
                return null;

            if (ClippingRegionManipulatorFactory.TryCreate(selected.Region) != null)
                return selected.Region;

            return null;
        }

        /// <summary>
        /// Suppressed while the tree is reselected or edited without its binding; otherwise
        /// refreshes the circular-region hint before notifying listeners, so the hint matches the
        /// new selection.
        /// </summary>
        private void RaiseRegionSelectionChanged()
        {
            if (_suppressRegionSelectionChanged)
                return;

            UpdateScreenRegionHint();
            RegionSelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaisePointCloudObjectChanged()
        {
            PointCloudObjectChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops the multi-selection, since its items belong to the old tree, then rebuilds named
        /// roots from the data list. With no object, the ACTIVE combo is still reloaded without
        /// matching the view, which leaves only the turn-off entry.
        /// </summary>
        private void LoadClippingRegionsTree()
        {
            ReplaceMultiSelection(null);

            RegionsTree.Clear();

            if (SelectedObject?.PointCloudObject == null)
            {
                // Без облака дерево очищается, но выпадающий список ACTIVE всё равно обновляем.
                LoadActiveRegionComboBox(selectCurrentViewActiveRegion: false);
                UpdateButtonsState();
                return;
            }

            // Null here only when the object has no Data; a missing list is created by
            // GetDataRegions.
            var regions = GetDataRegions();
            if (regions == null)
            {
                UpdateButtonsState();
                return;
            }

            // The command receives the object's regions before any tree edit happens in this load.
            Command?.CaptureOriginalClippingRegions(SelectedObject.PointCloudObject);

            foreach (var root in ClippingRegionTreeBuilder.BuildRoots(regions))
                RegionsTree.Add(root);

            // Selects the first root with the list-box handler suppressed; the selection event is
            // raised once, explicitly, at the end of this method.
            SelectNamedRegion(RegionsTree.FirstOrDefault());
            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);

            UpdateButtonsState();

            // Дерево пересоздано — нужно и при первом открытии обновить кнопки и подсказку.
            RaiseRegionSelectionChanged();
        }

        /// <summary>
        /// Choosing another named region empties the multi-selection, because its items would lie
        /// outside the new root; GetMultiSelectedItems would prune them anyway.
        /// </summary>
        private void NamedRegionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressNamedRegionSelectionChanged)
                return;

            ReplaceMultiSelection(null);
            SelectedNamedRegion = NamedRegionsListBox.SelectedItem as ClippingRegionTreeItem;
            UpdateButtonsState();
            RaiseRegionSelectionChanged();
        }

        /// <summary>
        /// Keeps the list box and SelectedNamedRegion in step without running
        /// NamedRegionsListBox_SelectionChanged, so neither the multi-selection reset nor
        /// RegionSelectionChanged happens.
        /// </summary>
        private void SelectNamedRegion(ClippingRegionTreeItem? namedRoot)
        {
            _suppressNamedRegionSelectionChanged = true;

            try
            {
                NamedRegionsListBox.SelectedItem = namedRoot;
                SelectedNamedRegion = namedRoot;
            }
            finally
            {
                _suppressNamedRegionSelectionChanged = false;
            }
        }

        internal ClippingRegionTreeItem? GetSelectedTypedTreeItem()
        {
            return ClippingRegionsTreeView.SelectedItem as ClippingRegionTreeItem;
        }

        /// <summary>
        /// Повторное выделение области в дереве по тому же <see cref="ClippingRegionTreeItem"/>
        /// без генерации события смены выбора.
        /// </summary>
        internal void TryReselectTreeItem(ClippingRegionTreeItem? item)
        {
            if (item == null)
                return;

            _suppressRegionSelectionChanged = true;

            try
            {
                EnsureTreeItemExpanded(item);
                // UpdateLayout generates the containers of the ancestors that were just expanded,
                // so FindTreeViewItemContainer can reach the item.
                ClippingRegionsTreeView.UpdateLayout();

                var container = FindTreeViewItemContainer(ClippingRegionsTreeView, item);
                if (container == null)
                    return;

                container.IsSelected = true;
                container.BringIntoView();
            }
            finally
            {
                _suppressRegionSelectionChanged = false;
            }
        }

        /// <summary>
        /// Stores a new empty list in the data when it has none, so callers that add or clear
        /// regions act on the object's own list rather than on a detached one.
        /// </summary>
        private List<NamedClippingRegion>? GetDataRegions()
        {
            var data = SelectedObject?.PointCloudObject?.Data;
            if (data == null)
                return null;

            if (data.ClippingRegions == null)
                data.ClippingRegions = new List<NamedClippingRegion>();

            return data.ClippingRegions;
        }

        /// <summary>
        /// An ordinary selection change resets the multi-selection to the new item alone and makes
        /// it the anchor. Ctrl/Shift clicks and RunWithoutTreeBinding set _keepMultiSelection so
        /// that their own set survives the change.
        /// </summary>
        private void ClippingRegionsTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_keepMultiSelection)
            {
                var selected = e.NewValue as ClippingRegionTreeItem;
                // A cleared selection (NewValue null) empties the multi-selection.
                ReplaceMultiSelection(selected == null ? null : new[] { selected });
                _selectionAnchor = selected;
            }

            UpdateButtonsState();
            RaiseRegionSelectionChanged();
        }

        /// <summary>
        /// Recomputes every toolbar button from the tree selection and the selected named root.
        /// </summary>
        private void UpdateButtonsState()
        {
            var selected = GetSelectedTypedTreeItem();
            var namedRoot = SelectedNamedRegion;

            UpdateActiveRegionComboBoxState();

            RemoveNamedRegionButton.IsEnabled = namedRoot != null;
            ClearNamedRegionsButton.IsEnabled = RegionsTree.Count > 0;
            RemoveTypedRegionButton.IsEnabled = selected != null && ClippingRegionTreeEditor.CanRemoveItem(selected);
            // Clear-typed needs a named root with at least one child, while remove-typed relies on
            // the editor's CanRemoveItem.
            ClearTypedRegionButton.IsEnabled = namedRoot != null && namedRoot.Children.Count > 0;

            UpdateTypedRegionButtonsState();
        }

        /// <summary>
        /// Composite kinds need at least two multi-selected items. The inverter needs exactly one
        /// selected item that is not itself an inverter. Every other kind needs either a selection
        /// inside a boolean node (added as an operand) or a named root outside any boolean.
        /// Example: a named root selected and an empty tree give insideBoolean false and
        /// canAddTopLevel true, so box kinds are enabled and union stays disabled.
        /// </summary>
        private void UpdateTypedRegionButtonsState()
        {
            var namedRoot = SelectedNamedRegion;
            var selected = GetSelectedTypedTreeItem();
            // GetMultiSelectedItems also prunes items outside the current named root before
            // counting.
            var multiSelectedCount = GetMultiSelectedItems().Count;
            var insideBoolean = ClippingRegionTreeEditor.FindEnclosingBoolean(selected) != null;
            var canAddTopLevel = namedRoot != null && !insideBoolean;
            var canWrap = multiSelectedCount == 1 && selected != null && selected.NodeKind != ClippingRegionTreeNodeKind.Inverter;

            foreach (var child in AddRegionTypesPanel.Children)
            {
                // Only buttons tagged by the factory are considered; other children of the panel
                // are left alone.
                if (!(child is Button button) || !(button.Tag is ClippingRegionMenuTag tag))
                    continue;

                if (tag.Kind == ClippingRegionKind.CompositeUnion || tag.Kind == ClippingRegionKind.CompositeIntersection)
                    button.IsEnabled = multiSelectedCount >= 2;
                else if (tag.Kind == ClippingRegionKind.Inverter)
                    button.IsEnabled = canWrap;
                else
                    button.IsEnabled = insideBoolean || canAddTopLevel;
            }
        }

        /// <summary>
        /// The editor adds a root to both the tree and the data list. A null return means nothing
        /// was added and leaves all state as it was.
        /// </summary>
        private void AddNamedRegionButton_Click(object sender, RoutedEventArgs e)
        {
            var regions = GetDataRegions();
            if (regions == null)
                return;

            // The ACTIVE combo is reloaded after the root is selected, so that the new name can be
            // picked as ACTIVE; the preview is then rebuilt.
            var item = ClippingRegionTreeEditor.AddEmptyNamedRegion(RegionsTree, regions);
            if (item == null)
                return;

            SelectNamedRegion(item);
            // Список ACTIVE регионов должен включать новый именной регион
            // до того, как пользователь переключит ACTIVE на него.
            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);
            ApplyPreview();
            UpdateButtonsState();
        }

        private void AddRegionTypeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is ClippingRegionMenuTag tag))
                return;

            AddRegionFromToolbar(tag.Kind);
        }

        /// <summary>
        /// Routes by kind. Inverter wraps the single selected node, composite kinds build a boolean
        /// node from the multi-selection, and every other kind becomes an operand of the enclosing
        /// boolean node or, when there is none, a top-level region of the named root. A null result
        /// from the editor leaves the selection and preview untouched.
        /// </summary>
        private void AddRegionFromToolbar(ClippingRegionKind kind)
        {
            var namedRoot = SelectedNamedRegion;
            if (namedRoot == null)
                return;

            var selected = GetSelectedTypedTreeItem();
            ClippingRegionTreeItem? wrapper = null;

            if (kind == ClippingRegionKind.Inverter)
            {
                if (GetMultiSelectedItems().Count == 1 && selected != null && selected.NodeKind != ClippingRegionTreeNodeKind.Inverter)
                    wrapper = ClippingRegionTreeEditor.WrapInInverted(selected);
            }
            else if (kind == ClippingRegionKind.CompositeUnion || kind == ClippingRegionKind.CompositeIntersection)
            {
                var booleanResult = ClippingRegionTreeEditor.TryCreateBooleanFromSelection(GetMultiSelectedItems(), kind);
                // A recursion status shows a warning and returns before any selection or preview
                // change.
                if (booleanResult.Status == BooleanCreateStatus.Recursion)
                {
                    AlertUtils.ShowWarning(_document, Properties.Resources.IDS_ClippingRegions_BooleanRecursionWarning);
                    return;
                }

                wrapper = booleanResult.Item;
            }
            else
            {
                var enclosingBoolean = ClippingRegionTreeEditor.FindEnclosingBoolean(selected);
                if (enclosingBoolean != null)
                    wrapper = ClippingRegionTreeEditor.AddOperand(enclosingBoolean, kind);
                else
                    wrapper = ClippingRegionTreeEditor.AddTopLevelRegion(namedRoot, kind);
            }

            if (wrapper == null)
                return;

            // Selection is deferred by SelectTreeItem, so the hint and buttons are also updated
            // here, right away, then once more when the deferred selection raises its event.
            SelectTreeItem(wrapper);
            UpdateScreenRegionHint();
            UpdateButtonsState();
            ApplyPreview();
        }

        /// <summary>
        /// The hint is visible only when the editable region is circular; the command's placement
        /// hint, when it supplies one, takes priority over the default resource text.
        /// </summary>
        internal void UpdateScreenRegionHint()
        {
            if (ScreenRegionHintText == null)
                return;

            var region = TryGetEditableClippingRegion();
            if (region is WelbeTor.Plugins.PointCloud.CircularClippingRegion)
            {
                ScreenRegionHintText.Text = Command?.GetCircularPlacementHint()
                                            ?? Properties.Resources.IDS_ClippingRegions_CircularHint;
                ScreenRegionHintText.Visibility = Visibility.Visible;
            }
            else
            {
                ScreenRegionHintText.Visibility = Visibility.Collapsed;
            }
        }

        private void RemoveNamedRegionButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedNamedRegion != null)
                RemoveNamedRegion(SelectedNamedRegion);
        }

        /// <summary>
        /// Empties both the tree and the data list. The ACTIVE combo is reloaded without matching
        /// the view, so it lands on the turn-off entry, and that choice is then written to the
        /// render.
        /// </summary>
        private void ClearNamedRegionsButton_Click(object sender, RoutedEventArgs e)
        {
            var regions = GetDataRegions();
            if (regions == null)
                return;

            RegionsTree.Clear();
            regions.Clear();
            SelectNamedRegion(null);
            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: false);
            ApplyActiveRegionSelection();
            UpdateButtonsState();
        }

        private void RemoveTypedRegionButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected != null)
                RemoveTypedTreeItem(selected);
        }

        /// <summary>
        /// Removes all typed children of the selected named root, then syncs the empty root into
        /// its data before the preview is rebuilt.
        /// </summary>
        private void ClearTypedRegionButton_Click(object sender, RoutedEventArgs e)
        {
            var namedRoot = SelectedNamedRegion;
            if (namedRoot == null)
                return;

            namedRoot.Children.Clear();
            ClippingRegionTreeEditor.SyncNamedRegionRoot(namedRoot);
            ApplyPreview();
            UpdateButtonsState();
        }

        /// <summary>
        /// The editor removes the root from the tree and the data list and reports the item to
        /// select next. The view's active name is read before the combo reload. If it equals the
        /// removed name, the combo is set to the turn-off entry and applied to the render;
        /// otherwise only the preview is rebuilt.
        /// </summary>
        private void RemoveNamedRegion(ClippingRegionTreeItem? namedRoot)
        {
            var regions = GetDataRegions();
            if (namedRoot == null || regions == null)
                return;

            if (!ClippingRegionTreeEditor.TryRemoveItem(namedRoot, RegionsTree, regions, out var selection))
                return;

            var removedName = namedRoot?.Name;
            var activeName = GetCurrentViewActiveRegionName();

            SelectNamedRegion(selection);
            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);

            // Если удалённая область была активной в виде, ACTIVE выключается.
            if (!string.IsNullOrEmpty(removedName) &&
                string.Equals(removedName, activeName, StringComparison.Ordinal))
            {
                ActiveRegionComboBox.SelectedItem =
                    _activeRegionItems.FirstOrDefault();

                ApplyActiveRegionSelection();
            }
            else
            {
                ApplyPreview();
            }

            UpdateButtonsState();
        }

        /// <summary>
        /// Removes a typed node and moves the selection to the item the editor returns. A named
        /// root goes to the list box and any other node to the tree; when nothing is returned, the
        /// first named root is selected.
        /// </summary>
        private void RemoveTypedTreeItem(ClippingRegionTreeItem selected)
        {
            var dataRegions = GetDataRegions();
            if (selected == null || dataRegions == null)
                return;

            ClippingRegionTreeItem? selection = null;
            var removed = false;

            // Пока дерево перестраивается, WPF может сам обновить SelectedItem
            // и затереть наш выбор. Временно снимаем привязку ItemsSource
            // и подавляем события смены выбора.
            RunWithoutTreeBinding(() =>
            {
                // Runs without the ItemsSource binding, so that WPF's own SelectedItem updates
                // during the restructure neither raise events nor overwrite the multi-selection.
                removed = ClippingRegionTreeEditor.TryRemoveItem(selected, RegionsTree, dataRegions, out selection);
            });

            if (!removed)
                return;

            // The multi-selection becomes the next typed item, or empty when the next item is a
            // named root or absent.
            ReplaceMultiSelection(selection != null && !selection.IsNamedRoot
                ? new[] { selection }
                : null);

            if (selection != null)
            {
                if (selection.IsNamedRoot)
                    SelectNamedRegion(selection);
                else
                    SelectTreeItem(selection);
            }
            else
            {
                SelectNamedRegion(RegionsTree.FirstOrDefault());
            }

            ApplyPreview();
            UpdateButtonsState();
        }

        /// <summary>
        /// Detaches the TreeView's ItemsSource binding while the action runs and restores the same
        /// Binding afterwards, even if the action throws. Both flags stay set for the whole call.
        /// When no binding existed, none is restored.
        /// </summary>
        private void RunWithoutTreeBinding(Action action)
        {
            var savedBinding = BindingOperations.GetBinding(ClippingRegionsTreeView, ItemsControl.ItemsSourceProperty);
            _suppressRegionSelectionChanged = true;
            _keepMultiSelection = true;

            try
            {
                BindingOperations.ClearBinding(ClippingRegionsTreeView, ItemsControl.ItemsSourceProperty);
                action();
            }
            finally
            {
                if (savedBinding != null)
                    ClippingRegionsTreeView.SetBinding(ItemsControl.ItemsSourceProperty, savedBinding);

                _keepMultiSelection = false;
                _suppressRegionSelectionChanged = false;
            }
        }

        private void ContextRemoveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected != null)
                RemoveTypedTreeItem(selected);
        }

        /// <summary>
        /// The editor wraps the selected node in a new inverter node; a null result means no
        /// change.
        /// </summary>
        private void ContextWrapInvertedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected == null)
                return;

            var wrapper = ClippingRegionTreeEditor.WrapInInverted(selected);
            if (wrapper == null)
                return;

            SelectTreeItem(wrapper);
            ApplyPreview();
            UpdateButtonsState();
        }

        /// <summary>
        /// The single child is captured before unwrapping, because the inverter node leaves the
        /// tree and the child is then selected in its place.
        /// </summary>
        private void ContextUnwrapInvertedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected?.NodeKind != ClippingRegionTreeNodeKind.Inverter)
                return;

            var child = selected.Children.FirstOrDefault();
            if (child == null)
                return;

            if (!ClippingRegionTreeEditor.UnwrapInverted(selected))
                return;

            SelectTreeItem(child);
            ApplyPreview();
            UpdateButtonsState();
        }

        /// <summary>
        /// The menu is rebuilt on every open. Add operand appears inside a boolean node, Replace
        /// only for terminal nodes, Wrap for one selected non-inverter, and Unwrap for an inverter.
        /// Remove is always present, enabled only when the editor allows removal.
        /// </summary>
        private void RegionTreeContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            var menu = sender as ContextMenu;
            if (menu == null)
                return;

            menu.Items.Clear();

            var selected = GetSelectedTypedTreeItem();
            var selectedIsInverter = selected?.NodeKind == ClippingRegionTreeNodeKind.Inverter;
            // Wrap requires a multi-selection of exactly one item, matching the toolbar's inverter
            // rule.
            var canWrap = GetMultiSelectedItems().Count == 1 && selected != null && !selectedIsInverter;
            var selectedIsTerminal = selected?.NodeKind == ClippingRegionTreeNodeKind.Terminal;

            var enclosingBoolean = ClippingRegionTreeEditor.FindEnclosingBoolean(selected);

            if (enclosingBoolean != null)
            {
                var addOperandItem = new MenuItem { Header = Properties.Resources.IDS_ClippingRegions_AddOperand };
                PopulateKindMenuItems(addOperandItem.Items, forOperand: true, OnAddOperandKindSelected);
                menu.Items.Add(addOperandItem);
            }

            if (selectedIsTerminal)
            {
                var replaceItem = new MenuItem { Header = Properties.Resources.IDS_ClippingRegions_ReplaceRegion };
                PopulateKindMenuItems(replaceItem.Items, forOperand: false, OnReplaceRegionKindSelected);
                menu.Items.Add(replaceItem);
            }

            // Separators are added only after groups that produced items, so the menu never begins
            // with a separator.
            if (enclosingBoolean != null || selectedIsTerminal)
                menu.Items.Add(new Separator());

            if (canWrap)
            {
                var wrapItem = new MenuItem { Header = Properties.Resources.IDS_ClippingRegions_WrapInverted };
                wrapItem.Click += ContextWrapInvertedMenuItem_Click;
                menu.Items.Add(wrapItem);
            }

            if (selectedIsInverter)
            {
                var unwrapItem = new MenuItem { Header = Properties.Resources.IDS_ClippingRegions_UnwrapInverted };
                unwrapItem.Click += ContextUnwrapInvertedMenuItem_Click;
                menu.Items.Add(unwrapItem);
            }

            if (canWrap || selectedIsInverter)
                menu.Items.Add(new Separator());

            var removeItem = new MenuItem
            {
                Header = Properties.Resources.IDS_Cut_RemoveSelected,
                IsEnabled = selected != null && ClippingRegionTreeEditor.CanRemoveItem(selected)
            };
            removeItem.Click += ContextRemoveMenuItem_Click;
            menu.Items.Add(removeItem);
        }

        /// <summary>
        /// Fills a submenu with kind groups. The 3D group is always added, even if every 3D kind is
        /// hidden. The 2D group is added only when one of its kinds is visible, and composite kinds
        /// are offered only when not adding an operand.
        /// </summary>
        private void PopulateKindMenuItems(
            ItemCollection items,
            bool forOperand,
            RoutedEventHandler clickHandler)
        {
            items.Clear();

            items.Add(ClippingRegionMenuFactory.CreateGroupMenuItem(
                Properties.Resources.IDS_ClippingRegions_Group3D,
                CreateKindItems(forOperand, clickHandler,
                    ClippingRegionKind.BoundingBox,
                    ClippingRegionKind.Cylinder,
                    ClippingRegionKind.Sphere,
                    ClippingRegionKind.Polyhedron)));

            var item2dKinds = CreateKindItems(forOperand, clickHandler,
                ClippingRegionKind.Rectangle,
                ClippingRegionKind.Circular,
                ClippingRegionKind.Polygon);

            if (item2dKinds.Length > 0)
            {
                items.Add(ClippingRegionMenuFactory.CreateGroupMenuItem(
                    Properties.Resources.IDS_ClippingRegions_Group2D,
                    item2dKinds));
            }

            // Composite kinds are left out of operand menus.
            if (!forOperand)
            {
                items.Add(ClippingRegionMenuFactory.CreateGroupMenuItem(
                    Properties.Resources.IDS_ClippingRegions_GroupComposite,
                    CreateKindItems(forOperand, clickHandler,
                        ClippingRegionKind.CompositeUnion,
                        ClippingRegionKind.CompositeIntersection)));
            }
        }

        /// <summary>
        /// Kinds hidden on the toolbar are filtered out, so the menus offer the same kinds as the
        /// toolbar.
        /// </summary>
        private static MenuItem[] CreateKindItems(
            bool forOperand,
            RoutedEventHandler clickHandler,
            params ClippingRegionKind[] kinds)
        {
            var list = new List<MenuItem>();

            foreach (var kind in kinds)
            {
                if (!ClippingRegionKindButtonFactory.IsKindVisibleOnToolbar(kind))
                    continue;

                list.Add(ClippingRegionMenuFactory.CreateKindMenuItem(kind, clickHandler, forOperand));
            }

            return list.ToArray();
        }

        private void OnAddOperandKindSelected(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is ClippingRegionMenuTag tag))
                return;

            var selected = GetSelectedTypedTreeItem();
            var booleanNode = ClippingRegionTreeEditor.FindEnclosingBoolean(selected);
            if (booleanNode == null)
                return;

            var wrapper = ClippingRegionTreeEditor.AddOperand(booleanNode, tag.Kind);
            if (wrapper == null)
                return;

            SelectTreeItem(wrapper);
            ApplyPreview();
            UpdateButtonsState();
        }

        private void OnReplaceRegionKindSelected(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem) || !(menuItem.Tag is ClippingRegionMenuTag tag))
                return;

            var selected = GetSelectedTypedTreeItem();
            var namedRoot = SelectedNamedRegion;

            // Пустое глобальное множество (только корень области, без операнда):
            // ПКМ по корню → то же создание, что и по кнопкам панели «Добавить»
            // (wrapper и дочерний регион), без WrapInverted.
            if (selected == null && namedRoot?.Children.Count == 0)
            {
                // The new region gets a wrapper item under the named root, as the toolbar buttons
                // do, and the root is synced so its data sees the new child.
                var newRegion = ClippingRegionFactory.Create(tag.Kind);
                var wrapper = ClippingRegionTreeEditor.CreateWrapperItem(newRegion, namedRoot);
                namedRoot.Children.Add(wrapper);
                ClippingRegionTreeEditor.SyncNamedRegionRoot(namedRoot);

                SelectTreeItem(wrapper);
                ApplyPreview();
                UpdateButtonsState();
                return;
            }

            if (selected == null)
                return;

            // Otherwise the selected node's region is replaced by a new one of the chosen kind; a
            // null result means nothing changed.
            var replaced = ClippingRegionTreeEditor.ReplaceRegion(selected, tag.Kind);
            if (replaced == null)
                return;

            SelectTreeItem(replaced);
            ApplyPreview();
            UpdateButtonsState();
        }

        /// <summary>
        /// A double left-click on a named root's text starts renaming; the event is marked handled,
        /// and typed nodes are ignored.
        /// </summary>
        private void RegionNameTextBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2 || e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;

            if (!(sender is TextBlock textBlock))
                return;

            var item = textBlock.DataContext as ClippingRegionTreeItem;
            if (item == null || !item.IsNamedRoot)
                return;

            BeginRegionNameEdit(item, FindSiblingTextBox(textBlock));
            e.Handled = true;
        }

        private void RegionNameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return commits; other keys go on to the text box.
            if (e.Key != System.Windows.Input.Key.Return)
                return;

            if (!(sender is TextBox textBox))
                return;

            EndRegionNameEdit(textBox);
            e.Handled = true;
        }

        /// <summary>
        /// Losing focus also commits, so clicking elsewhere finishes the rename.
        /// </summary>
        private void RegionNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            EndRegionNameEdit(textBox);
        }

        /// <summary>
        /// Stops editing on every other root first, so only one name is edited at a time, and
        /// remembers the old name. Focus and select-all are queued on the dispatcher at Input
        /// priority instead of running at once.
        /// </summary>
        private void BeginRegionNameEdit(ClippingRegionTreeItem item, TextBox? textBox)
        {
            if (item == null || !item.IsNamedRoot)
                return;

            foreach (var root in RegionsTree)
                root.IsEditingName = false;

            _regionNameBeforeEdit = item.Name;
            item.IsEditingName = true;

            if (textBox == null)
                return;

            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                textBox.Focus();
                textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Enter and LostFocus both end here; the IsEditingName check makes the second call do
        /// nothing. Example: renaming active root A to B gives oldName A, which matches the view's
        /// active name A, so the render's name becomes B before the combo reloads and selects B.
        /// </summary>
        private void EndRegionNameEdit(TextBox textBox)
        {
            if (textBox == null)
                return;

            var item = textBox.DataContext as ClippingRegionTreeItem;
            if (item == null || !item.IsNamedRoot)
                return;

            if (!item.IsEditingName)
                return;

            item.IsEditingName = false;

            var oldName = _regionNameBeforeEdit;
            _regionNameBeforeEdit = null;

            // Pushes the new name from the tree item into its named region data.
            ClippingRegionTreeEditor.SyncNamedRegionRoot(item);

            // Переименование обновляет NamedRegion и ACTIVE-список без изменения ACTIVE вида.
            // Нужно обновить активный регион вида, если он указывал на старое имя.
            var activeName = GetCurrentViewActiveRegionName();

            if (!string.IsNullOrEmpty(oldName) &&
                !string.IsNullOrEmpty(activeName) &&
                string.Equals(activeName, oldName, StringComparison.Ordinal))
            {
                var renderer = GetActiveRender();
                if (renderer != null)
                    renderer.ActiveClippingRegionName = item.Name;
            }

            LoadActiveRegionComboBox(selectCurrentViewActiveRegion: true);

            ApplyPreview();
        }

        /// <summary>
        /// Returns the first TextBox among the children of the TextBlock's parent panel, or null
        /// when the parent is not a Panel.
        /// </summary>
        private static TextBox? FindSiblingTextBox(TextBlock textBlock)
        {
            var parent = textBlock.Parent as System.Windows.Controls.Panel;
            if (parent == null)
                return null;

            foreach (var child in parent.Children)
            {
                if (child is TextBox textBox)
                    return textBox;
            }

            return null;
        }

        /// <summary>
        /// Deferred at Loaded priority so that containers for newly added items exist. It then
        /// expands the ancestors, selects, scrolls into view, focuses and raises
        /// RegionSelectionChanged; when no container is found it does nothing.
        /// </summary>
        private void SelectTreeItem(ClippingRegionTreeItem? item)
        {
            if (item == null)
                return;

            ClippingRegionsTreeView.Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureTreeItemExpanded(item);
                ClippingRegionsTreeView.UpdateLayout();

                var container = FindTreeViewItemContainer(ClippingRegionsTreeView, item);
                if (container == null)
                    return;

                container.IsSelected = true;
                container.BringIntoView();
                container.Focus();
                RaiseRegionSelectionChanged();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Collects the item and its ancestors below the named root, outermost first, and expands
        /// their containers level by level, starting at the TreeView itself. The item is in the
        /// chain, so it is expanded too. The walk stops at the first level with no generated
        /// container.
        /// </summary>
        private void EnsureTreeItemExpanded(ClippingRegionTreeItem item)
        {
            var chain = new List<ClippingRegionTreeItem>();
            for (var current = item; current != null && !current.IsNamedRoot; current = current.Parent)
                chain.Add(current);

            chain.Reverse();

            ItemsControl parentContainer = ClippingRegionsTreeView;
            foreach (var ancestor in chain)
            {
                parentContainer.UpdateLayout();

                if (!(parentContainer.ItemContainerGenerator.ContainerFromItem(ancestor) is TreeViewItem container))
                    break;

                container.IsExpanded = true;
                parentContainer = container;
            }
        }

        /// <summary>
        /// Depth-first search through generated containers. A branch whose child containers are not
        /// generated is skipped, so the result may be null until the ancestors are expanded and
        /// laid out.
        /// </summary>
        private static TreeViewItem? FindTreeViewItemContainer(ItemsControl? itemsControl, object item)
        {
            if (itemsControl == null || item == null)
                return null;

            if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
                return direct;

            foreach (var child in itemsControl.Items)
            {
                if (itemsControl.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem childContainer)
                    continue;

                var found = FindTreeViewItemContainer(childContainer, item);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Always flushes the tree into the data first, even when no preview can be shown. With an
        /// object, an active render and a View3D, it applies the object's transformation, chooses
        /// the region to show, syncs screen-space regions for it, and updates the render with that
        /// region and a freshly computed matrix before redrawing.
        /// </summary>
        internal void ApplyPreview()
        {
            // Синхронизируем дерево с данными
            SyncTreeToData();

            var pointCloudObject = SelectedObject?.PointCloudObject;
            var renderer = GetActiveRender();
            var activeView3D = _document?.ActiveView as View3D;
            if (pointCloudObject == null || renderer == null || activeView3D == null)
                return;

            pointCloudObject.ApplyTransformation();
            // No region is shown while circular placement is in progress; a null region is still
            // passed to the render below.
            var clippingRegion = Command?.IsCircularPlacementInProgress == true
                ? null
                : TryGetPreviewClippingRegionWhenActive();

            if (clippingRegion != null)
                ScreenClippingRegionHelper.SyncScreenRegions(clippingRegion, renderer, activeView3D);

            var transformationMatrix = pointCloudObject.CalculateTransformationMatrix(renderer);

            // Обновляем область клиппинга с новой матрицей трансформации
            renderer.UpdateClippingRegions(clippingRegion, transformationMatrix);

            _document?.Redraw();
        }

        /// <summary>
        /// Returns a region only when the ACTIVE combo names the named root that owns the current
        /// selection. Example: ACTIVE is A and a node under root B is selected, so the result is
        /// null and editing B does not change the view's clipping.
        /// </summary>
        private ClippingRegion? TryGetPreviewClippingRegionWhenActive()
        {
            var activeName = GetSelectedActiveRegionName();

            if (string.IsNullOrEmpty(activeName))
                return null;

            var previewRoot = GetPreviewNamedRoot();

            if (previewRoot == null ||
                string.IsNullOrWhiteSpace(previewRoot.Name) ||
                !string.Equals(activeName, previewRoot.Name, StringComparison.Ordinal))
            {
                return null;
            }

            return TryGetPreviewClippingRegion();
        }

        /// <summary>
        /// Region of the named root that owns the current tree selection, or of the list-box
        /// selection; returned only when ClippingRegionPreviewRules.IsEffectiveForRender accepts
        /// it.
        /// </summary>
        internal ClippingRegion? TryGetPreviewClippingRegion()
        {
            var namedRoot = GetPreviewNamedRoot();
            var region = namedRoot?.NamedRegion?.Region;

            if (region == null || !ClippingRegionPreviewRules.IsEffectiveForRender(region))
                return null;

            return region;
        }

        /// <summary>
        /// A tree selection takes priority, and its root is found through the editor; otherwise the
        /// list-box root is used.
        /// </summary>
        private ClippingRegionTreeItem? GetPreviewNamedRoot()
        {
            var selected = GetSelectedTypedTreeItem();
            if (selected != null)
                return ClippingRegionTreeEditor.FindNamedRoot(selected);

            return SelectedNamedRegion;
        }

        /// <summary>
        /// Writes every named root's tree state into its NamedClippingRegion data.
        /// </summary>
        private void SyncTreeToData()
        {
            foreach (var root in RegionsTree)
                ClippingRegionTreeEditor.SyncNamedRegionRoot(root);
        }

        /// <summary>
        /// Public commit path: flushes the tree and then pushes the ACTIVE combo choice into the
        /// active render.
        /// </summary>
        public void ApplyToPointCloud()
        {
            SyncTreeToData();
            ApplyActiveRegionSelection();
        }

        /// <summary>
        /// Handles multi-selection before the TreeViewItem's own click handling. Clicks on expander
        /// toggles are ignored. Because the preview event tunnels through every ancestor
        /// TreeViewItem, only the container actually clicked acts. Named roots are skipped.
        /// </summary>
        public void RegionTreeItem_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IsExpanderClick(e.OriginalSource as System.Windows.DependencyObject))
                return;

            if (!(sender is System.Windows.Controls.TreeViewItem container))
                return;

            var clickedContainer = FindTreeViewItemFromSource(e.OriginalSource as System.Windows.DependencyObject);
            if (clickedContainer != container)
                return;

            var item = container.DataContext as ClippingRegionTreeItem;
            if (item == null || item.IsNamedRoot)
                return;

            var modifiers = System.Windows.Input.Keyboard.Modifiers;

            // Ctrl toggles the item. Removing it selects the last remaining item without a reset,
            // or deselects the container when none remain. Adding it also makes it the anchor.
            // Handled stops the default click from replacing the set.
            if ((modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                if (_multiSelection.Contains(item))
                {
                    item.IsMultiSelected = false;
                    _multiSelection.Remove(item);
                    RefreshMultiHighlight();
                    e.Handled = true;
                    var newSelection = _multiSelection.LastOrDefault();
                    if (newSelection != null)
                        SelectContainerWithoutReset(newSelection);
                    else
                    {
                        _keepMultiSelection = true;
                        // The flag keeps the resulting SelectedItemChanged from resetting the now
                        // empty set.
                        try { container.IsSelected = false; }
                        finally { _keepMultiSelection = false; }
                    }
                }
                else
                {
                    if (!_multiSelection.Contains(item))
                        _multiSelection.Add(item);

                    _selectionAnchor = item;
                    RefreshMultiHighlight();
                    e.Handled = true;
                    SelectContainerWithoutReset(item);
                }

                UpdateButtonsState();
                RaiseRegionSelectionChanged();
                return;
            }

            // Shift selects the flat range from the anchor to the clicked item; the anchor itself
            // does not move.
            if ((modifiers & System.Windows.Input.ModifierKeys.Shift) == System.Windows.Input.ModifierKeys.Shift)
            {
                SelectRange(item);
                e.Handled = true;
                SelectContainerWithoutReset(item);
                UpdateButtonsState();
                RaiseRegionSelectionChanged();
                return;
            }

            // A plain click makes the item the anchor. SelectedItemChanged does not fire when the
            // item was already selected, so a larger set is reduced to it here.
            _selectionAnchor = item;

            if (container.IsSelected && _multiSelection.Count > 1)
            {
                ReplaceMultiSelection(new[] { item });
                UpdateButtonsState();
                RaiseRegionSelectionChanged();
            }
        }

        /// <summary>
        /// Selects and focuses the item's container while keeping the current multi-selection; when
        /// the container cannot be found, nothing is selected.
        /// </summary>
        private void SelectContainerWithoutReset(ClippingRegionTreeItem item)
        {
            if (item == null)
                return;

            EnsureTreeItemExpanded(item);
            ClippingRegionsTreeView.UpdateLayout();

            var container = FindTreeViewItemContainer(ClippingRegionsTreeView, item);
            if (container == null)
                return;

            _keepMultiSelection = true;
            try
            {
                container.IsSelected = true;
                container.Focus();
            }
            finally
            {
                _keepMultiSelection = false;
            }

        }

        /// <summary>
        /// Uses the flat node order from EnumerateTypedNodes for the selected root. Example: nodes
        /// [a, b, c, d] with anchor b and a click on d give b, c, d. An anchor that is missing or
        /// outside this root falls back to the target, which selects only the target.
        /// </summary>
        private void SelectRange(ClippingRegionTreeItem target)
        {
            var namedRoot = SelectedNamedRegion;
            var nodes = ClippingRegionTreeEditor.EnumerateTypedNodes(namedRoot);
            var targetIndex = nodes.IndexOf(target);
            if (targetIndex < 0)
                return;

            var anchorIndex = _selectionAnchor != null ? nodes.IndexOf(_selectionAnchor) : targetIndex;
            if (anchorIndex < 0)
                anchorIndex = targetIndex;

            var start = Math.Min(anchorIndex, targetIndex);
            var end = Math.Max(anchorIndex, targetIndex);

            var rangeItems = new List<ClippingRegionTreeItem>();
            for (var i = start; i <= end; i++)
                rangeItems.Add(nodes[i]);

            ReplaceMultiSelection(rangeItems);
        }

        /// <summary>
        /// Removes in place the items that are no longer inside the selected named root and clears
        /// their highlight, then returns a copy, so callers cannot change the field.
        /// </summary>
        private List<ClippingRegionTreeItem> GetMultiSelectedItems()
        {
            var namedRoot = SelectedNamedRegion;

            // Iterates backwards so that RemoveAt does not shift items that are still to be
            // checked.
            for (var i = _multiSelection.Count - 1; i >= 0; i--)
            {
                var item = _multiSelection[i];
                if (item == null || !ClippingRegionTreeEditor.IsInNamedRoot(namedRoot, item))
                {
                    if (item != null)
                        item.IsMultiSelected = false;
                    _multiSelection.RemoveAt(i);
                }
            }

            return new List<ClippingRegionTreeItem>(_multiSelection);
        }

        /// <summary>
        /// Clears the highlight on the old set, then adds the new items, skipping nulls, named
        /// roots and duplicates; a null argument leaves the set empty.
        /// </summary>
        private void ReplaceMultiSelection(IList<ClippingRegionTreeItem>? items)
        {
            foreach (var current in _multiSelection)
            {
                if (current != null)
                    current.IsMultiSelected = false;
            }

            _multiSelection.Clear();

            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item == null || item.IsNamedRoot || _multiSelection.Contains(item))
                        continue;

                    _multiSelection.Add(item);
                }
            }

            RefreshMultiHighlight();
        }

        /// <summary>
        /// IsMultiSelected is true for every item only when the set holds two or more; with a
        /// single item its flag is set false.
        /// </summary>
        private void RefreshMultiHighlight()
        {
            var highlight = _multiSelection.Count >= 2;
            foreach (var item in _multiSelection)
                item.IsMultiSelected = highlight;
        }

        /// <summary>
        /// Walks up the visual tree from the click source to the nearest TreeViewItem.
        /// </summary>
        private static System.Windows.Controls.TreeViewItem? FindTreeViewItemFromSource(System.Windows.DependencyObject? source)
        {
            while (source != null)
            {
                if (source is System.Windows.Controls.TreeViewItem item)
                    return item;

                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        /// <summary>
        /// True when a ToggleButton comes before the nearest TreeViewItem while walking up from the
        /// source; this covers the item's expander arrow and any toggle inside the item's content.
        /// </summary>
        private static bool IsExpanderClick(System.Windows.DependencyObject? source)
        {
            while (source != null)
            {
                if (source is System.Windows.Controls.Primitives.ToggleButton)
                    return true;

                if (source is System.Windows.Controls.TreeViewItem)
                    return false;

                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }

            return false;
        }
    }
}
