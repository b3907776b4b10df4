/*
 * Keeps a Qbitec.Viewport struct in unmanaged memory that the constructor allocates and zeroes and
 * the finalizer frees. The four properties read and write that memory directly.
 */
using System;
using System.Runtime.InteropServices;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// Managed view of the engine's native viewport, in render (back-buffer) pixels.
    /// </summary>
    public unsafe class Viewport
    {
        private readonly Qbitec.Viewport* native;

        public Viewport()
        {
            native = (Qbitec.Viewport*)Marshal.AllocHGlobal(sizeof(Qbitec.Viewport));
            *native = default(Qbitec.Viewport);
        }

        ~Viewport()
        {
            Marshal.FreeHGlobal((IntPtr)native);
        }

        public ulong X { get => native->X; set => native->X = value; }

        public ulong Y { get => native->Y; set => native->Y = value; }

        public ulong Width { get => native->Width; set => native->Width = value; }

        public ulong Height { get => native->Height; set => native->Height = value; }

        /// <summary>
        /// The pointer is valid only while this object is alive, because the finalizer frees the
        /// memory it points to.
        /// </summary>
        internal Qbitec.Viewport* GetNativeViewport()
        {
            return native;
        }
    }
}
