/*
 * Maps clipping region kinds to 16×16 frozen WPF image sources built from icon resources, and
 * caches each conversion. GetIcon resolves a region's kind through ClippingRegionFactory,
 * GetIconForKind picks the matching resource and converts it once, and GetRootIcon does the same
 * for the ribbon root icon. Each conversion goes through a GDI bitmap handle that is released as
 * soon as WPF has copied its pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WELBETOR.Plugins.PointCloud.Properties;
using WelbeTor.Plugins.PointCloud;

namespace WELBETOR.Plugins.PointCloud
{
    /// <summary>
    /// Clipping -alueiden tyyppi-ikonit (resurssin ICO WPF-haluttuina).
    /// </summary>
    internal static class ClippingRegionIcons
    {
        /// <summary>
        /// Per-kind cache. A null result from an unmapped kind or a failed conversion is stored as
        /// well, so that kind is never converted again.
        /// </summary>
        private static readonly Dictionary<ClippingRegionKind, ImageSource> KindCache =
            new Dictionary<ClippingRegionKind, ImageSource>();

        /// <summary>
        /// Frees the HBITMAP that Bitmap.GetHbitmap allocates, because the garbage collector does
        /// not release GDI handles.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private static ImageSource _rootIcon;

        public static ImageSource GetRootIcon()
        {
            // Unlike KindCache, a null result is not remembered here, so a failed root conversion
            // is retried on every call.
            if (_rootIcon != null)
                return _rootIcon;

            _rootIcon = ConvertToImageSource(Resources.IDI_RibbonClippingRegions);
            return _rootIcon;
        }

        public static ImageSource GetIconForKind(ClippingRegionKind kind)
        {
            if (KindCache.TryGetValue(kind, out ImageSource icon))
                return icon;

            var converted = ConvertToImageSource(GetIconResource(kind));
            KindCache[kind] = converted;
            return converted;
        }

        public static ImageSource GetIcon(ClippingRegion region)
        {
            if (region == null)
                return null;

            return GetIconForKind(ClippingRegionFactory.GetKind(region));
        }

        private static Icon GetIconResource(ClippingRegionKind kind)
        {
            // Cylindrical and finite cylindrical share one icon. Kinds with no case,
            // HalfSpaceClippingRegion among them, get null and so no icon.
            switch (kind)
            {
                case ClippingRegionKind.InvertedClippingRegion:
                    return Resources.IDI_ClippingRegionType_InvertedClippingRegion;
                case ClippingRegionKind.UnionClippingRegion:
                    return Resources.IDI_ClippingRegionType_UnionClippingRegion;
                case ClippingRegionKind.IntersectionClippingRegion:
                    return Resources.IDI_ClippingRegionType_IntersectionClippingRegion;
                case ClippingRegionKind.RectangularClippingRegion:
                    return Resources.IDI_ClippingRegionType_RectangularClippingRegion;
                case ClippingRegionKind.CircularClippingRegion:
                    return Resources.IDI_ClippingRegionType_CircularClippingRegion;
                case ClippingRegionKind.PolygonalClippingRegion:
                    return Resources.IDI_ClippingRegionType_PolygonalClippingRegion;
                case ClippingRegionKind.BoundingBoxClippingRegion:
                    return Resources.IDI_ClippingRegionType_BoundingBoxClippingRegion;
                case ClippingRegionKind.CylindricalClippingRegion:
                case ClippingRegionKind.FiniteCylindricalClippingRegion:
                    return Resources.IDI_ClippingRegionType_CylindricalClippingRegion;
                case ClippingRegionKind.SphericalClippingRegion:
                    return Resources.IDI_ClippingRegionType_SphericalClippingRegion;
                default:
                    return null;
            }
        }

        private static ImageSource ConvertToImageSource(System.Drawing.Icon icon)
        {
            if (icon == null)
                return null;

            try
            {
                // GetHbitmap creates a GDI handle, and CreateBitmapSourceFromHBitmap copies its
                // pixels scaled to 16x16. The handle can therefore be deleted in finally whether
                // or not the copy succeeded.
                using (Bitmap bitmap = icon.ToBitmap())
                {
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        ImageSource source = Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            System.Windows.Int32Rect.Empty,
                            BitmapSizeOptions.FromWidthAndHeight(16, 16));
                        // Freezing makes the source immutable, so the one cached instance can be
                        // handed to every caller and used from any thread.
                        if (source.CanFreeze)
                            source.Freeze();
                        return source;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch
            {
                // Any conversion failure yields null instead of an exception.
                // ClippingRegionMenuFactory then leaves the menu icon unset.
                return null;
            }
        }
    }
}
