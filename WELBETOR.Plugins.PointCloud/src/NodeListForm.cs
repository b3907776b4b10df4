/*
 * Hosts a NodeListControl inside a PropertiesWindowWpfForm and forwards the control's selection
 * and removal events with the form as sender, so callers only need the form. The helper types here
 * are a converter that turns zero-based indexes into one-based ones for display and the event
 * arguments that carry the affected point.
 */
using System;
using System.Collections.ObjectModel;
using WelbeTor.Command;
using WelbeTor.Model.CoordinateSystem;
using WelbeTor.Model.Model3D.Geometry;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    public class NodeListForm : PropertiesWindowWpfForm
    {
        public NodeListControl Control { get; private set; }
        public event EventHandler<SelectedPointEventArgs> SelectedPointChanged;
        public event EventHandler<SelectedPointEventArgs> PointRemoved;
        
        /// <summary>
        /// Reads through to the hosted control, and is null if no control is present.
        /// </summary>
        public SelectedPoint SelectedPoint => Control?.SelectedPoint;
        
        public void SetSelectedPoint(SelectedPoint point)
        {
            Control?.SetSelectedPoint(point);
        }

        public NodeListForm(ObservableCollection<SelectedPoint> selectedPoints)
            : base(CreateControl(selectedPoints, out NodeListControl control))
        {
            Control = control;
            Control.SelectedPointChanged += Control_SelectedPointChanged;
            Control.PointRemoved += Control_PointRemoved;
        }

        private static System.Windows.UIElement CreateControl(ObservableCollection<SelectedPoint> selectedPoints, out NodeListControl control)
        {
            control = new NodeListControl(selectedPoints);
            control.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            control.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            return control;
        }
        
        /// <summary>
        /// The event is re-raised with this form as sender and the same arguments, so subscribers
        /// receive the original point.
        /// </summary>
        private void Control_SelectedPointChanged(object sender, SelectedPointEventArgs e)
        {
            SelectedPointChanged?.Invoke(this, e);
        }
        
        private void Control_PointRemoved(object sender, SelectedPointEventArgs e)
        {
            PointRemoved?.Invoke(this, e);
        }
    }
    
    public class IndexConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Turns a zero-based index into a one-based number for display, so index 0 shows as 1; any
        /// value that is not an int gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is int index)
            {
                return index + 1;
            }
            return null;
        }

        /// <summary>
        /// Only the one-way conversion is supported; a two-way binding that tries to write back
        /// gets NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SelectedPointEventArgs : EventArgs
    {
        public SelectedPoint Point { get; set; }
    }
}
