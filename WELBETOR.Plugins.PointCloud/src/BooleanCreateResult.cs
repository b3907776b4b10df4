/*
 * Carries the outcome of creating a boolean clipping node: a status plus, only for Created, the
 * resulting tree item, while Recursion and Rejected leave Item null.
 */
namespace WELBETOR.Plugins.PointCloud
{
    internal sealed class BooleanCreateResult
    {
        public BooleanCreateStatus Status { get; private set; }
        public ClippingRegionTreeItem Item { get; private set; }

        public static BooleanCreateResult Created(ClippingRegionTreeItem item)
            => new BooleanCreateResult { Status = BooleanCreateStatus.Created, Item = item };

        public static BooleanCreateResult Recursion()
            => new BooleanCreateResult { Status = BooleanCreateStatus.Recursion };

        public static BooleanCreateResult Rejected()
            => new BooleanCreateResult { Status = BooleanCreateStatus.Rejected };
    }
}
