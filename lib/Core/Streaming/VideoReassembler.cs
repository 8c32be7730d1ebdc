using System.Buffers.Binary;

namespace NorvoRio.Remote.Core.Streaming;

/// <summary>Splits an encoded frame into chunks of at most 64 KiB and joins them again on the viewing end.
/// Chunk: [i32 frameId][u16 index][u16 count][u16 width][u16 height][u8 key] then data.</summary>
public sealed class VideoReassembler
{
    public sealed record CompleteFrame(ReadOnlyMemory<byte> Data, bool KeyFrame, int FrameId, int Width, int Height);

    public const int ChunkSize = 64 * 1024;
    private const int Head = 13;

    private int _frameId = -1, _count, _have;
    private byte[][] _parts = [];

    public static IEnumerable<byte[]> Split(ReadOnlyMemory<byte> data, int frameId, bool key, int width, int height)
    {
        var per = ChunkSize - Head;
        var count = Math.Max(1, (data.Length + per - 1) / per);
        for (var i = 0; i < count; i++)
        {
            var part = data.Slice(i * per, Math.Min(per, data.Length - i * per));
            var c = new byte[Head + part.Length];
            BinaryPrimitives.WriteInt32LittleEndian(c, frameId);
            BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(4), (ushort)i);
            BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(6), (ushort)count);
            BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(8), (ushort)width);
            BinaryPrimitives.WriteUInt16LittleEndian(c.AsSpan(10), (ushort)height);
            c[12] = key ? (byte)1 : (byte)0;
            part.CopyTo(c.AsMemory(Head));
            yield return c;
        }
    }

    /// <summary>The whole frame once its last chunk arrives; chunks of a frame older than the one being
    /// joined are dropped, and a newer frame drops the unfinished one.</summary>
    public CompleteFrame? Add(ReadOnlySpan<byte> chunk)
    {
        if (chunk.Length < Head) return null;
        var id = BinaryPrimitives.ReadInt32LittleEndian(chunk);
        int index = BinaryPrimitives.ReadUInt16LittleEndian(chunk[4..]), count = BinaryPrimitives.ReadUInt16LittleEndian(chunk[6..]);
        if (id < _frameId || index >= count) return null;
        if (id > _frameId) { _frameId = id; _count = count; _have = 0; _parts = new byte[count][]; }
        if (count != _count || _parts[index] is not null) return null;
        _parts[index] = chunk[Head..].ToArray();
        if (++_have < _count) return null;
        var data = _parts.SelectMany(p => p).ToArray();
        (_parts, _count) = ([], 0);   // a late duplicate of the finished frame fits no count
        return new CompleteFrame(data, chunk[12] == 1, id,
            BinaryPrimitives.ReadUInt16LittleEndian(chunk[8..]), BinaryPrimitives.ReadUInt16LittleEndian(chunk[10..]));
    }
}
