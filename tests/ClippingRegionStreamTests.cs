/*
 * Checks that a clipping-region tree written with Write comes back from ClippingRegion.Read with
 * the same node types and values, and that Read uses exactly the bytes written. It also checks
 * that Read throws InvalidDataException on a damaged header. MakeTree builds a union of a box, an
 * inverted sphere and a polygon tied to a viewport and a matrix. ToBytes serializes any region to
 * a byte array. AssertSameTree checks the node types and one value from each node, then checks
 * that both trees serialize to identical bytes.
 */
using System.IO;
using WelbeTor.Plugins.PointCloud;
using Xunit;

namespace PointCloud.Tests
{
    public class ClippingRegionStreamTests
    {
        private static UnionClippingRegion MakeTree()
        {
            Viewport viewport = new Viewport { X = 1, Y = 2, Width = 640, Height = 480 };
            // Only the diagonal and M14, M24 and M34 are set, each to a different value, so the 7
            // expected back in M34 cannot come from any other entry.
            Matrix4f matrix = new Matrix4f { M11 = 1, M22 = 2, M33 = 3, M44 = 1, M14 = 5, M24 = 6, M34 = 7 };
            UnionClippingRegion union = new UnionClippingRegion();
            union.AddRegion(new BoundingBoxClippingRegion(new Vector3f(-1, -2, -3), new Vector3f(4, 5, 6)));
            // The sphere sits under an InvertedClippingRegion, so the read-back checks a nested
            // node as well as the union's direct children.
            union.AddRegion(new InvertedClippingRegion(new SphericalClippingRegion(new Vector3f(1, 1, 1), 2.5f)));
            union.AddRegion(new PolygonalClippingRegion(new[] { new Vector2f(0, 0), new Vector2f(10, 0), new Vector2f(5, 8) }, viewport, matrix));
            return union;
        }

        private static byte[] ToBytes(ClippingRegion region)
        {
            MemoryStream stream = new MemoryStream();
            region.Write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private static void AssertSameTree(UnionClippingRegion expected, ClippingRegion actual)
        {
            UnionClippingRegion union = Assert.IsType<UnionClippingRegion>(actual);
            Assert.Equal(3, union.Regions.Length);
            BoundingBoxClippingRegion box = Assert.IsType<BoundingBoxClippingRegion>(union.Regions[0]);
            Assert.Equal(-2f, box.Minimum.Y);
            Assert.Equal(6f, box.Maximum.Z);
            InvertedClippingRegion inverted = Assert.IsType<InvertedClippingRegion>(union.Regions[1]);
            SphericalClippingRegion sphere = Assert.IsType<SphericalClippingRegion>(inverted.Region);
            Assert.Equal(2.5f, sphere.Radius);
            PolygonalClippingRegion polygon = Assert.IsType<PolygonalClippingRegion>(union.Regions[2]);
            Assert.Equal(8f, polygon.Vertices[2].Y);
            Assert.Equal(480UL, polygon.ClipViewport.Height);
            Assert.Equal(7f, polygon.ViewProjection.M34);
            // Byte-for-byte equality of the two serializations covers every field that the
            // single-value checks above leave out.
            Assert.Equal(ToBytes(expected), ToBytes(actual));
        }

        [Fact]
        public void WrittenTreeReadsBackWithTheSameValues()
        {
            UnionClippingRegion tree = MakeTree();
            MemoryStream stream = new MemoryStream(ToBytes(tree));

            ClippingRegion read = ClippingRegion.Read(new BinaryReader(stream));

            AssertSameTree(tree, read);
            // Position equal to Length means Read took exactly what Write produced, with nothing
            // left over.
            Assert.Equal(stream.Length, stream.Position);
        }

        /// <summary>
        /// Each row writes only a kind and a count: a union that claims -1 regions, and a kind
        /// value of 42 with a count of 0. Both must end in InvalidDataException, not in another
        /// exception or a returned region.
        /// </summary>
        [Theory]
        [InlineData((int)ClippingRegionKind.Union, -1)]
        [InlineData(42, 0)]
        public void DamagedStreamIsRefused(int kind, int count)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(kind);
            writer.Write(count);
            // Rewound so that Read starts at the kind just written.
            stream.Position = 0;

            Assert.Throws<InvalidDataException>(() => ClippingRegion.Read(new BinaryReader(stream)));
        }
    }
}
