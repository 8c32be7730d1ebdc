/*
 * Builds a minimal PNG from BGRA pixels. Each row gets a leading filter byte of zero and its
 * pixels reordered to RGBA. The rows are zlib-compressed into one IDAT chunk between IHDR and
 * IEND, each chunk closed by its CRC-32. ToDataUrl wraps the result as a base64 data URL.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.IO.Compression;
using System.Text;

namespace NorvoRio.Remote.Core.Viewing;

public enum CursorType : byte { Image = 1, Set = 2, Hide = 3 }

/// <summary>The host ended the start: wrong password, refusal, or no unattended access.</summary>
public sealed class ViewerAuthException(string message) : Exception(message);

/// <summary>BGRA pixels as a PNG (RGBA, 8 bit, no filter), for cursor images and the stand-in encoder.</summary>
public static class CursorPng
{
    public static string ToDataUrl(ReadOnlySpan<byte> bgra, int w, int h) =>
        "data:image/png;base64," + Convert.ToBase64String(Encode(bgra, w, h));

    public static byte[] Encode(ReadOnlySpan<byte> bgra, int w, int h)
    {
        // Each row takes 1 + 4w bytes: for a 32-pixel-wide image that is 129 bytes, the first left
        // at 0 for filter type None.
        var raw = new byte[h * (w * 4 + 1)];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                int s = (y * w + x) * 4, d = y * (w * 4 + 1) + 1 + x * 4;
                raw[d] = bgra[s + 2]; raw[d + 1] = bgra[s + 1]; raw[d + 2] = bgra[s]; raw[d + 3] = bgra[s + 3];
            }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
        var head = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(head, w);
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(4), h);
        // Bit depth 8 and colour type 6 (RGBA); the compression, filter and interlace bytes stay
        // 0.
        head[8] = 8; head[9] = 6;
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", head);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[12 + data.Length];
        BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        Encoding.ASCII.GetBytes(type, buf.AsSpan(4));
        data.CopyTo(buf, 8);
        // The CRC covers the chunk type and data but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(8 + data.Length), Crc32.HashToUInt32(buf.AsSpan(4, 4 + data.Length)));
        s.Write(buf);
    }
}
