/*
 * Converts between window client pixels, render-viewport pixels and world space so that
 * screen-defined clipping regions can be placed and kept in step with the camera. The resolve
 * methods pick a world point through RenderWrapper first, trying a 2-pixel tolerance and then
 * Constants.PickPointTolerance. Only when both picks miss do they unproject a ray built from the
 * viewport and the view-projection matrix. Projection and unprojection share one matrix path:
 * Matrix4f is flattened column-major for MultiplyMatrixVector, inverted by Gauss-Jordan
 * elimination on a row-major copy, and divided by w. The Sync methods copy the current viewport
 * and matrix onto each screen region, walking union, intersection and inverted regions
 * recursively.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using WelbeTor.Model.Model3D;
using WelbeTor.Model.Model3D.Geometry;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ScreenClippingRegionHelper
    {
        /// <summary>
        /// Pixel tolerance for the first pick attempt in the resolve methods; a miss retries with
        /// Constants.PickPointTolerance before any unprojection is tried.
        /// </summary>
        private const int CenterPickTolerance = 2;

        /// <summary>
        /// Win32 call that fills in the window's client-area rectangle; a false return makes
        /// TryMapClientToRenderPixels report failure.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);
        /// <summary>
        /// Laid out to match the Win32 RECT that the native call writes into, so the field order
        /// must stay Left, Top, Right, Bottom.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Picks with the shared default tolerance from Constants.PickPointTolerance.
        /// </summary>
        internal static bool TryPickWorldPoint(
            RenderWrapper render,
            int x,
            int y,
            out Point3D point)
        {
            return TryPickWorldPoint(render, x, y, Constants.PickPointTolerance, out point);
        }

        /// <summary>
        /// Returns true only when the renderer hands back a non-null point; point stays null on a
        /// null render, an exception or a miss.
        /// </summary>
        internal static bool TryPickWorldPoint(
            RenderWrapper render,
            int x,
            int y,
            int pixelTolerance,
            out Point3D point)
        {
            point = null;
            if (render == null)
                return false;

            // Any exception from PickPoint is swallowed and reported as a miss, so callers can
            // chain pick attempts and fallbacks without their own handlers.
            try
            {
                point = render.PickPoint(x, y, pixelTolerance);
                return point != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scales window client coordinates into the viewport's pixel space for when the render
        /// target size differs from the window's. The outputs start as the input coordinates, so on
        /// a false result they still hold the unscaled values. Example: client 400x300, viewport
        /// 800x600, click at (100, 50) maps to (200, 100).
        /// </summary>
        internal static bool TryMapClientToRenderPixels(View3D view, Viewport viewport, float clientX, float clientY, out float renderX, out float renderY)
        {
            renderX = clientX;
            renderY = clientY;

            if (view == null || view.HWnd == IntPtr.Zero || viewport == null)
                return false;

            if (!GetClientRect(view.HWnd, out NativeRect clientRect))
                return false;

            float clientWidth = clientRect.Right - clientRect.Left;
            float clientHeight = clientRect.Bottom - clientRect.Top;
            float renderWidth = viewport.Width;
            float renderHeight = viewport.Height;

            // A zero or negative size on either side would make the scale ratio undefined, so
            // mapping is refused.
            if (clientWidth <= 0f || clientHeight <= 0f || renderWidth <= 0f || renderHeight <= 0f)
                return false;

            // If the sizes already match, keep the coordinates as they are.
            if (Math.Abs(clientWidth - renderWidth) < 0.5f && Math.Abs(clientHeight - renderHeight) < 0.5f)
                return true;

            // Each axis is scaled on its own, so a stretched render still maps the click to the
            // same relative spot.
            renderX = clientX * renderWidth / clientWidth;
            renderY = clientY * renderHeight / clientHeight;
            return true;
        }

        /// <summary>
        /// Finds a world point under a position that is already in render pixels. It tries a pick
        /// at the rounded position first and falls back to a point along the unprojected view ray.
        /// </summary>
        internal static bool TryResolveWorldCenterFromScreen(
            RenderWrapper render,
            Viewport viewport,
            Matrix4f viewProjection,
            float screenX,
            float screenY,
            out Vector3f worldCenter)
        {
            worldCenter = default(Vector3f);
            if (render == null || viewport == null)
                return false;

            // PickPoint takes integer pixels, so the float position is rounded; Math.Round's
            // default rounds a midpoint to even, so 10.5 becomes 10 and 11.5 becomes 12.
            int pickX = (int)Math.Round(screenX);
            int pickY = (int)Math.Round(screenY);

            // The short-circuiting || runs the Constants.PickPointTolerance attempt only when the
            // 2-pixel attempt misses.
            if (TryPickWorldPoint(render, pickX, pickY, CenterPickTolerance, out Point3D pickedPoint)
                || TryPickWorldPoint(render, pickX, pickY, Constants.PickPointTolerance, out pickedPoint))
            {
                worldCenter = new Vector3f(
                    (float)pickedPoint.X,
                    (float)pickedPoint.Y,
                    (float)pickedPoint.Z);
                return true;
            }

            // Nothing was hit, so the result lies on the camera ray rather than on geometry.
            return TryUnprojectScreenPoint(viewport, viewProjection, screenX, screenY, out worldCenter);
        }

        /// <summary>
        /// Overload for callers that need only the screen center; it discards the world anchor and
        /// its flag.
        /// </summary>
        internal static bool TryResolveScreenCenterFromClick(
            RenderWrapper render,
            View3D view,
            Viewport viewport,
            Matrix4f viewProjection,
            int clientX,
            int clientY,
            out Vector2f screenCenter)
        {
            return TryResolveScreenCenterFromClick(
                render,
                view,
                viewport,
                viewProjection,
                clientX,
                clientY,
                out screenCenter,
                out _,
                out _);
        }

        /// <summary>
        /// Turns a click in client coordinates into a screen center for a region, plus an optional
        /// world anchor. A hit snaps the center to the picked point's projection; otherwise the
        /// mapped click is used. Once render and viewport are non-null, every path returns true,
        /// and hasWorldAnchor tells the caller whether worldAnchor holds a point.
        /// </summary>
        internal static bool TryResolveScreenCenterFromClick(
            RenderWrapper render,
            View3D view,
            Viewport viewport,
            Matrix4f viewProjection,
            int clientX,
            int clientY,
            out Vector2f screenCenter,
            out Vector3f worldAnchor,
            out bool hasWorldAnchor)
        {
            screenCenter = default(Vector2f);
            worldAnchor = default(Vector3f);
            hasWorldAnchor = false;

            if (render == null || viewport == null)
                return false;

            // When mapping fails, the raw client coordinates are used, so a failed mapping still
            // yields a center.
            if (!TryMapClientToRenderPixels(view, viewport, clientX, clientY, out float mappedX, out float mappedY))
            {
                mappedX = clientX;
                mappedY = clientY;
            }

            int pickX = (int)Math.Round(mappedX);
            int pickY = (int)Math.Round(mappedY);

            if (TryPickWorldPoint(render, pickX, pickY, CenterPickTolerance, out Point3D pickedPoint)
                || TryPickWorldPoint(render, pickX, pickY, Constants.PickPointTolerance, out pickedPoint))
            {
                worldAnchor = new Vector3f(
                    (float)pickedPoint.X,
                    (float)pickedPoint.Y,
                    (float)pickedPoint.Z);
                hasWorldAnchor = true;

                // Projecting the picked point back places the center on the geometry's screen
                // position instead of the rounded click; if the projection fails, the mapped click
                // is used.
                if (TryProjectWorldToScreen(viewport, viewProjection, worldAnchor, out float projectedX, out float projectedY))
                    screenCenter = new Vector2f(projectedX, projectedY);
                else
                    screenCenter = new Vector2f(mappedX, mappedY);

                return true;
            }

            // No hit: the center is the mapped click, and the unprojected point becomes the anchor
            // if one can be computed.
            screenCenter = new Vector2f(mappedX, mappedY);
            if (TryUnprojectScreenPoint(viewport, viewProjection, mappedX, mappedY, out worldAnchor))
            {
                hasWorldAnchor = true;
                return true;
            }

            // A missing anchor still counts as success, because the screen center has already been
            // set.
            return true;
        }

        /// <summary>
        /// Works like TryMapClientToRenderPixels but fails outright instead of falling back, and
        /// the Vector2f stays default on failure.
        /// </summary>
        internal static bool TryMapClientPointToRender(
            View3D view,
            Viewport viewport,
            int clientX,
            int clientY,
            out Vector2f renderPoint)
        {
            renderPoint = default(Vector2f);
            if (!TryMapClientToRenderPixels(view, viewport, clientX, clientY, out float mappedX, out float mappedY))
                return false;

            renderPoint = new Vector2f(mappedX, mappedY);
            return true;
        }

        /// <summary>
        /// Projects a world point to viewport pixels: multiply by the view-projection matrix,
        /// divide x and y by w, then map NDC to pixels. Depth is neither returned nor
        /// range-checked, so points outside the frustum still get coordinates.
        /// </summary>
        internal static bool TryProjectWorldToScreen(
            Viewport viewport,
            Matrix4f viewProjection,
            Vector3f worldPoint,
            out float screenX,
            out float screenY)
        {
            screenX = 0f;
            screenY = 0f;
            if (viewport == null || viewport.Width == 0 || viewport.Height == 0)
                return false;

            // The matrix is flattened column-major because MultiplyMatrixVector reads element (row
            // r, column c) at index c * 4 + r, which gives M times the column vector (x, y, z, 1).
            float[] clip = MultiplyMatrixVector(
                ToColumnMajorFlat(viewProjection),
                new float[] { worldPoint.X, worldPoint.Y, worldPoint.Z, 1f });

            // A w near zero puts the point on the camera plane, where the divide would blow up.
            if (Math.Abs(clip[3]) < 1e-8f)
                return false;

            float ndcX = clip[0] / clip[3];
            float ndcY = clip[1] / clip[3];
            FromNdc(viewport, ndcX, ndcY, out screenX, out screenY);
            return true;
        }

        /// <summary>
        /// Uses the viewport and matrix stored on the region, so the result follows the region's
        /// last sync rather than the live camera.
        /// </summary>
        internal static bool TryUnprojectScreenPoint(CircularClippingRegion region, float screenX, float screenY, out Vector3f worldPoint)
        {
            worldPoint = default(Vector3f);
            if (region?.ClipViewport == null)
                return false;

            return TryUnprojectScreenPoint(region.ClipViewport, region.ViewProjection, screenX, screenY, out worldPoint);
        }

        /// <summary>
        /// Returns the near-plane point moved by one length of the direction from TryUnprojectRay,
        /// and reports failure for a zero-size viewport or a failed ray.
        /// </summary>
        internal static bool TryUnprojectScreenPoint(
            Viewport viewport,
            Matrix4f viewProjection,
            float screenX,
            float screenY,
            out Vector3f worldPoint)
        {
            worldPoint = default(Vector3f);
            if (viewport == null || viewport.Width == 0 || viewport.Height == 0)
                return false;

            if (!TryUnprojectRay(viewport, viewProjection, screenX, screenY, out Vector3f rayOrigin, out Vector3f rayDirection))
                return false;

            // Scaling by 1 places the point exactly one direction length from the ray origin.
            worldPoint = Add(rayOrigin, Scale(rayDirection, 1f));

            // This length test repeats the one in TryUnprojectRay, so a degenerate direction
            // reports failure even though worldPoint has already been written.
            return CylindricalClipManipulatorMath.Length(rayDirection) > CylindricalClipManipulatorMath.MinAxisLength;
        }

        /// <summary>
        /// Works like TryResolveWorldCenterFromScreen, but the fallback intersects the view ray
        /// with the given plane instead of stepping a fixed distance along it.
        /// </summary>
        internal static bool TryResolveWorldPointOnViewPlane(
            RenderWrapper render,
            Viewport viewport,
            Matrix4f viewProjection,
            float screenX,
            float screenY,
            Vector3f planePoint,
            Vector3f planeNormal,
            out Vector3f worldPoint)
        {
            worldPoint = default(Vector3f);

            int pickX = (int)Math.Round(screenX);
            int pickY = (int)Math.Round(screenY);

            if (TryPickWorldPoint(render, pickX, pickY, CenterPickTolerance, out Point3D pickedPoint)
                || TryPickWorldPoint(render, pickX, pickY, Constants.PickPointTolerance, out pickedPoint))
            {
                worldPoint = new Vector3f(
                    (float)pickedPoint.X,
                    (float)pickedPoint.Y,
                    (float)pickedPoint.Z);
                return true;
            }

            // Reached only when both picks miss; a null render also lands here, because
            // TryPickWorldPoint returns false for it.
            return TryUnprojectOntoPlane(viewport, viewProjection, screenX, screenY, planePoint, planeNormal, out worldPoint);
        }

        /// <summary>
        /// Ray-plane intersection: t = dot(planePoint - origin, normal) / dot(direction, normal),
        /// and the point is origin + t * direction. Example: origin (0,0,10), direction (0,0,-1)
        /// and a plane through the origin with normal (0,0,1) give denom -1, t = -10 / -1 = 10 and
        /// the point (0,0,0). A plane behind the origin gives a negative t and is still returned.
        /// </summary>
        internal static bool TryUnprojectOntoPlane(
            Viewport viewport,
            Matrix4f viewProjection,
            float screenX,
            float screenY,
            Vector3f planePoint,
            Vector3f planeNormal,
            out Vector3f worldPoint)
        {
            worldPoint = default(Vector3f);

            if (!TryUnprojectRay(viewport, viewProjection, screenX, screenY, out Vector3f rayOrigin, out Vector3f rayDirection))
                return false;

            // A direction almost perpendicular to the normal means the ray runs parallel to the
            // plane and has no single intersection.
            float denom = Dot(rayDirection, planeNormal);
            if (Math.Abs(denom) < 1e-8f)
                return false;

            float t = Dot(Subtract(planePoint, rayOrigin), planeNormal) / denom;
            worldPoint = Add(rayOrigin, Scale(rayDirection, t));
            return true;
        }

        /// <summary>
        /// Builds a world-space ray through a screen point by unprojecting it at NDC depth -1 and
        /// +1 with the inverse view-projection. The near result becomes the origin, and the
        /// far-minus-near difference, passed through Normalize, becomes the direction.
        /// </summary>
        private static bool TryUnprojectRay(
            Viewport viewport,
            Matrix4f viewProjection,
            float screenX,
            float screenY,
            out Vector3f rayOrigin,
            out Vector3f rayDirection)
        {
            rayOrigin = default(Vector3f);
            rayDirection = default(Vector3f);

            // A singular matrix cannot be inverted, so no ray exists.
            if (!TryInvertMatrix(viewProjection, out float[] inverse))
                return false;

            // No null or zero-size check on the viewport happens here, so callers coming through
            // TryUnprojectOntoPlane must pass a valid viewport.
            ToNdc(viewport, screenX, screenY, out float ndcX, out float ndcY);

            // Each unprojected point must be divided by its w to become a 3D point; a w near zero
            // fails the whole ray.
            if (!TryHomogenize(MultiplyMatrixVector(inverse, new[] { ndcX, ndcY, -1f, 1f }), out Vector3f near))
                return false;

            if (!TryHomogenize(MultiplyMatrixVector(inverse, new[] { ndcX, ndcY, 1f, 1f }), out Vector3f far))
                return false;

            rayOrigin = near;
            // Near and far points that coincide give no direction, so the ray is rejected before
            // normalizing.
            rayDirection = Subtract(far, near);
            if (CylindricalClipManipulatorMath.Length(rayDirection) < CylindricalClipManipulatorMath.MinAxisLength)
                return false;

            rayDirection = CylindricalClipManipulatorMath.Normalize(rayDirection);
            return true;
        }

        /// <summary>
        /// Maps pixels, taken relative to the viewport origin, to NDC in [-1, 1], with y flipped
        /// because screen y grows downward. Example: a viewport at (0,0) sized 800x600 turns pixel
        /// (200,150) into (-0.5, 0.5).
        /// </summary>
        private static void ToNdc(Viewport viewport, float screenX, float screenY, out float ndcX, out float ndcY)
        {
            float localX = screenX - viewport.X;
            float localY = screenY - viewport.Y;

            ndcX = (2f * localX / viewport.Width) - 1f;
            ndcY = 1f - (2f * localY / viewport.Height);
        }

        /// <summary>
        /// Inverse of ToNdc: NDC (-0.5, 0.5) in an 800x600 viewport at (0,0) gives back pixel (200,
        /// 150).
        /// </summary>
        private static void FromNdc(Viewport viewport, float ndcX, float ndcY, out float screenX, out float screenY)
        {
            float localX = (ndcX + 1f) * 0.5f * viewport.Width;
            float localY = (1f - ndcY) * 0.5f * viewport.Height;

            screenX = localX + viewport.X;
            screenY = localY + viewport.Y;
        }

        /// <summary>
        /// Transposes the storage order so the array suits MultiplyMatrixVector's column-major
        /// indexing.
        /// </summary>
        private static float[] ToColumnMajorFlat(Matrix4f matrix)
        {
            return new[]
            {
                matrix.M11, matrix.M21, matrix.M31, matrix.M41,
                matrix.M12, matrix.M22, matrix.M32, matrix.M42,
                matrix.M13, matrix.M23, matrix.M33, matrix.M43,
                matrix.M14, matrix.M24, matrix.M34, matrix.M44
            };
        }

        /// <summary>
        /// Perspective divide; it rejects a null vector or a w whose magnitude is below 1e-8.
        /// </summary>
        private static bool TryHomogenize(float[] vector, out Vector3f point)
        {
            point = default(Vector3f);
            if (vector == null || Math.Abs(vector[3]) < 1e-8f)
                return false;

            point = new Vector3f(
                vector[0] / vector[3],
                vector[1] / vector[3],
                vector[2] / vector[3]);
            return true;
        }

        private static Vector3f Add(Vector3f a, Vector3f b) => CylindricalClipManipulatorMath.Add(a, b);

        private static Vector3f Subtract(Vector3f a, Vector3f b) => CylindricalClipManipulatorMath.Subtract(a, b);

        private static Vector3f Scale(Vector3f vector, float scalar) => CylindricalClipManipulatorMath.Scale(vector, scalar);

        /// <summary>
        /// Dot product used by the ray-plane intersection.
        /// </summary>
        private static float Dot(Vector3f a, Vector3f b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        /// <summary>
        /// Multiplies a column-major 4x4 matrix by a 4-component column vector; result[r] is the
        /// sum over columns c of matrix[c * 4 + r] * vector[c].
        /// </summary>
        private static float[] MultiplyMatrixVector(float[] matrix, float[] vector)
        {
            return new[]
            {
                matrix[0] * vector[0] + matrix[4] * vector[1] + matrix[8] * vector[2] + matrix[12] * vector[3],
                matrix[1] * vector[0] + matrix[5] * vector[1] + matrix[9] * vector[2] + matrix[13] * vector[3],
                matrix[2] * vector[0] + matrix[6] * vector[1] + matrix[10] * vector[2] + matrix[14] * vector[3],
                matrix[3] * vector[0] + matrix[7] * vector[1] + matrix[11] * vector[2] + matrix[15] * vector[3]
            };
        }

        /// <summary>
        /// Row-major copy that serves as the working matrix for Gauss-Jordan elimination.
        /// </summary>
        private static float[] ToRowMajor(Matrix4f matrix)
        {
            return new[]
            {
                matrix.M11, matrix.M12, matrix.M13, matrix.M14,
                matrix.M21, matrix.M22, matrix.M23, matrix.M24,
                matrix.M31, matrix.M32, matrix.M33, matrix.M34,
                matrix.M41, matrix.M42, matrix.M43, matrix.M44
            };
        }

        /// <summary>
        /// Transposes a row-major 16-element array into column-major, putting the computed inverse
        /// into the layout MultiplyMatrixVector expects.
        /// </summary>
        private static float[] RowMajorToColumnMajorFlat(float[] rowMajor)
        {
            return new[]
            {
                rowMajor[0], rowMajor[4], rowMajor[8], rowMajor[12],
                rowMajor[1], rowMajor[5], rowMajor[9], rowMajor[13],
                rowMajor[2], rowMajor[6], rowMajor[10], rowMajor[14],
                rowMajor[3], rowMajor[7], rowMajor[11], rowMajor[15]
            };
        }

        /// <summary>
        /// Inverts the matrix by Gauss-Jordan elimination with partial pivoting. Every row
        /// operation on the working copy is repeated on an identity matrix, which ends up holding
        /// the inverse in row-major order.
        /// </summary>
        private static bool TryInvertMatrix(Matrix4f matrix, out float[] inverseColumnMajor)
        {
            inverseColumnMajor = null;

            float[] rowMajor = ToRowMajor(matrix);
            float[] identity = new float[16];
            // Indices 0, 5, 10 and 15 are the diagonal of a row-major 4x4, so the test i % 5 == 0
            // builds the identity.
            for (int i = 0; i < 16; i++)
                identity[i] = (i % 5 == 0) ? 1f : 0f;

            float[] augmented = (float[])rowMajor.Clone();

            for (int col = 0; col < 4; col++)
            {
                // Chooses the row with the largest absolute value in this column at or below the
                // diagonal, which avoids dividing by small pivots and limits rounding error.
                int pivot = col;
                float max = Math.Abs(augmented[col * 4 + col]);
                for (int row = col + 1; row < 4; row++)
                {
                    float candidate = Math.Abs(augmented[row * 4 + col]);
                    if (candidate > max)
                    {
                        max = candidate;
                        pivot = row;
                    }
                }

                // Even the best pivot is effectively zero, so the matrix is treated as singular.
                if (max < 1e-12f)
                    return false;

                // Rows are swapped in both arrays so that the pair stays consistent.
                if (pivot != col)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        int a = col * 4 + i;
                        int b = pivot * 4 + i;
                        float swapValue = augmented[a];
                        augmented[a] = augmented[b];
                        augmented[b] = swapValue;

                        swapValue = identity[a];
                        identity[a] = identity[b];
                        identity[b] = swapValue;
                    }
                }

                // Dividing the pivot row by its pivot makes the diagonal entry 1.
                float pivotValue = augmented[col * 4 + col];
                for (int i = 0; i < 4; i++)
                {
                    augmented[col * 4 + i] /= pivotValue;
                    identity[col * 4 + i] /= pivotValue;
                }

                // Clears this column in every other row, above and below the pivot, so after the
                // last column the working matrix has become the identity.
                for (int row = 0; row < 4; row++)
                {
                    if (row == col)
                        continue;

                    float factor = augmented[row * 4 + col];
                    for (int i = 0; i < 4; i++)
                    {
                        augmented[row * 4 + i] -= factor * augmented[col * 4 + i];
                        identity[row * 4 + i] -= factor * identity[col * 4 + i];
                    }
                }
            }

            inverseColumnMajor = RowMajorToColumnMajorFlat(identity);
            return true;
        }

        /// <summary>
        /// Reads the current viewport and view-projection for the view from the renderer; the
        /// outputs stay null and default when render is null.
        /// </summary>
        internal static bool TryGetScreenContext(
            RenderWrapper render,
            View3D view,
            out Viewport viewport,
            out Matrix4f viewProjection)
        {
            viewport = null;
            viewProjection = default(Matrix4f);
            if (render == null)
                return false;

            return render.TryGetScreenClippingContext(view, ref viewport, ref viewProjection);
        }

        /// <summary>
        /// Estimates the world size of one pixel near an anchor by picking the anchor and a point
        /// 10 pixels to its right, then dividing their world distance by 10. Example: picks 0.5
        /// units apart give 0.05 units per pixel. Both picks must hit, and a near-zero distance,
        /// such as both picks returning the same point, fails.
        /// </summary>
        internal static bool TryMeasureWorldUnitsPerPixel(
            RenderWrapper render,
            float anchorX,
            float anchorY,
            out float worldUnitsPerPixel)
        {
            worldUnitsPerPixel = 0f;
            if (render == null)
                return false;

            int centerX = (int)Math.Round(anchorX);
            int centerY = (int)Math.Round(anchorY);
            // Only x is offset; the second pick stays on the anchor's rounded row.
            int offsetX = (int)Math.Round(anchorX + 10f);
            int offsetY = centerY;

            if (!TryPickWorldPoint(render, centerX, centerY, out Point3D centerPoint)
                || !TryPickWorldPoint(render, offsetX, offsetY, out Point3D offsetPoint))
            {
                return false;
            }

            double dx = offsetPoint.X - centerPoint.X;
            double dy = offsetPoint.Y - centerPoint.Y;
            double dz = offsetPoint.Z - centerPoint.Z;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (distance < 1e-6f)
                return false;

            worldUnitsPerPixel = distance / 10f;
            return worldUnitsPerPixel > 0f;
        }

        /// <summary>
        /// Refreshes the viewport and matrix on each circular, rectangular and polygonal region in
        /// a region tree so their projections follow the current camera. Composite regions are
        /// walked recursively, a null Regions list counts as empty, and region types not listed
        /// here are left untouched.
        /// </summary>
        internal static void SyncScreenRegions(ClippingRegion region, RenderWrapper render, View3D view)
        {
            if (region == null)
                return;

            switch (region)
            {
                case CircularClippingRegion circular:
                    SyncCircular(circular, render, view);
                    break;
                case RectangularClippingRegion rectangular:
                    SyncRectangular(rectangular, render, view);
                    break;
                case PolygonalClippingRegion polygonal:
                    SyncPolygonal(polygonal, render, view);
                    break;
                case UnionClippingRegion union:
                    foreach (ClippingRegion nested in union.Regions ?? Array.Empty<ClippingRegion>())
                        SyncScreenRegions(nested, render, view);
                    break;
                case IntersectionClippingRegion intersection:
                    foreach (ClippingRegion nested in intersection.Regions ?? Array.Empty<ClippingRegion>())
                        SyncScreenRegions(nested, render, view);
                    break;
                case InvertedClippingRegion inverted:
                    SyncScreenRegions(inverted.Region, render, view);
                    break;
            }
        }

        /// <summary>
        /// Builds a circle centered on the viewport with a radius of a quarter of the shorter side,
        /// never under 8 pixels, and returns null when no screen context is available.
        /// </summary>
        internal static CircularClippingRegion CreateDefaultCircle(RenderWrapper render, View3D view)
        {
            if (!TryGetScreenContext(render, view, out Viewport viewport, out Matrix4f viewProjection))
                return null;

            float width = viewport.Width;
            float height = viewport.Height;
            float centerX = width * 0.5f;
            float centerY = height * 0.5f;
            // Example: an 800x600 viewport gives center (400, 300) and radius 150; a 20x20
            // viewport gives 5, which is raised to 8.
            float radius = Math.Max(Math.Min(width, height) * 0.25f, 8f);

            return new CircularClippingRegion(
                new Vector2f(centerX, centerY),
                radius,
                viewport,
                viewProjection);
        }

        /// <summary>
        /// Each leaf region fetches its own screen context, so a failed fetch leaves that region's
        /// previous viewport and matrix in place.
        /// </summary>
        private static void SyncCircular(CircularClippingRegion region, RenderWrapper render, View3D view)
        {
            if (region == null
                || !TryGetScreenContext(render, view, out Viewport viewport, out Matrix4f viewProjection))
            {
                return;
            }

            region.ClipViewport = viewport;
            region.ViewProjection = viewProjection;
        }

        private static void SyncRectangular(RectangularClippingRegion region, RenderWrapper render, View3D view)
        {
            if (region == null
                || !TryGetScreenContext(render, view, out Viewport viewport, out Matrix4f viewProjection))
            {
                return;
            }

            region.ClipViewport = viewport;
            region.ViewProjection = viewProjection;
        }

        private static void SyncPolygonal(PolygonalClippingRegion region, RenderWrapper render, View3D view)
        {
            if (region == null
                || !TryGetScreenContext(render, view, out Viewport viewport, out Matrix4f viewProjection))
            {
                return;
            }

            region.ClipViewport = viewport;
            region.ViewProjection = viewProjection;
        }
    }
}
