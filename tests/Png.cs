/*
 * Decodes the PNGs used in the tests by walking the chunks, joining every IDAT payload, inflating
 * it with zlib and copying each row after its filter byte.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace NorvoRio.Remote.Tests;

/// <summary>Reads back the PNGs the project writes (RGBA, 8 bit, filter 0).</summary>
static class Png
{
    public static (int W, int H, byte[] Rgba) Decode(byte[] png)
    {
        // The first 8 bytes must be the PNG signature.
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        int w = 0, h = 0, p = 8;
        var idat = new MemoryStream();
        while (p < png.Length)
        {
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
            // hence the step of 12 + len.
            var len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p));
            var type = System.Text.Encoding.ASCII.GetString(png, p + 4, 4);
            if (type == "IHDR") { w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p + 8)); h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p + 12)); }
            if (type == "IDAT") idat.Write(png, p + 8, len);
            p += 12 + len;
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        // The IDAT data of all chunks form one zlib stream, so they are inflated together.
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var rows = raw.ToArray();
        var rgba = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        {
            // Every row starts with a filter byte that must be 0 (none); with width 3, the row
            // stride is 3 * 4 + 1 = 13.
            Assert.Equal(0, rows[y * (w * 4 + 1)]);
            Array.Copy(rows, y * (w * 4 + 1) + 1, rgba, y * w * 4, w * 4);
        }
        return (w, h, rgba);
    }
}
