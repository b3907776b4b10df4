/*
 * Works with 4×4 transforms stored as flat 16-float arrays in column-major order, with the
 * translation in elements 12 to 14. GetModelMatrix picks a matrix for a point cloud. It tries the
 * object's own matrix first, then its render's model transform, then identity. The other methods
 * apply such a matrix to points, vectors, directions and boxes, or invert it. Each method that
 * takes a matrix treats null or a too-short array as identity, so callers get a usable result
 * instead of an exception.
 */
using System;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ModelTransformUtils
    {
        /// <summary>
        /// Builds a new array on each read, so a caller that writes into the returned matrix
        /// changes no other caller's copy.
        /// </summary>
        public static float[] Identity4x4
        {
            get
            {
                return new float[]
                {
                    1f, 0f, 0f, 0f,
                    0f, 1f, 0f, 0f,
                    0f, 0f, 1f, 0f,
                    0f, 0f, 0f, 1f
                };
            }
        }

        public static float[] GetModelMatrix(PointCloudObject pointCloudObject, RenderWrapper render)
        {
            if ((pointCloudObject != null) && (render != null))
            {
                try
                {
                    var matrix = pointCloudObject.CalculateTransformationMatrix(render);
                    // Only a 16-element result counts; a null, short or throwing source is skipped
                    // silently and the next one is tried.
                    if (matrix != null && matrix.Length == 16) return matrix;
                }
                catch
                {
                }
            }

            float[] modelMatrix = null;
            // Without a render the second source cannot be asked, so identity is returned at once;
            // a null object with a valid render still reaches this step.
            if (render == null) return Identity4x4;
            try
            {
                render.GetModelTransformation(ref modelMatrix);
                if (modelMatrix != null && modelMatrix.Length == 16) return modelMatrix;
            }
            catch
            {
            }

            return Identity4x4;
        }

        /// <summary>
        /// The result is the inverse only when the upper 3×3 block is a pure rotation, because then
        /// its inverse is its transpose.
        /// </summary>
        public static float[] InvertRigidTransform(float[] matrix)
        {
            if (matrix == null || matrix.Length < 16) return Identity4x4;

            var result = new float[16];
            result[3] = 0f;
            result[7] = 0f;
            result[11] = 0f;
            result[15] = 1f;

            // Element (row, column) of the result takes element (column, row) of the input, which
            // transposes the rotation block.
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                    result[row * 4 + column] = matrix[column * 4 + row];
            }

            var tx = matrix[12];
            var ty = matrix[13];
            var tz = matrix[14];
            // The new translation is minus the transposed rotation applied to the old translation;
            // a pure translation by (5, 0, 0) inverts to (-5, 0, 0).
            result[12] = -(result[0] * tx + result[4] * ty + result[8] * tz);
            result[13] = -(result[1] * tx + result[5] * ty + result[9] * tz);
            result[14] = -(result[2] * tx + result[6] * ty + result[10] * tz);

            return result;
        }

        public static Point3D TransformPoint(float[] matrix, Vector3f point)
        {
            return TransformPoint(matrix, point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Multiplies the point as (x, y, z, 1), so the translation column is added; the fourth row
        /// is not used, so there is no perspective divide.
        /// </summary>
        public static Point3D TransformPoint(float[] matrix, float x, float y, float z)
        {
            if (matrix == null || matrix.Length < 16) return new Point3D(x, y, z);

            return new Point3D(
                matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12],
                matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13],
                matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14]);
        }

        /// <summary>
        /// Same product as TransformPoint but with w = 0, so translation is dropped and only the
        /// 3×3 block acts.
        /// </summary>
        public static Vector3f TransformVector(float[] matrix, float x, float y, float z)
        {
            if (matrix == null || matrix.Length < 16) return new Vector3f(x, y, z);

            return new Vector3f(
                matrix[0] * x + matrix[4] * y + matrix[8] * z,
                matrix[1] * x + matrix[5] * y + matrix[9] * z,
                matrix[2] * x + matrix[6] * y + matrix[10] * z);
        }

        public static Direction TransformDirection(float[] matrix, Direction direction)
        {
            // A null direction becomes the unit X axis rather than failing.
            if (direction == null) return new Direction(1.0, 0.0, 0.0);

            var transformed = TransformVector(matrix, (float)direction.X, (float)direction.Y, (float)direction.Z);
            return Utils.NormalizeDirection(new Direction(transformed.X, transformed.Y, transformed.Z));
        }

        /// <summary>
        /// Each axis is one of the first three matrix columns, normalized; for identity they are
        /// the world X, Y and Z axes.
        /// </summary>
        public static void ExtractLocalAxes(float[] matrix, out Direction xAxis, out Direction yAxis, out Direction zAxis)
        {
            xAxis = TransformDirection(matrix, new Direction(1.0, 0.0, 0.0));
            yAxis = TransformDirection(matrix, new Direction(0.0, 1.0, 0.0));
            zAxis = TransformDirection(matrix, new Direction(0.0, 0.0, 1.0));
        }

        /// <summary>
        /// Returns the axis-aligned world box enclosing the transformed local box; under rotation
        /// it can be larger than the rotated box itself.
        /// </summary>
        public static void TransformBoundsWorldAabb(
            float[] matrix,
            Vector3f localMinimum,
            Vector3f localMaximum,
            out Vector3f worldMinimum,
            out Vector3f worldMaximum)
        {
            // All eight corners are needed because a rotation can move any of them to the extreme
            // along a given world axis.
            var localCorners = new[]
            {
                localMinimum,
                new Vector3f(localMaximum.X, localMinimum.Y, localMinimum.Z),
                new Vector3f(localMinimum.X, localMaximum.Y, localMinimum.Z),
                new Vector3f(localMaximum.X, localMaximum.Y, localMinimum.Z),
                new Vector3f(localMinimum.X, localMinimum.Y, localMaximum.Z),
                new Vector3f(localMaximum.X, localMinimum.Y, localMaximum.Z),
                new Vector3f(localMinimum.X, localMaximum.Y, localMaximum.Z),
                localMaximum
            };

            worldMinimum = default(Vector3f);
            worldMaximum = default(Vector3f);
            var initialized = false;
            foreach (var localCorner in localCorners)
            {
                var worldCorner = TransformPoint(matrix, localCorner);
                var point = new Vector3f((float)worldCorner.X, (float)worldCorner.Y, (float)worldCorner.Z);
                if (!initialized)
                {
                    worldMinimum = point;
                    worldMaximum = point;
                    initialized = true;
                    continue;
                }

                worldMinimum = new Vector3f(Math.Min(worldMinimum.X, point.X), Math.Min(worldMinimum.Y, point.Y), Math.Min(worldMinimum.Z, point.Z));
                worldMaximum = new Vector3f(Math.Max(worldMaximum.X, point.X), Math.Max(worldMaximum.Y, point.Y), Math.Max(worldMaximum.Z, point.Z));
            }

            if (initialized) return;
            worldMinimum = localMinimum;
            worldMaximum = localMaximum;
        }
    }
}
