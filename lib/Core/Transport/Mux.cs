using System.Buffers.Binary;

namespace NorvoRio.Remote.Core.Transport;

public enum Channel : byte { Control, Video, Input, Cursor, Clipboard, Files }

/// <summary>Frames several channels over one stream: [u8 channel][u8 type][i32 LE length][payload].</summary>
public sealed class Mux(Stream stream) : IAsyncDisposable
{
    private readonly SemaphoreSlim _write = new(1, 1);
    private long _sent, _received;
    private Task? _loop;

    public long BytesSent => Interlocked.Read(ref _sent);
    public long BytesReceived => Interlocked.Read(ref _received);

    /// <summary>Each received frame, awaited in order; set before <see cref="Start"/>.</summary>
    public Func<Channel, byte, ReadOnlyMemory<byte>, Task>? OnFrame { get; set; }

    /// <summary>Ends when the stream closes or fails.</summary>
    public Task Completion => _loop ?? Task.CompletedTask;

    /// <summary>Reads on the thread pool, whatever context starts it.</summary>
    public void Start() => _loop ??= Task.Run(ReadLoopAsync);

    public async Task SendAsync(Channel channel, byte type, ReadOnlyMemory<byte> payload)
    {
        var frame = new byte[6 + payload.Length];
        frame[0] = (byte)channel; frame[1] = type;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(2), payload.Length);
        payload.CopyTo(frame.AsMemory(6));
        await _write.WaitAsync();
        try
        {
            await stream.WriteAsync(frame);
            await stream.FlushAsync();
            Interlocked.Add(ref _sent, frame.Length);
        }
        finally { _write.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var head = new byte[6];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(head);
                var len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(2));
                if (len < 0 || len > 64 << 20) throw new InvalidDataException("Kornizë e pavlefshme.");
                var payload = new byte[len];
                await stream.ReadExactlyAsync(payload);
                Interlocked.Add(ref _received, 6 + len);
                if (OnFrame is { } f) await f((Channel)head[0], head[1], payload);
            }
        }
        catch { }   // a closed, broken or garbled stream ends the session alike
    }

    public async ValueTask DisposeAsync()
    {
        await stream.DisposeAsync();
        try { await Completion; } catch { }
    }
}
