using System.IO;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// A clipping volume handed to a render: a tree of composite regions over world-space shapes
    /// (metres) and screen-space shapes (render pixels with their own viewport and view-projection).
    /// </summary>
    public abstract class ClippingRegion
    {
        public string TypeName()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Reads one region tree in the tagged format that Write produces.
        /// </summary>
        public static ClippingRegion Read(BinaryReader reader)
        {
            return BridgeUtils.ReadClippingRegion(reader);
        }

        public void Write(BinaryWriter writer)
        {
            BridgeUtils.WriteClippingRegion(writer, this);
        }

        /// <summary>
        /// Deep copy through the stream format, so nothing is shared with the source.
        /// </summary>
        public static ClippingRegion Clone(ClippingRegion region)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                region.Write(writer);
                writer.Flush();
                stream.Position = 0;
                return Read(new BinaryReader(stream));
            }
        }
    }
}
