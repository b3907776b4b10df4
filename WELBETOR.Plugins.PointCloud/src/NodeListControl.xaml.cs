/*
 * Shows a shared, observable list of picked points in a list view and lets the user select, remove
 * or clear them. The collection is owned by the caller and passed in, so items added elsewhere
 * show up here directly. The control scrolls to each new item as it arrives. Selecting a row
 * updates SelectedPoint and raises SelectedPointChanged. Removing a point by double-click, by the
 * Remove button or through Clear takes it out of the shared collection and then raises
 * PointRemoved once for each point. Column widths are recomputed when the control loads and
 * whenever the list view is resized.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    public partial class NodeListControl : UserControl
    {
        /// <summary>
        /// The caller's collection, bound as the list's ItemsSource; adds and removes made here
        /// change the caller's data too.
        /// </summary>
        private ObservableCollection<SelectedPoint> _selectedPoints;
        public event EventHandler<SelectedPointEventArgs> SelectedPointChanged;
        public event EventHandler<SelectedPointEventArgs> PointRemoved;
        /// <summary>
        /// Set only from the list view's selection or cleared by RemovePoint; null whenever no row
        /// is selected.
        /// </summary>
        public SelectedPoint SelectedPoint { get; private set; }
        
        /// <summary>
        /// Ignores null and points not in the bound collection; a match becomes the list's selected
        /// item, which raises PointsListView_SelectionChanged and, through it,
        /// SelectedPointChanged.
        /// </summary>
        public void SetSelectedPoint(SelectedPoint point)
        {
            if (point != null && _selectedPoints.Contains(point))
            {
                PointsListView.SelectedItem = point;
                PointsListView.ScrollIntoView(point);
            }
        }
        
        public NodeListControl(ObservableCollection<SelectedPoint> selectedPoints)
        {
            InitializeComponent();
            _selectedPoints = selectedPoints;
            // Subscribing before binding ItemsSource makes the auto-scroll handler see every later
            // addition.
            _selectedPoints.CollectionChanged += SelectedPoints_CollectionChanged;
            PointsListView.ItemsSource = _selectedPoints;
            
            this.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            this.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
            this.Background = System.Windows.SystemColors.WindowBrush;
            // A NaN width and height with stretch alignment let the hosting window size the
            // control instead of any fixed size.
            this.Width = double.NaN;
            this.Height = double.NaN;
            this.MinWidth = 0;
            this.MinHeight = 0;
            this.MaxWidth = double.PositiveInfinity;
            this.MaxHeight = double.PositiveInfinity;
            this.Loaded += NodeListControl_Loaded;
            
            LoadRemoveButtonIcon();
            RemoveButton.ToolTip = new ToolTip { Content = Properties.Resources.IDS_NodeList_RemoveSelected };
            // Keeps the tooltips visible while the buttons are disabled, which is how RemoveButton
            // stays when nothing is selected.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(RemoveButton, true);
            LoadClearButtonIcon();
            ClearButton.ToolTip = new ToolTip { Content = Properties.Resources.IDS_NodeList_ClearAll };
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(ClearButton, true);
        }
        
        private void SelectedPoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions matter here, and the scroll always targets the last item, so the
            // newest point comes into view after each Add.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (_selectedPoints != null && _selectedPoints.Count > 0)
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        SelectedPoint lastPoint = _selectedPoints[_selectedPoints.Count - 1];
                        PointsListView.ScrollIntoView(lastPoint);
                    }
                    else
                    {
                        // When the change is raised off the UI thread, the scroll is queued on the
                        // dispatcher; the last item is read when the queued action runs, so it may
                        // be a later addition than the one that triggered it.
                        this.Dispatcher.BeginInvoke(new Action(() => 
                        {
                            SelectedPoint lastPoint = _selectedPoints[_selectedPoints.Count - 1];
                            PointsListView.ScrollIntoView(lastPoint);
                        }), System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }
            }
        }
        
        /// <summary>
        /// Converts the resource icon to PNG bytes and loads them into a WPF image; any failure is
        /// swallowed and leaves the button without an icon.
        /// </summary>
        private void LoadRemoveButtonIcon()
        {
            try
            {
                Icon icon = Properties.Resources.IDI_RemoveSel;
                if (icon != null)
                {
                    using (Bitmap bitmap = icon.ToBitmap())
                    {
                        byte[] bytes;
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            bytes = memoryStream.ToArray();
                        }
                        
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = new MemoryStream(bytes);
                        // OnLoad decodes the whole stream during EndInit, and Freeze makes the
                        // image immutable and usable from any thread.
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
        
        private void LoadClearButtonIcon()
        {
            try
            {
                Icon icon = Properties.Resources.IDI_RemoveAll;
                if (icon != null)
                {
                    using (Bitmap bitmap = icon.ToBitmap())
                    {
                        byte[] bytes;
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                            bytes = memoryStream.ToArray();
                        }
                        
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        bitmapImage.StreamSource = new MemoryStream(bytes);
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
        /// If the view was not attached from markup, the named grid view is attached here before
        /// the first layout pass, and then the columns are sized.
        /// </summary>
        private void NodeListControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (PointsListView.View == null && PointsGridView != null)
            {
                PointsListView.View = PointsGridView;
            }
            PointsListView.InvalidateVisual();
            PointsListView.UpdateLayout();
            UpdateColumnWidths();
        }
        
        private void PointsListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumnWidths();
        }
        
        /// <summary>
        /// The X, Y and Z columns share what is left of the list width after a fixed 60 pixels are
        /// taken off; an ActualWidth of 360 gives 300, so each column gets 100. At 60 pixels or
        /// less nothing is changed.
        /// </summary>
        private void UpdateColumnWidths()
        {
            if (PointsListView.ActualWidth > 0 && PointsGridView != null)
            {
                double availableWidth = PointsListView.ActualWidth - 40 - 20;
                if (availableWidth > 0)
                {
                    double coordinateWidth = availableWidth / 3;
                    XColumn.Width = coordinateWidth;
                    YColumn.Width = coordinateWidth;
                    ZColumn.Width = coordinateWidth;
                }
            }
        }

        public void AddPoint(SelectedPoint point)
        {
            _selectedPoints.Add(point);
        }
        
        private void PointsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Removing the selected item from the bound collection also clears the list selection,
            // so this handler can run with a null SelectedItem; that disables the Remove button
            // and raises no event.
            SelectedPoint = PointsListView.SelectedItem as SelectedPoint;
            RemoveButton.IsEnabled = SelectedPoint != null;
            
            if (SelectedPointChanged != null && SelectedPoint != null)
            {
                SelectedPointChanged(this, new SelectedPointEventArgs 
                { 
                    Point = SelectedPoint 
                });
            }
        }
        
        private void PointsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SelectedPoint != null)
            {
                RemovePoint(SelectedPoint);
            }
        }
        
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPoint != null)
            {
                RemovePoint(SelectedPoint);
            }
        }
        
        /// <summary>
        /// The point leaves the shared collection before PointRemoved fires, so handlers already
        /// see the updated list; a handler that calls Remove again on the same item finds nothing
        /// to remove.
        /// </summary>
        private void RemovePoint(SelectedPoint point)
        {
            _selectedPoints.Remove(point);
            if (PointRemoved != null)
            {
                PointRemoved(this, new SelectedPointEventArgs { Point = point });
            }
            SelectedPoint = null;
            RemoveButton.IsEnabled = false;
        }
        
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Removal is driven from a copy because RemovePoint changes the collection, and
            // enumerating the live collection during that change would throw; each point still
            // gets its own PointRemoved event.
            var pointsToRemove = _selectedPoints.ToList();
            foreach (var point in pointsToRemove)
            {
                RemovePoint(point);
            }
        }
    }
}
