/*
 * Builds a PNG in memory. Each pixel row gets a zero filter byte and goes into one zlib stream.
 * The file is then written as the signature followed by IHDR, IDAT and IEND chunks. Each chunk is
 * framed by its big-endian length, its type, its data and a CRC-32. rgb must hold at least
 * width×height×3 bytes.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace JalneLor.Core.Geometry;

/// <summary>PNG writer: 8-bit RGB, no filter, one IDAT chunk.</summary>
public static class Png
{
    /// <summary>A PNG file of <paramref name="rgb"/>: 3 bytes a pixel, rows top to bottom.</summary>
    public static byte[] Encode(int width, int height, byte[] rgb)
    {
        using var raw = new MemoryStream();
        // The zlib stream is disposed before raw.ToArray, so its final block and checksum get
        // written. leaveOpen keeps raw readable after that.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);                                   // filter: none
                z.Write(rgb, y * width * 3, width * 3);
            }
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        header[8] = 8; header[9] = 2;                             // 8 bits, RGB
        using var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var b = new byte[12 + data.Length];
        BigEndian(b, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
        data.CopyTo(b, 8);
        // The CRC covers the type and data bytes but not the length field.
        BigEndian(b, 8 + data.Length, Crc(b.AsSpan(4, 4 + data.Length)));
        s.Write(b);
    }

    private static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static uint Crc(ReadOnlySpan<byte> data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var x in data)
        {
            c ^= x;
            // Standard reflected CRC-32 as PNG uses it, computed bit by bit without a table.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
