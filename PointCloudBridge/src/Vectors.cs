namespace WelbeTor.Plugins.PointCloud
{
    public struct Vector2f
    {
        public Vector2f(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }

        public float Y { get; set; }
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }
    }

    /// <summary>
    /// 4x4 matrix; Mrc is row r, column c. Streams and native arrays hold it column-major
    /// (M11, M21, M31, M41 first), with the translation in M14, M24, M34.
    /// </summary>
    public struct Matrix4f
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;
    }
}
