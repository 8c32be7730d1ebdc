/*
 * Wraps a Mux as the viewing side of a session, and its constructor starts the read loop at once.
 * OnFrameAsync routes each frame by channel: video chunks through a VideoReassembler to OnFrame,
 * cursor bytes to OnCursor, other data channels to OnDataChannel, and control messages to
 * OnControl. Until the host accepts, AuthChallenge, SessionAccepted and an early SessionEnd go
 * instead into the _start queue that AcceptAsync reads. Handlers are read each time a frame is
 * handled, so frames that arrive before a handler is set are not delivered to it.
 */
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Core.Viewing;

/// <summary>The technician's end of a session: frames, controls and cursor in, input and controls out.</summary>
public sealed class ViewerConnection : IAsyncDisposable
{
    private readonly VideoReassembler _video = new();
    private readonly System.Threading.Channels.Channel<ControlMessage> _start = System.Threading.Channels.Channel.CreateUnbounded<ControlMessage>();
    private bool _accepted;

    public Mux Mux { get; }
    /// <summary>What the host granted, kept current before <see cref="OnControl"/> hears of a change.</summary>
    public string[] Permissions { get; private set; } = [];
    public HostInfo? Host { get; private set; }
    public Action<VideoReassembler.CompleteFrame>? OnFrame { get; set; }
    public Action<ControlMessage>? OnControl { get; set; }
    public Action<ReadOnlyMemory<byte>>? OnCursor { get; set; }
    public Func<Channel, byte, ReadOnlyMemory<byte>, Task>? OnDataChannel { get; set; }
    /// <summary>A data-channel handler threw; the session goes on.</summary>
    public Action<string>? OnDataChannelError { get; set; }
    public Task Completion => Mux.Completion;

    public ViewerConnection(Stream stream)
    {
        Mux = new Mux(stream) { OnFrame = OnFrameAsync };
        Mux.Start();
        // When the stream ends the queue completes, so AcceptAsync's loop finishes and throws
        // IOException instead of waiting forever.
        _ = Mux.Completion.ContinueWith(_ => _start.Writer.TryComplete());
    }

    /// <summary>The start: the SRP proof when a password is given, then the host's answer.</summary>
    internal async Task AcceptAsync(string user, string? password, CancellationToken ct)
    {
        byte[]? m2 = null;
        await foreach (var m in _start.Reader.ReadAllAsync(ct))
            switch (m)
            {
                case AuthChallenge ch when password is not null:
                    byte[] a, m1;
                    (a, m1, m2) = SrpAuth.Prove(user, password, ch.Salt, ch.B);
                    await SendControl(new AuthProof(a, m1));
                    break;
                case SessionEnd end: throw new ViewerAuthException(end.Reason);
                // Without a password no M2 is checked; with one, a SessionAccepted lacking the
                // same M2 falls to default and fails, as does a challenge when no password was
                // given.
                case SessionAccepted ok when m2 is null || ok.M2 is { } h && h.SequenceEqual(m2): return;
                default: throw new ViewerAuthException("Pajisja s'u vërtetua.");
            }
        throw new IOException("Lidhja u ndërpre gjatë nisjes.");
    }

    private async Task OnFrameAsync(Channel ch, byte type, ReadOnlyMemory<byte> data)
    {
        switch (ch)
        {
            case Channel.Control:
                var m = ControlMessage.Parse(data.Span)!;
                // Permissions are set before the message is queued, so they are already current
                // when AcceptAsync returns.
                if (m is SessionAccepted ok) { Permissions = ok.Permissions; _accepted = true; }
                if (m is AuthChallenge or SessionAccepted || m is SessionEnd && !_accepted) { _start.Writer.TryWrite(m); return; }
                if (m is HostInfo h) Host = h;
                if (m is PermissionsChanged p) Permissions = p.Permissions;
                OnControl?.Invoke(m);
                break;
            case Channel.Video:
                // Only complete frames reach OnFrame; an unfinished frame replaced by a newer one
                // is dropped silently.
                if (_video.Add(data.Span) is { } f) OnFrame?.Invoke(f);
                break;
            case Channel.Cursor:
                OnCursor?.Invoke(data);
                break;
            default:
                // Only data-channel handlers are awaited and guarded; an exception from parsing,
                // OnControl, OnFrame or OnCursor ends the Mux read loop and with it the session.
                try { if (OnDataChannel is { } d) await d(ch, type, data); }
                catch (Exception e) { OnDataChannelError?.Invoke($"{ch}: {e.Message}"); }
                break;
        }
    }

    public Task SendControl(ControlMessage m) => Mux.SendAsync(Channel.Control, 0, m.ToJson());

    /// <summary>
    /// The span is copied to an array because the send continues after this method returns; a
    /// failed send is not observed.
    /// </summary>
    public void SendInput(ReadOnlySpan<byte> packet) => _ = Mux.SendAsync(Channel.Input, 0, packet.ToArray());

    /// <summary>Says SessionEnd("closed") first, so the host can tell a close from a drop.</summary>
    public async ValueTask DisposeAsync()
    {
        // The goodbye waits at most two seconds and any failure is ignored, so a dead stream
        // cannot hold up closing.
        try { await SendControl(new SessionEnd("closed")).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        await Mux.DisposeAsync();
    }
}
