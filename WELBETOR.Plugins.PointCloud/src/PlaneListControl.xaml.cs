/*
 * A WPF control shows two host-owned collections, picked planes and the points of "several points"
 * mode, and a check box switches which list and toolbar are visible. User actions mostly become
 * events: removing, switching mode, changing the fit method and clearing points are reported for
 * the host to act on, and only the plane Clear button changes a collection itself. The host can
 * push mode and fit method back in through the WithoutNotify setters, which raise a suppression
 * flag so the change handlers stay silent. Column widths are computed from the list's actual width
 * on Loaded and on every resize.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WELBETOR.Plugins.PointCloud
{
    public partial class PlaneListControl : UserControl
    {
        /// <summary>
        /// Supplied by the host and bound as the plane list's ItemsSource. It must not be null,
        /// because the constructor subscribes to its CollectionChanged without a check.
        /// </summary>
        private ObservableCollection<SelectedPlane> _selectedPlanes;
        /// <summary>
        /// Never null after construction, because a null argument is replaced by a new empty
        /// collection.
        /// </summary>
        private ObservableCollection<SelectedPoint> _severalModePoints;
        /// <summary>
        /// Raised while code sets the check box itself, so the check box handler returns early and
        /// the host hears no echo of its own call.
        /// </summary>
        private bool _suppressSeveralPointsCheckBoxEvents;
        /// <summary>
        /// Raised while the combo box is filled or set from code, so the selection handler raises
        /// no fit-method event.
        /// </summary>
        private bool _suppressSeveralPointsFitMethodEvents;

        /// <summary>
        /// Follows the plane list's selected item, and is set back to null when the control enters
        /// several-points mode.
        /// </summary>
        public SelectedPlane SelectedPlane { get; private set; }
        public SelectedPoint SelectedSeveralPoint { get; private set; }

        /// <summary>
        /// False when the box is unchecked, indeterminate, or not yet created.
        /// </summary>
        public bool IsAtSeveralPointsMode => AtSeveralPointsCheckBox?.IsChecked == true;

        public event EventHandler<SelectedPlaneEventArgs> SelectedPlaneChanged;
        public event EventHandler<SelectedPlaneEventArgs> PlaneRemoved;
        public event EventHandler<SeveralPointsModeChangedEventArgs> SeveralPointsModeChanged;
        public event EventHandler<SelectedPointEventArgs> SeveralPointsSelectionChanged;
        public event EventHandler<SelectedPointEventArgs> SeveralPointRemoved;
        public event EventHandler SeveralPointsClearRequested;
        public event EventHandler<SeveralPointsPlaneFitMethodEventArgs> SeveralPointsPlaneFitMethodChanged;

        public PlaneListControl(ObservableCollection<SelectedPlane> selectedPlanes, ObservableCollection<SelectedPoint> severalModePoints)
        {
            // Must come first, because the named XAML elements used below are null until it runs.
            InitializeComponent();

            _selectedPlanes = selectedPlanes;
            _severalModePoints = severalModePoints ?? new ObservableCollection<SelectedPoint>();
            // Subscribed only for the auto-scroll in SelectedPlanes_CollectionChanged.
            _selectedPlanes.CollectionChanged += SelectedPlanes_CollectionChanged;

            PlanesListView.ItemsSource = _selectedPlanes;
            SeveralPointsListView.ItemsSource = _severalModePoints;

            _severalModePoints.CollectionChanged += SeveralModePoints_CollectionChanged;


            // Ensure content expands to fill the host instead of shrinking to auto size.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Background = SystemColors.WindowBrush;
            // NaN means auto size, which lets the stretch alignments above take effect.
            Width = double.NaN;
            Height = double.NaN;
            MinWidth = 0;
            MinHeight = 0;
            MaxWidth = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;

            // Column widths depend on ActualWidth, which is only known after layout, so they are
            // first computed on Loaded.
            Loaded += PlaneListControl_Loaded;

            LoadRemoveButtonIcon();
            RemoveButton.ToolTip = new ToolTip { Content = PointCloud.Properties.Resources.IDS_PlaneList_RemoveSelected };
            // Keeps the tooltip visible while the button is disabled, for example when nothing is
            // selected.
            ToolTipService.SetShowOnDisabled(RemoveButton, true);

            LoadClearButtonIcon();
            ClearButton.ToolTip = new ToolTip { Content = PointCloud.Properties.Resources.IDS_PlaneList_ClearAll };
            ToolTipService.SetShowOnDisabled(ClearButton, true);

            // Tooltips for severals-point-mode buttons
            LoadSeveralPointsButtonIcons();
            SeveralPointsRemoveButton.ToolTip = new ToolTip { Content = PointCloud.Properties.Resources.IDS_NodeList_RemoveSelected };
            ToolTipService.SetShowOnDisabled(SeveralPointsRemoveButton, true);
            SeveralPointsClearButton.ToolTip = new ToolTip { Content = PointCloud.Properties.Resources.IDS_NodeList_ClearAll };
            ToolTipService.SetShowOnDisabled(SeveralPointsClearButton, true);

            // The list is filled with its own flag raised, so setting the default item sends no
            // event. The mode UI is set directly, so the control starts in plane mode without
            // raising SeveralPointsModeChanged.
            PopulateSeveralPointsFitMethods();
            UpdateSeveralPointsModeUi(false);
        }

        /// <summary>
        /// Adds the three methods in a fixed order, which makes index 0, CrossProductPairs, the
        /// default. The finally block resets the flag even if a resource lookup throws.
        /// </summary>
        private void PopulateSeveralPointsFitMethods()
        {
            _suppressSeveralPointsFitMethodEvents = true;
            try
            {
                SeveralPointsFitMethodComboBox.Items.Clear();
                SeveralPointsFitMethodComboBox.Items.Add(new SeveralPointsFitMethodListItem(
                    SeveralPointsPlaneFitMethod.CrossProductPairs,
                    PointCloud.Properties.Resources.IDS_PlaneList_PlaneFitMethod_CrossProducts));
                SeveralPointsFitMethodComboBox.Items.Add(new SeveralPointsFitMethodListItem(
                    SeveralPointsPlaneFitMethod.LeastSquaresCovarianceEigen,
                    PointCloud.Properties.Resources.IDS_PlaneList_PlaneFitMethod_LsCovarianceEigen));
                SeveralPointsFitMethodComboBox.Items.Add(new SeveralPointsFitMethodListItem(
                    SeveralPointsPlaneFitMethod.LeastSquaresSvdGramMatrix,
                    PointCloud.Properties.Resources.IDS_PlaneList_PlaneFitMethod_LsSvdGram));
                SeveralPointsFitMethodComboBox.SelectedIndex = 0;
            }
            finally
            {
                _suppressSeveralPointsFitMethodEvents = false;
            }
        }

        /// <summary>
        /// Selects the item whose Method matches. A method that is not in the list falls back to
        /// the first item. The early return still runs the finally block, so the flag is always
        /// reset.
        /// </summary>
        public void SetSeveralPointsFitMethodWithoutNotify(SeveralPointsPlaneFitMethod method)
        {
            _suppressSeveralPointsFitMethodEvents = true;
            try
            {
                foreach (SeveralPointsFitMethodListItem item in SeveralPointsFitMethodComboBox.Items)
                {
                    if (item.Method == method)
                    {
                        SeveralPointsFitMethodComboBox.SelectedItem = item;
                        return;
                    }
                }
                SeveralPointsFitMethodComboBox.SelectedIndex = 0;
            }
            finally
            {
                _suppressSeveralPointsFitMethodEvents = false;
            }
        }

        /// <summary>
        /// Only selections made by the user reach the host. A null selection, as after Items.Clear,
        /// fails the pattern match, so nothing is raised.
        /// </summary>
        private void SeveralPointsFitMethodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSeveralPointsFitMethodEvents) return;
            if (SeveralPointsFitMethodComboBox.SelectedItem is SeveralPointsFitMethodListItem selected)
            {
                SeveralPointsPlaneFitMethodChanged?.Invoke(this, new SeveralPointsPlaneFitMethodEventArgs
                {
                    Method = selected.Method
                });
            }
        }

        /// <summary>
        /// Only Add actions scroll. Removals and resets are ignored. The last item is the new one
        /// when points are appended. Off the UI thread the scroll is queued through the dispatcher,
        /// because the ListView may only be touched from its own thread.
        /// </summary>
        private void SeveralModePoints_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && _severalModePoints != null && _severalModePoints.Count > 0)
            {
                var last = _severalModePoints[_severalModePoints.Count - 1];
                if (Dispatcher.CheckAccess())
                    SeveralPointsListView.ScrollIntoView(last);
                else
                    Dispatcher.BeginInvoke((Action)(() => SeveralPointsListView.ScrollIntoView(last)), System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Converts the two toolbar icons into WPF images. Each GDI bitmap is written to an
        /// in-memory PNG, and a BitmapImage is decoded from those bytes. OnLoad reads the whole
        /// stream during EndInit, so the stream need not be kept. Freeze makes the image read-only
        /// and usable from other threads. Any exception leaves the icons without an image.
        /// </summary>
        private void LoadSeveralPointsButtonIcons()
        {
            try
            {
                if (PointCloud.Properties.Resources.IDI_RemoveSel != null)
                {
                    using (var bmp = PointCloud.Properties.Resources.IDI_RemoveSel.ToBitmap())
                    {
                        byte[] imageData;
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            imageData = ms.ToArray();
                        }
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = new System.IO.MemoryStream(imageData);
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        SeveralPointsRemoveButtonIcon.Source = bi;
                    }
                }
                // Uses the same conversion as above, for the clear button.
                if (PointCloud.Properties.Resources.IDI_RemoveAll != null)
                {
                    using (var bmp = PointCloud.Properties.Resources.IDI_RemoveAll.ToBitmap())
                    {
                        byte[] imageData;
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            imageData = ms.ToArray();
                        }
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.StreamSource = new System.IO.MemoryStream(imageData);
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        SeveralPointsClearButtonIcon.Source = bi;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets the host sync the mode without an echo. Setting IsChecked fires the check box
        /// handler, which returns early while the flag is up, so the layout update that handler
        /// would do is called here instead.
        /// </summary>
        public void SetSeveralPointsModeWithoutNotify(bool atSeveral)
        {
            _suppressSeveralPointsCheckBoxEvents = true;
            try
            {
                AtSeveralPointsCheckBox.IsChecked = atSeveral;
                UpdateSeveralPointsModeUi(atSeveral);
            }
            finally
            {
                _suppressSeveralPointsCheckBoxEvents = false;
            }
        }

        /// <summary>
        /// Indeterminate counts as unchecked. The layout is switched before listeners are told, so
        /// handlers already see the new visibility.
        /// </summary>
        private void AtSeveralPointsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressSeveralPointsCheckBoxEvents) return;

            bool atSeveral = AtSeveralPointsCheckBox.IsChecked == true;
            UpdateSeveralPointsModeUi(atSeveral);
            SeveralPointsModeChanged?.Invoke(this, new SeveralPointsModeChangedEventArgs
            {
                AtSeveralPoints = atSeveral
            });
        }

        /// <summary>
        /// Shows one mode's list and toolbar and collapses the other's. It also clears the hidden
        /// mode's selection property and disables its remove button. The ListView's own
        /// SelectedItem is not changed, and no selection event is raised.
        /// </summary>
        private void UpdateSeveralPointsModeUi(bool severalPoints)
        {
            PlanesListLabel.Visibility = severalPoints ? Visibility.Collapsed : Visibility.Visible;
            PlanesListView.Visibility = severalPoints ? Visibility.Collapsed : Visibility.Visible;
            SeveralPointsPanel.Visibility = severalPoints ? Visibility.Visible : Visibility.Collapsed;
            PlanesToolbar.Visibility = severalPoints ? Visibility.Collapsed : Visibility.Visible;

            if (!severalPoints)
            {
                SeveralPointsRemoveButton.IsEnabled = false;
                SelectedSeveralPoint = null;
            }
            else
            {
                RemoveButton.IsEnabled = false;
                SelectedPlane = null;
            }
        }

        /// <summary>
        /// Mirrors SeveralModePoints_CollectionChanged for the plane list: only Add actions scroll,
        /// and calls from other threads are queued through the dispatcher.
        /// </summary>
        private void SelectedPlanes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Auto-scroll to bottom when a new item is added
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && _selectedPlanes != null && _selectedPlanes.Count > 0)
            {
                // As in the point list, the last item is read here and captured, so a queued call
                // still has its plane when the list is cleared meanwhile.
                var last = _selectedPlanes[_selectedPlanes.Count - 1];
                if (Dispatcher.CheckAccess())
                {
                    PlanesListView.ScrollIntoView(last);
                }
                else
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        PlanesListView.ScrollIntoView(last);
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Uses the same PNG round trip as LoadSeveralPointsButtonIcons, with the same resource
        /// image, for the plane toolbar's remove button.
        /// </summary>
        private void LoadRemoveButtonIcon()
        {
            try
            {
                var icon = PointCloud.Properties.Resources.IDI_RemoveSel;
                if (icon != null)
                {
                    using (var bmp = icon.ToBitmap())
                    {
                        byte[] imageData;
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            imageData = ms.ToArray();
                        }

                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = new System.IO.MemoryStream(imageData);
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        RemoveButtonIcon.Source = bitmapImage;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the same conversion again, for the plane toolbar's clear button.
        /// </summary>
        private void LoadClearButtonIcon()
        {
            try
            {
                var icon = PointCloud.Properties.Resources.IDI_RemoveAll;
                if (icon != null)
                {
                    using (var bmp = icon.ToBitmap())
                    {
                        byte[] imageData;
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            imageData = ms.ToArray();
                        }

                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = new System.IO.MemoryStream(imageData);
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        ClearButtonIcon.Source = bitmapImage;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assigns each grid view when the XAML left View unset. Forcing a layout pass gives the
        /// lists an ActualWidth before the widths are computed.
        /// </summary>
        private void PlaneListControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (PlanesListView.View == null && PlanesGridView != null)
            {
                PlanesListView.View = PlanesGridView;
            }
            if (SeveralPointsListView.View == null && SeveralPointsGridView != null)
            {
                SeveralPointsListView.View = SeveralPointsGridView;
            }
            SeveralPointsListView.InvalidateVisual();
            SeveralPointsListView.UpdateLayout();

            UpdateColumnWidths();
            UpdateSeveralPointsColumnWidths();
        }

        private void PlanesListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumnWidths();
        }

        private void SeveralPointsListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSeveralPointsColumnWidths();
        }

        /// <summary>
        /// Holds 20 units back from the list width and splits the rest evenly across the six
        /// coordinate columns. Example: ActualWidth 500 leaves 480, minus an index column of 40
        /// leaves 440, so each column gets about 73.3. A list 20 wide or narrower, as before
        /// layout, keeps its current widths.
        /// </summary>
        private void UpdateColumnWidths()
        {
            if (PlanesGridView == null) return;

            // The 20 units are subtracted before the index column is taken off.
            double availableWidth = PlanesListView.ActualWidth - 20;
            if (availableWidth <= 0) return;

            double indexColumnWidth = IndexColumn.Width;
            double remainingWidth = availableWidth - indexColumnWidth;
            if (remainingWidth < 0) remainingWidth = 0;

            double coordColumnWidth = remainingWidth / 6.0;
            OriginXColumn.Width = coordColumnWidth;
            OriginYColumn.Width = coordColumnWidth;
            OriginZColumn.Width = coordColumnWidth;
            NormalXColumn.Width = coordColumnWidth;
            NormalYColumn.Width = coordColumnWidth;
            NormalZColumn.Width = coordColumnWidth;
        }

        private void UpdateSeveralPointsColumnWidths()
        {
            // Unlike the plane list, the index width here is a constant 40 rather than read from
            // the column. Example: ActualWidth 260 minus 40 and 20 leaves 200, so each column gets
            // about 66.7. When nothing is left over, the widths stay unchanged.
            if (SeveralPointsGridView == null || SeveralPointsListView.ActualWidth <= 0) return;

            // Same equal-width pattern as UpdateColumnWidths for the plane list.
            const double listMargin = 20;
            const double indexColumnWidth = 40;
            double available = SeveralPointsListView.ActualWidth - indexColumnWidth - listMargin;
            if (available > 0)
            {
                double w = available / 3.0;
                SeveralXColumn.Width = w;
                SeveralYColumn.Width = w;
                SeveralZColumn.Width = w;
            }
        }

        /// <summary>
        /// Ignores null and planes that are not in the collection. When the selection actually
        /// changes, setting SelectedItem fires PlanesListView_SelectionChanged, so
        /// SelectedPlaneChanged is raised back to the host.
        /// </summary>
        public void SetSelectedPlane(SelectedPlane plane)
        {
            if (plane != null && _selectedPlanes.Contains(plane))
            {
                PlanesListView.SelectedItem = plane;
                PlanesListView.ScrollIntoView(plane);
            }
        }

        /// <summary>
        /// Works like SetSelectedPlane, and raises SeveralPointsSelectionChanged when the selection
        /// changes.
        /// </summary>
        public void SetSelectedSeveralPoint(SelectedPoint point)
        {
            if (point != null && _severalModePoints != null && _severalModePoints.Contains(point))
            {
                SeveralPointsListView.SelectedItem = point;
                SeveralPointsListView.ScrollIntoView(point);
            }
        }

        /// <summary>
        /// Clearing the selection reports Plane = null and disables the remove button.
        /// </summary>
        private void PlanesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedPlane = PlanesListView.SelectedItem as SelectedPlane;
            RemoveButton.IsEnabled = SelectedPlane != null;
            SelectedPlaneChanged?.Invoke(this, new SelectedPlaneEventArgs { Plane = SelectedPlane });
        }

        /// <summary>
        /// A double-click acts like the remove button. The control only raises PlaneRemoved, and
        /// the host decides whether to take the plane out of the collection.
        /// </summary>
        private void PlanesListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedPlane != null)
            {
                PlaneRemoved?.Invoke(this, new SelectedPlaneEventArgs { Plane = SelectedPlane });
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPlane != null)
            {
                PlaneRemoved?.Invoke(this, new SelectedPlaneEventArgs { Plane = SelectedPlane });
            }
        }

        /// <summary>
        /// Empties the host's collection directly. If a plane was selected, the ListView's own
        /// selection change also reports null, so listeners can receive the null notification
        /// twice.
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPlanes != null)
            {
                _selectedPlanes.Clear();
                SelectedPlaneChanged?.Invoke(this, new SelectedPlaneEventArgs { Plane = null });
            }
        }

        /// <summary>
        /// Keeps the point-mode remove button and selection property in step with the list, as
        /// PlanesListView_SelectionChanged does for planes.
        /// </summary>
        private void SeveralPointsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedSeveralPoint = SeveralPointsListView.SelectedItem as SelectedPoint;
            SeveralPointsRemoveButton.IsEnabled = SelectedSeveralPoint != null;
            SeveralPointsSelectionChanged?.Invoke(this, new SelectedPointEventArgs { Point = SelectedSeveralPoint });
        }

        /// <summary>
        /// Raises SeveralPointRemoved for the current point, the same event as
        /// SeveralPointsRemoveButton_Click.
        /// </summary>
        private void SeveralPointsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedSeveralPoint != null)
                SeveralPointRemoved?.Invoke(this, new SelectedPointEventArgs { Point = SelectedSeveralPoint });
        }

        private void SeveralPointsRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedSeveralPoint != null)
                SeveralPointRemoved?.Invoke(this, new SelectedPointEventArgs { Point = SelectedSeveralPoint });
        }

        /// <summary>
        /// Does not touch the point collection, which is left to the host through the request
        /// event. The control then resets its own selection state and reports a null point.
        /// </summary>
        private void SeveralPointsClearButton_Click(object sender, RoutedEventArgs e)
        {
            SeveralPointsClearRequested?.Invoke(this, EventArgs.Empty);
            SelectedSeveralPoint = null;
            SeveralPointsRemoveButton.IsEnabled = false;
            SeveralPointsSelectionChanged?.Invoke(this, new SelectedPointEventArgs { Point = null });
        }
    }
}
