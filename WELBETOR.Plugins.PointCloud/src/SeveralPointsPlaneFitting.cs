/*
 * Fits a plane through 3D points, ignoring null entries, and reports the centroid as origin, a
 * unit normal, an in-plane x axis and the resulting Plane. TryFitPlane picks the normal algorithm:
 * either a sign-aligned sum of cross products over every point pair, or the eigenvector of the
 * smallest eigenvalue of the centered scatter matrix, found by inverse iteration through a small
 * Gauss-Jordan solver. Both routes compute the centroid first, then hand the normal to
 * TryBuildPlaneInSpan, which derives the x axis from a point offset projected into the plane. A
 * false result means no plane; origin may already be filled in when a later step fails.
 */
using System;
using System.Collections.Generic;
using WelbeTor.Model.Model3D.Geometry;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class SeveralPointsPlaneFitting
    {
        internal static bool TryFitPlane(
            IReadOnlyList<Point3D> pts,
            SeveralPointsPlaneFitMethod method,
            out Point3D origin,
            out Direction normal,
            out Direction xAxis,
            out Plane plane)
        {
            origin = null;
            normal = null;
            xAxis = null;
            plane = null;
            // This count includes null entries, so both fitting routines check again that at least
            // three non-null points remain.
            if (pts == null || pts.Count < 3)
                return false;

            switch (method)
            {
                case SeveralPointsPlaneFitMethod.CrossProductPairs:
                    return TryFitCrossProductPairs(pts, out origin, out normal, out xAxis, out plane);
                case SeveralPointsPlaneFitMethod.LeastSquaresCovarianceEigen:
                // Both least-squares options run the same covariance eigenvector computation.
                case SeveralPointsPlaneFitMethod.LeastSquaresSvdGramMatrix:
                    return TryFitLeastSquares(pts, out origin, out normal, out xAxis, out plane);
                // Any unlisted enum value falls back to the cross-product pair fit.
                default:
                    return TryFitCrossProductPairs(pts, out origin, out normal, out xAxis, out plane);
            }
        }

        private static bool TryFitCrossProductPairs(
            IReadOnlyList<Point3D> pts,
            out Point3D origin,
            out Direction normal,
            out Direction xAxis,
            out Plane plane)
        {
            origin = null;
            normal = null;
            xAxis = null;
            plane = null;

            double cx = 0, cy = 0, cz = 0;
            int n = 0;
            foreach (Point3D p in pts)
            {
                if (p == null)
                    continue;
                cx += p.X;
                cy += p.Y;
                cz += p.Z;
                n++;
            }
            // Three non-null points are required here, but they may still be collinear; that case
            // is caught by the length test after the pair sums.
            if (n < 3)
                return false;
            cx /= n;
            cy /= n;
            cz /= n;
            origin = new Point3D(cx, cy, cz);

            double sumNx = 0, sumNy = 0, sumNz = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3D a = pts[i];
                if (a == null)
                    continue;
                double ax = a.X - cx;
                double ay = a.Y - cy;
                double az = a.Z - cz;
                // Sign of each pair normal depends on point order, so each one is turned to the
                // side of the sum so far; otherwise pairs on opposite sides of the centroid cancel.
                for (int j = i + 1; j < pts.Count; j++)
                {
                    Point3D b = pts[j];
                    if (b == null)
                        continue;
                    double vx = b.X - cx;
                    double vy = b.Y - cy;
                    double vz = b.Z - cz;
                    // Cross product of the two centered offsets; for example, offsets (1,0,0) and
                    // (0,1,0) give (0,0,1). Its length grows with the area the pair spans around
                    // the centroid, so wider pairs weigh more in the sum.
                    double cNx = ay * vz - az * vy;
                    double cNy = az * vx - ax * vz;
                    double cNz = ax * vy - ay * vx;
                    // On the first pair the running sum is zero, the dot product is 0, and the
                    // sign is +1, so the first nonzero pair fixes the orientation of the result.
                    double sign = cNx * sumNx + cNy * sumNy + cNz * sumNz < 0 ? -1 : 1;
                    sumNx += sign * cNx;
                    sumNy += sign * cNy;
                    sumNz += sign * cNz;
                }
            }

            // Collinear or coincident points make every pair product nearly zero, so a sum this
            // small means no plane is spanned.
            double len2 = sumNx * sumNx + sumNy * sumNy + sumNz * sumNz;
            double minLen2 = Constants.LinearTolerance * Constants.LinearTolerance * Constants.LinearTolerance;
            if (len2 < minLen2)
                return false;

            normal = Utils.NormalizeDirection(new Direction(sumNx, sumNy, sumNz));
            return TryBuildPlaneInSpan(pts, cx, cy, cz, normal, out xAxis, out plane);
        }

        private static bool TryFitLeastSquares(
            IReadOnlyList<Point3D> pts,
            out Point3D origin,
            out Direction normal,
            out Direction xAxis,
            out Plane plane)
        {
            origin = null;
            normal = null;
            xAxis = null;
            plane = null;

            double cx = 0, cy = 0, cz = 0;
            int n = 0;
            foreach (Point3D p in pts)
            {
                if (p == null)
                    continue;
                cx += p.X;
                cy += p.Y;
                cz += p.Z;
                n++;
            }
            if (n < 3)
                return false;
            cx /= n;
            cy /= n;
            cz /= n;
            origin = new Point3D(cx, cy, cz);

            // Upper triangle of the symmetric 3x3 scatter matrix of the centered points; the
            // direction with the least spread is the least-squares normal.
            double c00 = 0, c01 = 0, c02 = 0, c11 = 0, c12 = 0, c22 = 0;
            foreach (Point3D p in pts)
            {
                if (p == null)
                    continue;
                double dx = p.X - cx;
                double dy = p.Y - cy;
                double dz = p.Z - cz;
                c00 += dx * dx;
                c01 += dx * dy;
                c02 += dx * dz;
                c11 += dy * dy;
                c12 += dy * dz;
                c22 += dz * dz;
            }

            double vx, vy, vz;
            if (!TrySmallestEigenvectorSymmetric3x3(c00, c01, c02, c11, c12, c22, out vx, out vy, out vz))
                return false;

            // The eigenvector routine already returns a unit vector, so this guard and
            // renormalization only absorb rounding.
            double vLen = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            if (vLen < 1e-30)
                return false;
            vx /= vLen;
            vy /= vLen;
            vz /= vLen;

            normal = Utils.NormalizeDirection(new Direction(vx, vy, vz));
            return TryBuildPlaneInSpan(pts, cx, cy, cz, normal, out xAxis, out plane);
        }

        /// <summary>
        /// Inverse iteration: repeatedly solving (C + reg·I)w = v strengthens the component along
        /// the eigenvector with the smallest eigenvalue relative to the others, and renormalizing
        /// each step keeps the values bounded.
        /// </summary>
        private static bool TrySmallestEigenvectorSymmetric3x3(
            double c00, double c01, double c02,
            double c11, double c12, double c22,
            out double vx, out double vy, out double vz)
        {
            vx = vy = vz = 0;
            double trace = c00 + c11 + c22;
            // The shift keeps the solve nonsingular when the smallest eigenvalue is exactly zero,
            // as for perfectly planar points. For example, a trace of 100 gives reg = max(1e-18,
            // 1e-14 × 101) = 1.01e-12.
            double reg = Math.Max(1e-18, 1e-14 * (Math.Abs(trace) + 1.0));

            // Starts from the longest cross product of two rows, which lies along the normal for
            // exactly planar points and close to it otherwise; when all are near zero the points
            // are collinear or coincident and span no plane.
            double scale = Math.Max(Math.Max(c00, c11), c22);
            double x = 0, y = 0, z = 0, best = 0;
            double[][] rows = { new[] { c00, c01, c02 }, new[] { c01, c11, c12 }, new[] { c02, c12, c22 } };
            for (int i = 0; i < 3; i++)
            {
                double[] a = rows[i], b = rows[(i + 1) % 3];
                double px = a[1] * b[2] - a[2] * b[1], py = a[2] * b[0] - a[0] * b[2], pz = a[0] * b[1] - a[1] * b[0];
                double len2 = px * px + py * py + pz * pz;
                if (len2 > best)
                {
                    best = len2;
                    x = px;
                    y = py;
                    z = pz;
                }
            }
            // A row cross product is quadratic in the matrix entries, so its squared length scales
            // with the fourth power of the largest diagonal; comparing against scale⁴ keeps this
            // test independent of the coordinate units.
            if (best <= 1e-20 * scale * scale * scale * scale)
                return false;
            // A fixed 40 steps with no convergence test; a start near the normal needs few of
            // them, and the rest only refine the direction.
            for (int iter = 0; iter < 40; iter++)
            {
                double wx, wy, wz;
                if (!GaussSolveSymmetric3(
                        c00 + reg, c01, c02,
                        c11 + reg, c12, c22 + reg,
                        x, y, z,
                        out wx, out wy, out wz))
                    return false;
                double wLen = Math.Sqrt(wx * wx + wy * wy + wz * wz);
                if (wLen < 1e-30)
                    return false;
                x = wx / wLen;
                y = wy / wLen;
                z = wz / wLen;
            }

            vx = x;
            vy = y;
            vz = z;
            return true;
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on the augmented 3x4 matrix [M | b]. It
        /// fails when the largest available pivot in a column is below 1e-30.
        /// </summary>
        private static bool GaussSolveSymmetric3(
            double m00, double m01, double m02,
            double m11, double m12, double m22,
            double b0, double b1, double b2,
            out double x0, out double x1, out double x2)
        {
            x0 = x1 = x2 = 0;
            double[,] a = new double[3, 4];
            a[0, 0] = m00;
            a[0, 1] = m01;
            a[0, 2] = m02;
            a[0, 3] = b0;
            a[1, 0] = m01;
            a[1, 1] = m11;
            a[1, 2] = m12;
            a[1, 3] = b1;
            a[2, 0] = m02;
            a[2, 1] = m12;
            a[2, 2] = m22;
            a[2, 3] = b2;

            for (int col = 0; col < 3; col++)
            {
                int pivot = col;
                double best = Math.Abs(a[col, col]);
                for (int r = col + 1; r < 3; r++)
                {
                    double v = Math.Abs(a[r, col]);
                    if (v > best)
                    {
                        best = v;
                        pivot = r;
                    }
                }
                if (best < 1e-30)
                    return false;
                if (pivot != col)
                {
                    // Columns left of col are already zero in both rows, so the swap starts at
                    // col.
                    for (int c = col; c < 4; c++)
                    {
                        double t = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = t;
                    }
                }
                // Scaling the pivot row to a leading 1 lets the elimination below subtract it
                // using just the factor read from each other row.
                double div = a[col, col];
                for (int c = col; c < 4; c++)
                {
                    a[col, c] /= div;
                }
                // Rows above the pivot are cleared as well as rows below it, so the left block
                // ends as the identity and column 3 holds the solution directly.
                for (int r = 0; r < 3; r++)
                {
                    if (r == col)
                        continue;
                    double factor = a[r, col];
                    if (Math.Abs(factor) < 1e-30)
                        continue;
                    for (int c = col; c < 4; c++)
                        a[r, c] -= factor * a[col, c];
                }
            }

            x0 = a[0, 3];
            x1 = a[1, 3];
            x2 = a[2, 3];
            return true;
        }

        /// <summary>
        /// Picks the x axis as the offset of a point from the centroid with its normal component
        /// removed. It needs an offset at least LinearTolerance long within the plane.
        /// </summary>
        private static bool TryBuildPlaneInSpan(
            IReadOnlyList<Point3D> pts,
            double cx,
            double cy,
            double cz,
            Direction normal,
            out Direction xAxis,
            out Plane plane)
        {
            xAxis = null;
            plane = null;

            // The first non-null point is tried first, so for a given input list the x axis is
            // deterministic.
            Point3D ap = null;
            foreach (Point3D p in pts)
            {
                if (p != null)
                {
                    ap = p;
                    break;
                }
            }
            if (ap == null)
                return false;

            double rx = ap.X - cx;
            double ry = ap.Y - cy;
            double rz = ap.Z - cz;
            // Projection onto the plane treats normal as unit length: d is the signed height along
            // the normal and is subtracted out.
            double d = rx * normal.X + ry * normal.Y + rz * normal.Z;
            rx -= d * normal.X;
            ry -= d * normal.Y;
            rz -= d * normal.Z;
            double r2 = rx * rx + ry * ry + rz * rz;
            double minL2 = Constants.LinearTolerance * Constants.LinearTolerance;
            // The first point lies at the centroid or straight along the normal, so the other
            // points are searched for a usable in-plane offset.
            if (r2 < minL2)
            {
                foreach (Point3D p in pts)
                {
                    if (p == null)
                        continue;
                    // Points within LinearTolerance of the first point on every axis would give
                    // the same short offset and are skipped.
                    if (Math.Abs(p.X - ap.X) < Constants.LinearTolerance
                        && Math.Abs(p.Y - ap.Y) < Constants.LinearTolerance
                        && Math.Abs(p.Z - ap.Z) < Constants.LinearTolerance)
                        continue;
                    rx = p.X - cx;
                    ry = p.Y - cy;
                    rz = p.Z - cz;
                    d = rx * normal.X + ry * normal.Y + rz * normal.Z;
                    rx -= d * normal.X;
                    ry -= d * normal.Y;
                    rz -= d * normal.Z;
                    r2 = rx * rx + ry * ry + rz * rz;
                    // Stops at the first long enough offset; if none qualifies, r2 keeps the last
                    // checked value and the test below returns false.
                    if (r2 >= minL2)
                        break;
                }
            }

            if (r2 < minL2)
                return false;

            xAxis = Utils.NormalizeDirection(new Direction(rx, ry, rz));
            // The plane is anchored at the centroid, not at any input point.
            plane = new Plane(
                new Point3D(cx, cy, cz),
                normal,
                xAxis);
            return true;
        }
    }
}
