/*
 * Checks DibSectionWrapper by reading back what its BitBlt draws, which each test receives as a
 * BMP in its own temp file; the constructor points the drawing output there, and Dispose clears
 * that setting and deletes the file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MediaLibrary.Gdi;
using Xunit;

namespace MediaLibrary.Tests
{
    public class DibSectionWrapperTests : IDisposable
    {
        // The GDI stand-in's screen: BitBlt writes what it copies to this BMP file.
        private readonly string _file = Path.GetTempFileName();
        /// <summary>
        /// A BMP's 14-byte file header plus the 40-byte BITMAPINFOHEADER; pixel data follows.
        /// </summary>
        private const int HeaderSize = 54;

        public DibSectionWrapperTests()
        {
            Environment.SetEnvironmentVariable("GDI32_STUB_FILE", _file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GDI32_STUB_FILE", null);
            File.Delete(_file);
        }

        [Fact]
        public void FrameMemoryIsDrawnAndReallocatedForAnotherSize()
        {
            using (var target = new Bitmap(8, 2))
            using (var graphics = Graphics.FromImage(target))
            {
                var wrapper = new DibSectionWrapper(graphics.GetHdc());
                // 4 pixels make 12 bytes a row.
                var pattern = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
                // 12 bytes per row is already a multiple of 4, so 24 bytes fill two rows with no
                // padding.
                Marshal.Copy(pattern, 0, wrapper.GetFramePtr(4, 2), pattern.Length);

                Assert.True(wrapper.BitBlt());
                Assert.Equal(pattern, File.ReadAllBytes(_file).Skip(HeaderSize).ToArray());

                // 5 pixels make 15 bytes, padded to 16; the new section starts black.
                wrapper.GetFramePtr(5, 2);
                Assert.True(wrapper.BitBlt());
                var screen = File.ReadAllBytes(_file);
                // Offset 18 of a BMP is biWidth, 14 + 4 bytes in.
                Assert.Equal(5, BitConverter.ToInt32(screen, 18));
                Assert.Equal(new byte[32], screen.Skip(HeaderSize).ToArray());

                wrapper.FreeDibSection();
                // A second free must not throw.
                wrapper.FreeDibSection();
                graphics.ReleaseHdc();
            }
        }
    }
}
