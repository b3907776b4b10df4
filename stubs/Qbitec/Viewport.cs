// Stand-in for the native point-cloud engine (Qbitec), not the engine itself: see the README.
namespace Qbitec
{
    /// <summary>
    /// The engine's viewport in render (back-buffer) pixels; size_t fields on x64.
    /// </summary>
    public struct Viewport
    {
        public ulong X;
        public ulong Y;
        public ulong Width;
        public ulong Height;
    }
}
