// Stand-in for the CAD host (not the host itself): see the README.
using System;
using WelbeTor.Model.Model3D.Geometry;

// A manipulator keeps a committed value and a pending one (equal until the user drags). The
// host-side methods Enqueue… (a drag step) and Commit… (the drag ends) raise their events.
namespace WelbeTor.Model.Model3D.Visual.Manipulators
{
    public class Manipulator : IDisposable
    {
        public bool Visible { get; set; }
        public bool UseDynamicEditor { get; set; }
        public bool IsDisposed { get; private set; }

        public void Dispose() => IsDisposed = true;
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
        private Point3D _pendingOrigin = new Point3D(0, 0, 0);
        private Direction[] _pendingAxes = DefaultAxes();

        public CoordSystemManipulator()
        {
        }

        public event EventHandler<ModificationEnqueuedEventArgs> ModificationEnqueued;
        public event EventHandler<ModificationCommitedEventArgs> ModificationCommited;

        public void ResetCoordSystem(Point3D origin, Direction directionX, Direction directionY, Direction directionZ)
        {
            _origin = _pendingOrigin = origin;
            _axes = new[] { directionX, directionY, directionZ };
            _pendingAxes = (Direction[])_axes.Clone();
        }

        public Point3D GetCommitedOrigin() => _origin;
        public Point3D GetPendingOrigin() => _pendingOrigin;
        public Direction GetCommitedDirection(int axis) => _axes[axis];
        public Direction GetPendingDirection(int axis) => _pendingAxes[axis];

        // Host side: the user drags the coordinate system.
        public void Enqueue(Point3D origin, Direction directionX, Direction directionY, Direction directionZ)
        {
            _pendingOrigin = origin;
            _pendingAxes = new[] { directionX, directionY, directionZ };
            ModificationEnqueued?.Invoke(this, new ModificationEnqueuedEventArgs(this));
        }

        // Host side: the drag ends.
        public void Commit()
        {
            _origin = _pendingOrigin;
            _axes = (Direction[])_pendingAxes.Clone();
            ModificationCommited?.Invoke(this, new ModificationCommitedEventArgs(this));
        }

        private static Direction[] DefaultAxes() => new[] { new Direction(1, 0, 0), new Direction(0, 1, 0), new Direction(0, 0, 1) };
    }

    // Moves along an axis by an offset.
    public class TranslationManipulator : Manipulator
    {
        private double _offset;
        private double _pendingOffset;

        public TranslationManipulator()
        {
        }

        public event EventHandler OffsetEnqueued;
        public event EventHandler OffsetCommited;

        public Axis Axis { get; private set; }
        public System.Drawing.Color Color { get; set; }
        public bool IsModelSized { get; set; }

        public void SetAxis(Axis axis) => Axis = axis;

        public void ResetOffset(double offset) => _offset = _pendingOffset = offset;

        public double GetCommitedOffset() => _offset;
        public double GetPendingOffset() => _pendingOffset;

        // Host side: the user drags the handle.
        public void Enqueue(double offset)
        {
            _pendingOffset = offset;
            OffsetEnqueued?.Invoke(this, EventArgs.Empty);
        }

        // Host side: the drag ends.
        public void Commit()
        {
            _offset = _pendingOffset;
            OffsetCommited?.Invoke(this, EventArgs.Empty);
        }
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

        private double _minLength = double.MinValue;
        private double _maxLength = double.MaxValue;
        private double _minDiameter = double.MinValue;
        private double _maxDiameter = double.MaxValue;

        public LengthDiameterManipulator()
        {
        }

        public event EventHandler<ValueEnqueuedEventArgs> ValueEnqueued;
        public event EventHandler<ValueCommitedEventArgs> ValueCommited;

        public Axis Axis { get; private set; }
        public Direction ReferenceDirection { get; private set; }
        public double Length { get; private set; }
        public double Diameter { get; private set; }
        public double PendingLength { get; private set; }
        public double PendingDiameter { get; private set; }
        public bool EnableLength { get; set; }
        public bool EnableDiameter { get; set; }
        public bool VisibleLength { get; set; }
        public bool VisibleDiameter { get; set; }
        public System.Drawing.Color ColorLength { get; set; }
        public System.Drawing.Color ColorDiameter { get; set; }

        public void Initalize(Axis axis, Direction referenceDirection, double diameter, double length)
        {
            Axis = axis;
            ReferenceDirection = referenceDirection;
            Diameter = PendingDiameter = diameter;
            Length = PendingLength = length;
        }

        public void SetRangeLength(double min, double max)
        {
            _minLength = min;
            _maxLength = max;
            Length = PendingLength = Clamp(Length, min, max);
        }

        public void SetRangeDiameter(double min, double max)
        {
            _minDiameter = min;
            _maxDiameter = max;
            Diameter = PendingDiameter = Clamp(Diameter, min, max);
        }

        // Host side: drag steps and the end of the drag, for the length or the diameter.
        public void EnqueueLength(double value)
        {
            PendingLength = Clamp(value, _minLength, _maxLength);
            ValueEnqueued?.Invoke(this, new LengthEnqueuedEventArgs(PendingLength));
        }

        public void EnqueueDiameter(double value)
        {
            PendingDiameter = Clamp(value, _minDiameter, _maxDiameter);
            ValueEnqueued?.Invoke(this, new DiameterEnqueuedEventArgs(PendingDiameter));
        }

        public void CommitLength()
        {
            Length = PendingLength;
            ValueCommited?.Invoke(this, new LengthCommitedEventArgs(new ValueParameter(Length)));
        }

        public void CommitDiameter()
        {
            Diameter = PendingDiameter;
            ValueCommited?.Invoke(this, new DiameterCommitedEventArgs(new ValueParameter(Diameter)));
        }

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));
    }
}
