/*
 * Records which region kind a button or menu item creates, and whether it is created as an
 * operand.
 */
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal sealed class ClippingRegionMenuTag
    {
        public ClippingRegionKind Kind { get; set; }
        public bool ForOperand { get; set; }
    }
}
