/*
 * Pairs a display name with one of five private colouring kinds. An instance is made either by a
 * static Create factory or by the parameterless constructor followed by Read, which fills both
 * fields in the order Write stores them. Outside code can only test for the classification kind.
 */
using System.IO;

namespace WelbeTor.Plugins.PointCloud
{
    /// <summary>
    /// A named colouring mode of renders.
    /// </summary>
    public class RenderMode
    {
        /// <summary>
        /// Write stores these members' numeric values, so reordering or inserting members changes
        /// what saved records mean.
        /// </summary>
        private enum Kind
        {
            Color,
            TomographicDark,
            TomographicBright,
            ColorizeByNormal,
            ColorizeByClassification
        }

        private Kind kind;

        /// <summary>
        /// Leaves Name null and kind at Color, the enum's zero value, until Read is called.
        /// </summary>
        public RenderMode()
        {
        }

        private RenderMode(string name, Kind kind)
        {
            Name = name;
            this.kind = kind;
        }

        public string Name { get; private set; }

        public static RenderMode CreateColor(string name) => new RenderMode(name, Kind.Color);

        public static RenderMode CreateTomographicDark(string name) => new RenderMode(name, Kind.TomographicDark);

        public static RenderMode CreateTomographicBright(string name) => new RenderMode(name, Kind.TomographicBright);

        public static RenderMode CreateColorizeByNormal(string name) => new RenderMode(name, Kind.ColorizeByNormal);

        public static RenderMode CreateColorizeByClassification(string name) => new RenderMode(name, Kind.ColorizeByClassification);

        public bool IsColorizeByClassification()
        {
            return kind == Kind.ColorizeByClassification;
        }

        /// <summary>
        /// The name, then the kind as Int32; the same record in every object-stream version that
        /// holds modes (3 and later).
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            // A null name is stored as an empty string, so the mode reads back with Name empty
            // rather than null.
            writer.Write(Name ?? string.Empty);
            writer.Write((int)kind);
        }

        public void Read(BinaryReader reader, int version)
        {
            // Same order as Write: the length-prefixed name string first, then the Int32 kind.
            Name = reader.ReadString();
            kind = (Kind)reader.ReadInt32();
        }
    }
}
