/*
 * Writes an ICO file holding PNG images: a 6-byte header, one 16-byte directory entry per image,
 * then the PNG bytes in list order. The offsets accumulated in the first loop match where the
 * second loop places the data.
 */
using System.Collections.Generic;
using System.IO;

namespace MultiIconConverter;

public static class IcoWriter
{
    private const int HeaderSize = 6;
    private const int DirectoryEntrySize = 16;

    // Schreibt eine .ico-Datei, die jede Größe als PNG-Bild enthält (Windows Vista und neuer).
    public static void WriteMultiIcon(string path, IReadOnlyList<IconPngEntry> entries)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);

        // Reserved zero, type 1 for icon, then image count; BinaryWriter stores each value
        // little-endian.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)entries.Count);

        // Image data starts after all entries: for three images, 6 + 16·3 = 54.
        var offset = HeaderSize + DirectoryEntrySize * entries.Count;
        foreach (var entry in entries)
        {
            // Breite und Höhe passen in ein Byte, 0 steht für 256.
            var sizeByte = (byte)(entry.Size == 256 ? 0 : entry.Size);
            writer.Write(sizeByte);
            writer.Write(sizeByte);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(entry.PngData.Length);
            writer.Write(offset);
            offset += entry.PngData.Length;
        }

        foreach (var entry in entries)
        {
            writer.Write(entry.PngData);
        }
    }
}
