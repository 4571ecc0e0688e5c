using System;
using System.IO;
using Xunit;

namespace MultiIconConverter.Tests;

public class IcoWriterTests
{
    [Fact]
    public void WriteMultiIcon_WritesHeaderDirectoryAndPngDataOfEveryFrame()
    {
        var entries = new[]
        {
            new IconPngEntry(16, new byte[] { 1, 2, 3 }),
            new IconPngEntry(32, new byte[] { 4, 5, 6, 7, 8 }),
            new IconPngEntry(256, new byte[] { 9, 10 }),
        };
        // The 256 entry expects 0 in both size bytes.
        var expectedWidths = new byte[] { 16, 32, 0 };
        var path = Path.GetTempFileName();

        try
        {
            IcoWriter.WriteMultiIcon(path, entries);
            var data = File.ReadAllBytes(path);

            Assert.Equal(0, BitConverter.ToUInt16(data, 0));
            Assert.Equal(1, BitConverter.ToUInt16(data, 2));
            Assert.Equal(3, BitConverter.ToUInt16(data, 4));

            // The first payload follows the header and three entries at byte 54; the later ones
            // follow at 57 and 62.
            var expectedOffset = 6 + 16 * 3;
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = 6 + 16 * i;
                Assert.Equal(expectedWidths[i], data[entry]);
                Assert.Equal(expectedWidths[i], data[entry + 1]);
                Assert.Equal(0, data[entry + 2]);
                Assert.Equal(0, data[entry + 3]);
                Assert.Equal(1, BitConverter.ToUInt16(data, entry + 4));
                Assert.Equal(32, BitConverter.ToUInt16(data, entry + 6));
                Assert.Equal(entries[i].PngData.Length, BitConverter.ToInt32(data, entry + 8));
                Assert.Equal(expectedOffset, BitConverter.ToInt32(data, entry + 12));
                // Slices the file with a range to compare the bytes at the expected offset.
                Assert.Equal(entries[i].PngData, data[expectedOffset..(expectedOffset + entries[i].PngData.Length)]);
                expectedOffset += entries[i].PngData.Length;
            }

            // The file ends right after the last payload: 54 + 3 + 5 + 2 = 64 bytes.
            Assert.Equal(expectedOffset, data.Length);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
