/*
 * Checks the frame layout of PackageUtils: a fixed first byte, a length field, the payload and a
 * fixed last byte. It also checks that ValidPackage maps each malformed frame to its own negative
 * code.
 */
using System.Linq;
using EvdevanService;
using Xunit;

namespace Tests
{
    public class PackageTests
    {
        [Fact]
        public void AFrameIsMadeCheckedAndParsed()
        {
            var frame = PackageUtils.MakePackage(new byte[] { 0x10, 0x20 }, 0, 2);
            Assert.Equal(new byte[] { 0xAA, 0x02, 0x10, 0x20, 0xCD }, frame);
            Assert.Equal(0, PackageUtils.ValidPackage(frame, 0, frame.Length));
            Assert.Equal(new byte[] { 0x10, 0x20 }, PackageUtils.ParsePackage(frame, 0, frame.Length));

            // From an offset inside a larger buffer.
            var buffer = new byte[] { 0, 0, 0x10, 0x20, 0 };
            Assert.Equal(frame, PackageUtils.MakePackage(buffer, 2, 2));
            // A one-byte payload gives null instead of a frame.
            Assert.Null(PackageUtils.MakePackage(new byte[] { 0x10 }, 0, 1));
        }

        [Fact]
        public void ALongPayloadGetsASeveralByteLength()
        {
            var payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            var frame = PackageUtils.MakePackage(payload, 0, payload.Length);
            // A length over 127 is written as 0x80 plus the count of length bytes that follow,
            // then the length in big-endian order. For example, 300 is 0x012C, so the field is
            // 0x82, 0x01, 0x2C, and 128 becomes 0x81, 0x80, while 127 fits in a single byte.
            Assert.Equal(new byte[] { 0xAA, 0x82, 0x01, 0x2C }, frame.Take(4).ToArray());
            Assert.Equal(1 + 3 + 300 + 1, frame.Length);
            Assert.Equal(0, PackageUtils.ValidPackage(frame, 0, frame.Length));
            Assert.Equal(payload, PackageUtils.ParsePackage(frame, 0, frame.Length));
            Assert.Equal(300UL, PackageUtils.BytesToLength(new byte[] { 0x82, 0x01, 0x2C }, 0, 3));
            Assert.Equal(127UL, PackageUtils.BytesToLength(PackageUtils.LengthToBytes(127), 0, 1));
            Assert.Equal(new byte[] { 0x81, 0x80 }, PackageUtils.LengthToBytes(128));
        }

        [Fact]
        public void EachFaultOfAFrameHasItsCode()
        {
            var frame = PackageUtils.MakePackage(new byte[] { 0x10, 0x20 }, 0, 2);
            // -1 covers a null buffer and a range that is too short or shifted off the frame, and
            // -2 a wrong first byte. A length byte one too small gives -4, one too large gives -5,
            // and a wrong last byte gives -6.
            Assert.Equal(-1, PackageUtils.ValidPackage(null, 0, 5));
            Assert.Equal(-1, PackageUtils.ValidPackage(frame, 0, 4));
            Assert.Equal(-1, PackageUtils.ValidPackage(frame, 1, 5));
            Assert.Equal(-2, PackageUtils.ValidPackage(new byte[] { 0xAB, 0x02, 0x10, 0x20, 0xCD }, 0, 5));
            Assert.Equal(-4, PackageUtils.ValidPackage(new byte[] { 0xAA, 0x01, 0x10, 0x20, 0xCD }, 0, 5));
            Assert.Equal(-5, PackageUtils.ValidPackage(new byte[] { 0xAA, 0x03, 0x10, 0x20, 0xCD }, 0, 5));
            Assert.Equal(-6, PackageUtils.ValidPackage(new byte[] { 0xAA, 0x02, 0x10, 0x20, 0xCC }, 0, 5));
        }
    }
}
