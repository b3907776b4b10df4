// Stand-in for the CAD host (not the host itself): see the README.
using System;
using WelbeTor.Model.Model3D.Geometry;

// The stand-in has no drags: a manipulator's pending value is its committed one, and its events
// are not raised.
namespace WelbeTor.Model.Model3D.Visual.Manipulators
{
    public class Manipulator : IDisposable
    {
        public bool Visible { get; set; }
        public bool UseDynamicEditor { get; set; }

        public void Dispose()
        {
        }
    }

    public class ManipulatorEventArgs : EventArgs
    {
        public ManipulatorEventArgs(Manipulator manipulator)
        {
            Manipulator = manipulator;
        }

        public Manipulator Manipulator { get; }
    }

    public class ModificationEnqueuedEventArgs : ManipulatorEventArgs
    {
        public ModificationEnqueuedEventArgs(Manipulator manipulator)
            : base(manipulator)
        {
        }
    }

    public class ModificationCommitedEventArgs : ManipulatorEventArgs
    {
        public ModificationCommitedEventArgs(Manipulator manipulator)
            : base(manipulator)
        {
        }
    }

    // A movable coordinate system: an origin and three axes (0 = X, 1 = Y, 2 = Z).
    public class CoordSystemManipulator : Manipulator
    {
        private Point3D _origin = new Point3D(0, 0, 0);
        private Direction[] _axes = DefaultAxes();

        public CoordSystemManipulator()
        {
        }

        public event EventHandler<ModificationEnqueuedEventArgs> ModificationEnqueued;
        public event EventHandler<ModificationCommitedEventArgs> ModificationCommited;

        public void ResetCoordSystem(Point3D origin, Direction directionX, Direction directionY, Direction directionZ)
        {
            _origin = origin;
            _axes = new[] { directionX, directionY, directionZ };
        }

        public Point3D GetCommitedOrigin() => _origin;
        public Point3D GetPendingOrigin() => _origin;
        public Direction GetCommitedDirection(int axis) => _axes[axis];
        public Direction GetPendingDirection(int axis) => _axes[axis];

        private static Direction[] DefaultAxes() => new[] { new Direction(1, 0, 0), new Direction(0, 1, 0), new Direction(0, 0, 1) };
    }

    // Moves along an axis by an offset.
    public class TranslationManipulator : Manipulator
    {
        private double _offset;

        public TranslationManipulator()
        {
        }

        public event EventHandler OffsetEnqueued;
        public event EventHandler OffsetCommited;

        public Axis Axis { get; private set; }
        public System.Drawing.Color Color { get; set; }
        public bool IsModelSized { get; set; }

        public void SetAxis(Axis axis) => Axis = axis;

        public void ResetOffset(double offset) => _offset = offset;

        public double GetCommitedOffset() => _offset;
        public double GetPendingOffset() => _offset;
    }

    // Edits a length along an axis and a diameter around it; values are kept within their ranges.
    public class LengthDiameterManipulator : Manipulator
    {
        public class ValueParameter
        {
            internal ValueParameter(double value)
            {
                Value = value;
            }

            public double Value { get; }
        }

        public class ValueEnqueuedEventArgs : EventArgs
        {
            internal ValueEnqueuedEventArgs(double value)
            {
                Value = value;
            }

            public double Value { get; }
        }

        public class LengthEnqueuedEventArgs : ValueEnqueuedEventArgs
        {
            internal LengthEnqueuedEventArgs(double value)
                : base(value)
            {
            }
        }

        public class DiameterEnqueuedEventArgs : ValueEnqueuedEventArgs
        {
            internal DiameterEnqueuedEventArgs(double value)
                : base(value)
            {
            }
        }

        public class ValueCommitedEventArgs : EventArgs
        {
            internal ValueCommitedEventArgs(ValueParameter parameter)
            {
                Parameter = parameter;
            }

            public ValueParameter Parameter { get; }
        }

        public class LengthCommitedEventArgs : ValueCommitedEventArgs
        {
            internal LengthCommitedEventArgs(ValueParameter parameter)
                : base(parameter)
            {
            }
        }

        public class DiameterCommitedEventArgs : ValueCommitedEventArgs
        {
            internal DiameterCommitedEventArgs(ValueParameter parameter)
                : base(parameter)
            {
            }
        }

        public LengthDiameterManipulator()
        {
        }

        public event EventHandler<ValueEnqueuedEventArgs> ValueEnqueued;
        public event EventHandler<ValueCommitedEventArgs> ValueCommited;

        public Axis Axis { get; private set; }
        public double Length { get; private set; }
        public double Diameter { get; private set; }
        public bool EnableLength { get; set; }
        public bool EnableDiameter { get; set; }
        public bool VisibleLength { get; set; }
        public bool VisibleDiameter { get; set; }
        public System.Drawing.Color ColorLength { get; set; }
        public System.Drawing.Color ColorDiameter { get; set; }

        public void Initalize(Axis axis, Direction referenceDirection, double diameter, double length)
        {
            Axis = axis;
            Diameter = diameter;
            Length = length;
        }

        public void SetRangeLength(double min, double max)
        {
            Length = Clamp(Length, min, max);
        }

        public void SetRangeDiameter(double min, double max)
        {
            Diameter = Clamp(Diameter, min, max);
        }

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    }
}
