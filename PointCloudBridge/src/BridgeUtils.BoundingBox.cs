internal unsafe partial class BridgeUtils
{
    /// <summary>
    /// Transforms a local axis-aligned box by a 4x4 column-major matrix into the world box that
    /// holds it: each of the 8 corners goes through TransformPoint, then the per-axis minimum and
    /// maximum are taken.
    /// </summary>
    internal static void TransformBoundingBox(float* matrix, float* localMinimum, float* localMaximum, float* worldMinimum, float* worldMaximum)
    {
        float* corner = stackalloc float[3];
        float* world = stackalloc float[3];
        for (int i = 0; i < 8; i++)
        {
            corner[0] = (i & 1) == 0 ? localMinimum[0] : localMaximum[0];
            corner[1] = (i & 2) == 0 ? localMinimum[1] : localMaximum[1];
            corner[2] = (i & 4) == 0 ? localMinimum[2] : localMaximum[2];
            TransformPoint(matrix, corner, world);
            for (int axis = 0; axis < 3; axis++)
            {
                if (i == 0 || world[axis] < worldMinimum[axis])
                {
                    worldMinimum[axis] = world[axis];
                }

                if (i == 0 || world[axis] > worldMaximum[axis])
                {
                    worldMaximum[axis] = world[axis];
                }
            }
        }
    }
}
