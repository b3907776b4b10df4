/*
 * Holds one transformation entry as a type, an axis and a value. The full constructor explicitly
 * clears IsReferenceMarker, while the parameterless one leaves every property at its default.
 */
namespace WELBETOR.Plugins.PointCloud
{
    public class TransformationStep
    {
        #region Public properties
        public TransformationType Type { get; set; }
        public TransformationAxis Axis { get; set; }
        public double Value { get; set; }
        public bool IsReferenceMarker { get; set; }
        #endregion

        public TransformationStep() { }
        public TransformationStep(TransformationType type, TransformationAxis axis, double value)
        {
            Type = type;
            Axis = axis;
            Value = value;
            IsReferenceMarker = false;
        }

    }

}
