/*
 * A dense matrix of doubles supporting products, transposition and identity creation. It also
 * turns a 3x3 linear part plus an offset into the 16-float column-major array that OpenGL expects.
 * Multiply(Point3D) applies the top-left 3x3 block to a point without any translation. The
 * double[,] constructor copies its input element by element, so later changes to the source array
 * don't affect the matrix.
 */
using System;
using WelbeTor.Model.Model3D.Geometry;

namespace WELBETOR.Plugins.PointCloud
{
    public class Matrix
    {
        private double[,] _data;
        private int _rows;
        private int _cols;

        public int Rows => _rows;
        public int Cols => _cols;

        public double this[int row, int col]
        {
            get { return _data[row, col]; }
            set { _data[row, col] = value; }
        }

        /// <summary>
        /// Elements start at zero, as new arrays do; Identity relies on this and sets only the
        /// diagonal.
        /// </summary>
        public Matrix(int rows, int cols)
        {
            _rows = rows;
            _cols = cols;
            _data = new double[rows, cols];
        }

        public Matrix(double[,] data)
        {
            _rows = data.GetLength(0);
            _cols = data.GetLength(1);
            _data = new double[_rows, _cols];

            for (int row = 0; row < _rows; row++)
            {
                for (int col = 0; col < _cols; col++)
                {
                    _data[row, col] = data[row, col];
                }
            }
        }

        public static Matrix Identity(int size)
        {
            Matrix result = new Matrix(size, size);
            for (int i = 0; i < size; i++)
            {
                result[i, i] = 1.0;
            }
            return result;
        }

        public Matrix Multiply(Matrix other)
        {
            // Inner dimensions must agree: 2x3 times 3x4 gives 2x4, while 3x2 times 3x4 throws.
            if (_cols != other._rows)
                throw new ArgumentException(Properties.Resources.IDS_Matrix_MultiplyColumnsRows);

            Matrix result = new Matrix(_rows, other._cols);

            for (int i = 0; i < _rows; i++)
            {
                for (int j = 0; j < other._cols; j++)
                {
                    double sum = 0;
                    // Each result cell is the dot product of row i of this matrix with column j of
                    // other.
                    for (int k = 0; k < _cols; k++)
                    {
                        sum += _data[i, k] * other._data[k, j];
                    }
                    result[i, j] = sum;
                }
            }

            return result;
        }

        public Point3D Multiply(Point3D vector)
        {
            // Only the column count is checked. Rows 0 to 2 are read, so fewer than three rows
            // throws IndexOutOfRangeException, and rows beyond the third are ignored.
            if (_cols != 3)
                throw new ArgumentException(Properties.Resources.IDS_Matrix_PointColumns);

            return new Point3D(
                _data[0, 0] * vector.X + _data[0, 1] * vector.Y + _data[0, 2] * vector.Z,
                _data[1, 0] * vector.X + _data[1, 1] * vector.Y + _data[1, 2] * vector.Z,
                _data[2, 0] * vector.X + _data[2, 1] * vector.Y + _data[2, 2] * vector.Z
            );
        }

        public float[] ToOpenGLMatrix4x4(double offsetX, double offsetY, double offsetZ)
        {
            if (_rows != 3 || _cols != 3)
                throw new InvalidOperationException(Properties.Resources.IDS_Matrix_ToOpenGlSize);

            // Element (r, c) of the 3x3 part goes to index c*4 + r, so (0,1) lands at 4. The
            // offsets fill 12 to 14, the translation slots ClippingRegionTrace reads, and all
            // values are narrowed from double to float.
            float[] result = new float[16];

            // Column-Major order for OpenGL
            result[0] = (float)_data[0, 0];
            result[4] = (float)_data[0, 1];
            result[8] = (float)_data[0, 2];
            result[12] = (float)offsetX;

            result[1] = (float)_data[1, 0];
            result[5] = (float)_data[1, 1];
            result[9] = (float)_data[1, 2];
            result[13] = (float)offsetY;

            result[2] = (float)_data[2, 0];
            result[6] = (float)_data[2, 1];
            result[10] = (float)_data[2, 2];
            result[14] = (float)offsetZ;

            result[3] = 0;
            result[7] = 0;
            result[11] = 0;
            result[15] = 1;

            return result;
        }

        public static float[] Identity4x4OpenGL()
        {
            // A new array is built on each call, so callers may change it freely.
            return new float[]
            {
                1, 0, 0, 0,
                0, 1, 0, 0,
                0, 0, 1, 0,
                0, 0, 0, 1
            };
        }

        public Matrix Transpose()
        {
            // Builds the transpose with result[j,i] = this[i,j], so a 2x3 matrix becomes 3x2.
            Matrix result = new Matrix(_cols, _rows);
            for (int i = 0; i < _rows; i++)
            {
                for (int j = 0; j < _cols; j++)
                {
                    result[j, i] = _data[i, j];
                }
            }
            return result;
        }
    }
}
