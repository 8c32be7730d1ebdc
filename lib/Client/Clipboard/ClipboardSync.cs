using System.Text;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Desktop;

namespace NorvoRio.Remote.Client.Clipboard;

/// <summary>Copies clipboard text across a session. Modes: both, send (viewer→host only), receive (host→viewer
/// only), off; each end applies the mode from its own side.</summary>
public sealed class ClipboardSync : IDisposable
{
    private readonly Mux _mux;
    private readonly bool _viewer;
    private readonly Func<bool> _allowed;
    private readonly Action<string> _notice;
    private readonly LocalClipboard _board;
    private string _mode;
    private string? _received;

    public ClipboardSync(Mux mux, bool viewer, Func<bool> allowed, string mode, Action<string> notice)
    {
        (_mux, _viewer, _allowed, _mode, _notice) = (mux, viewer, allowed, mode, notice);
        _board = LocalClipboard.ForEnd(viewer);
        _board.Changed += OnLocalChange;
    }

    public void SetMode(string mode) => _mode = mode;

    private bool Outgoing => _mode == "both" || _mode == (_viewer ? "send" : "receive");
    private bool Incoming => _mode == "both" || _mode == (_viewer ? "receive" : "send");

    private void OnLocalChange(string text)
    {
        // Text that just came from the other end is not sent back.
        if (text == _received || !Outgoing || !_allowed()) return;
        _ = _mux.SendAsync(Channel.Clipboard, 1, Encoding.UTF8.GetBytes(text));
    }

    public Task OnMessageAsync(byte type, ReadOnlyMemory<byte> data)
    {
        if (type != 1 || !Incoming || !_allowed()) return Task.CompletedTask;
        _board.Text = _received = Encoding.UTF8.GetString(data.Span);
        _notice(_viewer ? "Teksti nga kompjuteri remote u kopjua këtu." : "Teksti nga tekniku u kopjua në clipboard.");
        return Task.CompletedTask;
    }

    public void Dispose() => _board.Changed -= OnLocalChange;
}
