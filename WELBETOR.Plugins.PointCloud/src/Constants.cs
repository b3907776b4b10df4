/*
 * Holds shared values: unit factors, a picture file name and extension, picking and linear
 * tolerances, decoration sizes, and allowed ranges for brightness, contrast and transparency.
 */
namespace WELBETOR.Plugins.PointCloud
{
    internal class Constants
    {
        public static double Mm = 1000.0;
        /// <summary>
        /// 25.4 is the number of millimetres in one inch.
        /// </summary>
        public static double Inch = 25.4;

        /// <summary>
        /// Taken from the project resources when the class is first initialized, not a fixed
        /// literal.
        /// </summary>
        public static string PictureFileNameBlank = Properties.Resources.IDS_PictureFileNameBlank;

        public static string PictureFileExtension = ".png";

        public static int PickPointTolerance = 10;

        public static double LinearTolerance = 0.001;

        public static double DefaultPlaneHalfSize = 100.0;

        public static float PlaneDecorationLineWidth = 4.0f;

        public static float NodePointDecorationSize = 8.0f;

        public static double MinBrightness = -1.0;
        public static double MaxBrightness = 1.0;

        public static double MinContrast = 0.01;
        public static double MaxContrast = 2.0;

        public static double MinTransparency = 0.0;
        public static double MaxTransparency = 1.0;
    }
}
