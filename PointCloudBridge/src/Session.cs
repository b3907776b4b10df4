using System;
using System.Runtime.CompilerServices;
using System.Threading;
using WelbeTor.Model.Model3D;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// The engine session: licence, point-cloud sources, conversion of scan files, and which
    /// renders each 3D view draws.
    /// </summary>
    public static unsafe class Session
    {
        private static readonly ConditionalWeakTable<View3D, string> ViewIds = new ConditionalWeakTable<View3D, string>();
        private static int lastViewId;

        /// <summary>
        /// Starts the engine session; null when it started. The licence state is read afterwards
        /// through IsLicenseValid and GetLicenseMessage.
        /// </summary>
        public static string Init()
        {
            return ReadText(Qbitec.Engine.Start());
        }

        public static bool IsLicenseValid()
        {
            return Qbitec.Engine.IsLicenseValid;
        }

        public static string GetLicenseMessage()
        {
            return ReadText(Qbitec.Engine.GetLicenseMessage());
        }

        public static bool CheckPath(string folder)
        {
            return !string.IsNullOrEmpty(folder) && Qbitec.Engine.CheckFolder(folder);
        }

        public static bool CheckLink(string url)
        {
            return !string.IsNullOrEmpty(url) && Qbitec.Engine.CheckUrl(url);
        }

        /// <summary>
        /// Converts a scan file into a point-cloud folder at outputFolder (created here); null on
        /// success, else an error text. Safe on a worker thread.
        /// </summary>
        public static string Convert(string inputFile, string processingFolder, string outputFolder)
        {
            return ReadText(Qbitec.Engine.Convert(inputFile, processingFolder, outputFolder));
        }

        public static RenderWrapper Create(string folder, float[] transformation = null)
        {
            return RenderWrapper.Open(Qbitec.Cloud.OpenFolder(folder), transformation);
        }

        public static RenderWrapper Create(Uri link, float[] transformation = null)
        {
            return link == null ? null : RenderWrapper.Open(Qbitec.Cloud.OpenUrl(link.AbsoluteUri), transformation);
        }

        /// <summary>
        /// A key that stays the same for the lifetime of the view object.
        /// </summary>
        public static string GetViewID(View3D view)
        {
            return view == null ? null : ViewIds.GetValue(view, v => "view-" + Interlocked.Increment(ref lastViewId));
        }

        /// <summary>
        /// Makes the view draw the render; inserting it again refreshes it.
        /// </summary>
        public static void InsertGLRender(View3D view, RenderWrapper render)
        {
            if (view != null && render != null)
            {
                Qbitec.View.Insert(GetViewID(view), render.Native, view.Width, view.Height);
            }
        }

        public static void RemoveGLRender(View3D view, RenderWrapper render)
        {
            if (render != null)
            {
                FindView(view)?.Remove(render.Native);
            }
        }

        public static bool HasGLRender(View3D view, RenderWrapper render)
        {
            return render != null && FindView(view)?.Contains(render.Native) == true;
        }

        internal static Qbitec.View FindView(View3D view)
        {
            return view == null ? null : Qbitec.View.Find(GetViewID(view));
        }

        /// <summary>
        /// Text handed back by the engine as UTF-8 bytes; null stays null.
        /// </summary>
        internal static string ReadText(byte[] utf8)
        {
            if (utf8 == null || utf8.Length == 0)
            {
                return utf8 == null ? null : string.Empty;
            }

            fixed (byte* data = utf8)
            {
                return BridgeUtils.ReadNativeString((sbyte*)data, (ulong)utf8.Length);
            }
        }
    }
}
