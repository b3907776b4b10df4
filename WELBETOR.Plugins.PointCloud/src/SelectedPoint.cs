/*
 * Wraps a Point3D with separate, bindable X, Y and Z coordinates and raises property change
 * notifications so bound views refresh. Reading a coordinate of a null point gives 0. Setting any
 * coordinate builds a new Point3D from the current values with the one axis replaced, rather than
 * changing the existing point.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using WelbeTor.Model.Model3D.Geometry;
using WELBETOR.Plugins.PointCloud.Properties;

namespace WELBETOR.Plugins.PointCloud
{
    public class SelectedPoint : INotifyPropertyChanged
    {
        private Point3D _point;
        public Point3D Point 
        { 
            get => _point;
            // Every assignment, even of the same point, raises notifications for Point and all
            // three coordinates.
            set
            {
                _point = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Point)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordX)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordY)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordZ)));
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        public double CoordX
        {
            get => _point?.X ?? 0;
            set => SetCoordinate(value, 0);
        }
        
        public double CoordY
        {
            get => _point?.Y ?? 0;
            set => SetCoordinate(value, 1);
        }
        
        public double CoordZ
        {
            get => _point?.Z ?? 0;
            set => SetCoordinate(value, 2);
        }
        
        /// <summary>
        /// An axis of 0 sets X, 1 sets Y and any other value sets Z; with a null point the other
        /// axes start at 0, so setting CoordY to 5 yields (0, 5, 0).
        /// </summary>
        private void SetCoordinate(double value, int axis)
        {
            double x = _point?.X ?? 0;
            double y = _point?.Y ?? 0;
            double z = _point?.Z ?? 0;
            
            if (axis == 0) x = value;
            else if (axis == 1) y = value;
            else z = value;
            
            // A change below 1e-15 on every axis is treated as no change, so nothing is rebuilt
            // and no event fires; a null point always gets created.
            if (_point != null && Math.Abs(_point.X - x) < 1e-15 && 
                Math.Abs(_point.Y - y) < 1e-15 && 
                Math.Abs(_point.Z - z) < 1e-15)
                return;
            
            // A new instance replaces the old one, so any code still holding the previous Point3D
            // does not see the edit.
            _point = new Point3D(x, y, z);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordX)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordY)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CoordZ)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Point)));
        }
    }
}
