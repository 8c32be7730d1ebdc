/*
 * Runs a remote-control session inside a WebView2 window. Video frames from the connection are
 * copied into a small pool of shared buffers and posted to the page script, which sends "freed"
 * messages back so slots can be reused. Mouse, wheel and key input from the page, and keys from a
 * keyboard hook, are packed into small little-endian binary packets and sent over the connection,
 * while page commands become control messages. Attach wires each connection's callbacks, clipboard
 * sync and file transfers, and a per-connection watcher reconnects with backoff until a deadline.
 * _slotLock guards the buffer pool shared by the frame callback and UI-thread code.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Client.Clipboard;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.App.Session;

/// <summary>
/// The session window. The video is drawn by the page (ui/, #/session)
/// in the same WebView2 — this class owns the decoded-frame
/// pump, input, and the technician/file/clipboard controls.
///
/// If the connection drops (VPN handover, relay restart) the window stays up
/// and reconnects itself with the same consent (the code is single-
/// use, the window authenticates); only if that fails does it end.
/// </summary>
public sealed class SessionWindow : WebWindow
{
    /// <summary>
    /// Number of shared-buffer slots; _buffers, _busy, _ptr and _size are parallel arrays indexed
    /// 0..Slots-1.
    /// </summary>
    private const int Slots = 6;

    private readonly TechnicianClient _tech;
    private readonly string _deviceId;
    private readonly Func<bool> _forceRelay;
    private readonly string? _password;
    /// <summary>
    /// Replaced by Attach on every reconnect; MonitorConnectionAsync compares its own session to
    /// this by reference to ignore watchers of old connections.
    /// </summary>
    private TechnicianClient.OpenSession _s;
    /// <summary>6 reference-counted shared buffers: decode writes a
    /// free one; the viewer posts "freed" so it can be reused. A hundred
    /// per-frame allocations would bring back the CoTaskMem crash.</summary>
    private readonly CoreWebView2SharedBuffer?[] _buffers = new CoreWebView2SharedBuffer?[Slots];
    /// <summary>
    /// A slot is busy from the moment a frame is written into it until the page reports it "freed"
    /// or posting it fails.
    /// </summary>
    private readonly bool[] _busy = new bool[Slots];
    /// <summary>
    /// Cached address of each buffer; a zero entry means the slot has no buffer yet, and OnFrame
    /// skips it.
    /// </summary>
    private readonly IntPtr[] _ptr = new IntPtr[Slots];
    private readonly long[] _size = new long[Slots];
    private readonly object _slotLock = new();
    /// <summary>
    /// Cursor images keyed by host cursor id, so a later Set message can reuse an image without
    /// resending pixels.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (string Url, int Hx, int Hy, int W, int H)> _cursors = new();
    /// <summary>
    /// Round-robin start for the slot search, moved past each slot taken so slots are used in turn.
    /// </summary>
    private int _nextSlot;
    private KeyboardHook? _hook;
    private bool _ended;
    private bool _fullscreen;
    private WindowState _prevState;
    private WindowStyle _prevStyle;
    /// <summary>
    /// Monitor index written into every mouse packet; updated from host info and by the monitor
    /// command.
    /// </summary>
    private int _activeMonitor;
    /// <summary>
    /// Set by a restart request: it lengthens the reconnect deadline and stops SessionEnd from
    /// ending the window.
    /// </summary>
    private bool _restartPending;
    private ClipboardSync? _clipboard;
    private FileTransfers? _files;
    /// <summary>
    /// Kept across reconnects; Attach hands it to each new clipboard helper and resends it to the
    /// host.
    /// </summary>
    private string _clipboardMode = "both";

    public SessionWindow(TechnicianClient.OpenSession s, TechnicianClient tech,
        string deviceId, Func<bool> forceRelay, string? password = null)
        : base(s.DeviceName + " — FentaVio", 1440, 900)
    {
        _s = s;
        _tech = tech;
        _deviceId = deviceId;
        _forceRelay = forceRelay;
        _password = password;
        Background = System.Windows.Media.Brushes.Black;
        WindowState = WindowState.Maximized;

        // Page commands go to HandleAsync; raw messages (input arrays, "freed", "stats") go to
        // OnRaw.
        Host.OnCommand = HandleAsync;
        Host.OnRawMessage = OnRaw;
        Loaded += async (_, _) =>
        {
            await Host.InitAsync("session");
            // Every slot starts with a 2 MiB buffer; a frame too big for every free slot goes
            // through GrowAndRetry.
            lock (_slotLock)
                for (var i = 0; i < Slots; i++)
                    SetBuffer(i, Host.Core!.Environment.CreateSharedBuffer(2 * 1024 * 1024));
            Attach(_s);   // no frame arrives before the viewer is ready, so this cannot race
        };
        // The hook exists only while the window is active; while it is null, OnRaw forwards key
        // events coming from the page instead.
        Activated += (_, _) => { _hook ??= new KeyboardHook(OnKey); };
        // Losing focus also asks the host to release all input, so keys held at that moment are
        // not left down remotely.
        Deactivated += (_, _) => { _hook?.Dispose(); _hook = null; Release(); };
        Closing += async (_, _) =>
        {
            _hook?.Dispose();
            // Setting _ended before disposing the connection makes the watcher return rather than
            // reconnect when Completion finishes.
            _ended = true;
            _clipboard?.Dispose();
            _files?.Dispose();
            await _s.Connection.DisposeAsync();
            await _tech.ReportEndedAsync(_s.SessionId, "Tekniku e mbylli sesionin.",
                _s.Connection.Mux.BytesSent, _s.Connection.Mux.BytesReceived);
        };
        // F11 toggles fullscreen without going through the page.
        KeyDown += (_, e) => { if (e.Key == Key.F11) SetFullscreen(!_fullscreen); };
    }

    /// <summary>
    /// Called on the UI thread at load and after each reconnect. Permission checks are lambdas
    /// reading c.Permissions, so the helpers follow later permission changes on that connection.
    /// </summary>
    private void Attach(TechnicianClient.OpenSession s)
    {
        _s = s;
        var c = s.Connection;
        c.OnFrame = OnFrame;
        c.OnControl = OnControl;
        c.OnCursor = OnCursor;
        // The previous connection's helpers are disposed before new ones are bound to the new mux.
        _clipboard?.Dispose();
        _files?.Dispose();
        _clipboard = new(c.Mux, true, () => c.Permissions.Contains("clipboard"), _clipboardMode,
            n => Host.Emit("session.notice", n));
        _files = new FileTransfers(c.Mux, true, () => c.Permissions.Contains("files"),
            t => Host.Emit("session.transfer", t));
        // Data-channel messages are routed by channel to the current helpers; messages on any
        // other channel are ignored.
        c.OnDataChannel = async (ch, type, data) =>
        {
            if (ch == Channel.Clipboard) await _clipboard!.OnMessageAsync(type, data);
            else if (ch == Channel.Files) await _files!.OnMessageAsync(type, data);
        };
        c.OnDataChannelError = m =>
        {
            Log.Write(m);
            Host.Emit("session.notice", "Clipboard-i ose transferimi i fajllave s'u krye. Sesioni vazhdon.");
        };
        // Clears the page's reconnecting state now that a connection is attached.
        Host.Emit("session.reconnecting", false);
        // The clipboard mode is only resent when the host grants clipboard permission.
        if (c.Permissions.Contains("clipboard"))
            _ = c.SendControl(new ClipboardModeChanged(_clipboardMode));
        EmitInfo();
        // Fire-and-forget: the watcher runs until this connection completes.
        _ = MonitorConnectionAsync(s);
    }

    // ---------- inbound: frames and controls ----------

    private void EmitInfo()
    {
        // Host info can be null; the page then gets no monitors, active monitor 0 and an empty
        // encoder.
        var h = _s.Connection.Host;
        if (h != null) _activeMonitor = h.ActiveMonitor;
        Host.Emit("session.info", new
        {
            device = _s.DeviceName,
            deviceId = _deviceId,
            transport = _s.Transport,
            mode = _s.Mode,
            perms = _s.Connection.Permissions,
            monitors = h?.Monitors.Select(m => new { m.Index, m.Name, m.Width, m.Height, m.Primary }) ?? [],
            active = h?.ActiveMonitor ?? 0,
            encoder = h?.Encoder ?? "",
            ctrlAltDel = h?.CanSendCtrlAltDel == true,
            unattended = h?.Unattended == true,
            clipboard = _clipboardMode,
        });
    }

    /// <summary>
    /// Searches from _nextSlot for a free slot large enough; with _nextSlot 4 it checks 4, 5, 0, 1,
    /// 2, 3. The slot is claimed under the lock, the bytes are copied outside it, and the post
    /// happens on the UI thread. If posting throws, the slot is freed at once; otherwise it stays
    /// busy until the page's "freed" message.
    /// </summary>
    private unsafe void OnFrame(VideoReassembler.CompleteFrame f)
    {
        int slot = -1;
        lock (_slotLock)
        {
            for (var i = 0; i < Slots; i++)
            {
                var candidate = (_nextSlot + i) % Slots;
                if (!_busy[candidate] && _ptr[candidate] != 0 && _size[candidate] >= f.Data.Length)
                { slot = candidate; break; }
            }
            if (slot >= 0) { _busy[slot] = true; _nextSlot = (slot + 1) % Slots; }
        }
        // No free slot fits (the stream's frames outgrew the buffer) — grow one
        // on the UI thread and retry; never silently drop the whole stream.
        if (slot < 0)
        {
            // The bytes are copied to an array so the UI-thread retry has its own copy.
            var copy = f.Data.ToArray();
            _ = Dispatcher.BeginInvoke(() => GrowAndRetry(copy, f));
            return;
        }
        var buf = _buffers[slot]!;
        // The search guaranteed _size[slot] is at least the frame length, so this copy stays
        // inside the buffer.
        f.Data.Span.CopyTo(new Span<byte>((void*)_ptr[slot], f.Data.Length));
        // The metadata gives the page the valid byte count, key-frame flag, frame id, size and the
        // slot to return in "freed".
        var meta = JsonSerializer.Serialize(new
            { n = f.Data.Length, key = f.KeyFrame, fid = f.FrameId, w = f.Width, h = f.Height, slot });
        _ = Dispatcher.BeginInvoke(() =>
        {
            try { Host.Core?.PostSharedBufferToScript(buf, CoreWebView2SharedBufferAccess.ReadOnly, meta); }
            catch { lock (_slotLock) _busy[slot] = false; }
        });
    }

    /// <summary>
    /// Keeps the three parallel arrays in step; callers hold _slotLock.
    /// </summary>
    private void SetBuffer(int i, CoreWebView2SharedBuffer b)
    {
        _buffers[i] = b; _ptr[i] = b.Buffer; _size[i] = (long)b.Size;
    }

    /// <summary>
    /// Runs on the UI thread and takes the first slot that is not busy, replacing its buffer if too
    /// small with one of twice the frame size or 2 MiB, whichever is larger; a 3 MB frame gets a 6
    /// MB buffer. Only non-busy buffers are disposed, so the page is never reading one. Unlike
    /// OnFrame, it copies and posts while holding the lock.
    /// </summary>
    private unsafe void GrowAndRetry(byte[] data, VideoReassembler.CompleteFrame f)
    {
        lock (_slotLock)
        {
            for (var i = 0; i < Slots; i++)
            {
                if (_busy[i]) continue;
                if (_size[i] < data.Length)
                {
                    _buffers[i]?.Dispose();
                    SetBuffer(i, Host.Core!.Environment.CreateSharedBuffer(
                        (ulong)Math.Max(data.Length * 2, 2 * 1024 * 1024)));
                }
                _busy[i] = true;
                var b = _buffers[i]!;
                data.CopyTo(new Span<byte>((void*)_ptr[i], data.Length));
                var meta = JsonSerializer.Serialize(new
                    { n = data.Length, key = f.KeyFrame, fid = f.FrameId, w = f.Width, h = f.Height, slot = i });
                Host.Core!.PostSharedBufferToScript(b, CoreWebView2SharedBufferAccess.ReadOnly, meta);
                return;
            }
        }
        // Reached only when every slot is busy: the frame is dropped and a key frame requested so
        // decoding can resume.
        _ = _s.Connection.SendControl(new RequestKeyFrame());
    }

    /// <summary>
    /// A JSON array is input whose first element picks the packet: 1 move, 2 button, 3 wheel, 4
    /// key. An object with "t" carries "freed" or "stats".
    /// </summary>
    private void OnRaw(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.Array)
        {
            var c = _s.Connection;
            switch (m[0].GetInt32())
            {
                case 1:
                    // Move packet, 6 bytes: type 1, active monitor, then x and y as unsigned
                    // 16-bit values.
                    Span<byte> mv = stackalloc byte[6]; mv[0] = 1; mv[1] = (byte)_activeMonitor;
                    BinaryPrimitives.WriteUInt16LittleEndian(mv[2..], (ushort)m[1].GetInt32());
                    BinaryPrimitives.WriteUInt16LittleEndian(mv[4..], (ushort)m[2].GetInt32());
                    c.SendInput(mv); break;
                case 2:
                    // Button packet, 8 bytes: type 2, array elements 1 and 2 as single bytes,
                    // active monitor, then x and y.
                    Span<byte> bv = stackalloc byte[8]; bv[0] = 2; bv[1] = (byte)m[1].GetInt32();
                    bv[2] = (byte)m[2].GetInt32(); bv[3] = (byte)_activeMonitor;
                    BinaryPrimitives.WriteUInt16LittleEndian(bv[4..], (ushort)m[3].GetInt32());
                    BinaryPrimitives.WriteUInt16LittleEndian(bv[6..], (ushort)m[4].GetInt32());
                    c.SendInput(bv); break;
                case 3:
                    // Wheel packet, 5 bytes: type 3 and two signed 16-bit deltas, clamped first so
                    // 40000 is sent as 32767.
                    Span<byte> wv = stackalloc byte[5]; wv[0] = 3;
                    BinaryPrimitives.WriteInt16LittleEndian(wv[1..], (short)Math.Clamp(m[1].GetInt32(), short.MinValue, short.MaxValue));
                    BinaryPrimitives.WriteInt16LittleEndian(wv[3..], (short)Math.Clamp(m[2].GetInt32(), short.MinValue, short.MaxValue));
                    c.SendInput(wv); break;
                // Page keys are forwarded only when no hook exists, so a key is not sent twice; vk
                // is 0, element 3 sets extended and element 2 sets down.
                case 4: if (_hook == null) SendKey((ushort)m[1].GetInt32(), 0, m[3].GetInt32() == 1, m[2].GetInt32() == 1); break;
            }
        }
        else if (m.TryGetProperty("t", out var t))
        {
            switch (t.GetString())
            {
                case "freed":
                    // Non-numeric or out-of-range slot values are ignored.
                    if (m.TryGetProperty("slot", out var s) && s.ValueKind == JsonValueKind.Number)
                        lock (_slotLock) { var i = s.GetInt32(); if (i >= 0 && i < Slots) _busy[i] = false; }
                    break;
                case "stats":
                    // Forwarded to the host as ViewerStats; GetProperty throws if a field is
                    // absent.
                    _ = _s.Connection.SendControl(new ViewerStats(m.GetProperty("decodeMs").GetDouble(),
                        m.GetProperty("fps").GetDouble(), m.GetProperty("dropped").GetInt32()));
                    break;
            }
        }
    }

    // ---------- outbound: local input ----------

    private bool OnKey(ushort scan, ushort vk, bool extended, bool down)
    {
        // Returns true only when the key was sent to the host.
        if (!_s.Connection.Permissions.Contains("control") || _ended) return false;
        SendKey(scan, vk, extended, down);
        return true;
    }

    private void SendKey(ushort scan, ushort vk, bool extended, bool down)
    {
        // Key packet, 6 bytes: type 4, scan code, virtual key, then flags with bit 0 down and bit
        // 1 extended, so an extended key press is 3.
        Span<byte> p = stackalloc byte[6];
        p[0] = 4; BinaryPrimitives.WriteUInt16LittleEndian(p[1..], scan);
        BinaryPrimitives.WriteUInt16LittleEndian(p[3..], vk);
        p[5] = (byte)((down ? 1 : 0) | (extended ? 2 : 0));
        _s.Connection.SendInput(p);
    }

    private void Release() => _ = _s.Connection.SendControl(new ReleaseAllInput());

    /// <summary>
    /// HostInfo and PermissionsChanged refresh info through the dispatcher; the other cases emit
    /// directly.
    /// </summary>
    private void OnControl(ControlMessage m)
    {
        switch (m)
        {
            case HostInfo:
                Dispatcher.BeginInvoke(EmitInfo);
                break;
            case HostStats hs:
                Host.Emit("session.stats", hs);
                break;
            case PermissionsChanged pc:
                Dispatcher.BeginInvoke(EmitInfo);   // the controller follows the host's toggle
                Host.Emit("session.notice", pc.Reason ?? "Lejet e sesionit ndryshuan.");
                break;
            case HostNotice n when n.Code == "capture-ok":   // the invisible capture probe succeeded
                Host.Emit("session.notice", "");             // the host cleared its banner; mirror that
                break;
            case HostNotice n:
                Host.Emit("session.notice", n.Text); break;
            case SessionEnd e:
                // After a restart request the end message is expected, so the window stays up and
                // the watcher reconnects.
                if (!_restartPending)
                { _ended = true; Host.Emit("session.ended", "Sesioni përfundoi: " + e.Reason); }
                break;
        }
    }

    /// <summary>
    /// The first byte selects the cursor message type; messages that are too short are ignored.
    /// </summary>
    private void OnCursor(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length < 1) return;
        switch ((CursorType)span[0])
        {
            case CursorType.Image:
                // Image layout: id at 1, width at 5, height at 7, hotspot at 9 and 11, then w*h*4
                // pixel bytes from 13; a 32x32 cursor needs 13 + 4096 = 4109 bytes.
                if (span.Length < 13) break;
                var id = BinaryPrimitives.ReadUInt32LittleEndian(span[1..]);
                var hx = BinaryPrimitives.ReadUInt16LittleEndian(span[9..]);
                var hy = BinaryPrimitives.ReadUInt16LittleEndian(span[11..]);
                var w = BinaryPrimitives.ReadUInt16LittleEndian(span[5..]);
                var h = BinaryPrimitives.ReadUInt16LittleEndian(span[7..]);
                // Each side must be 1 to 256, and the payload must hold every pixel.
                if (w <= 0 || h <= 0 || w > 256 || h > 256 || span.Length < 13 + w * h * 4) break;
                var url = CursorPng.ToDataUrl(span.Slice(13, w * h * 4), w, h);
                _cursors[id] = (url, hx, hy, w, h);
                Host.Emit("session.cursor", new { img = url, hx, hy, w, h });
                break;
            case CursorType.Set:
                // Set reuses a cached image by id; unknown ids are ignored.
                if (span.Length >= 5 && _cursors.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(span[1..]), out var c))
                    Host.Emit("session.cursor", new { img = c.Url, hx = c.Hx, hy = c.Hy, w = c.W, h = c.H });
                break;
            case CursorType.Hide:
                // Carries a visibility byte and signed 32-bit x and y at offsets 2 and 6.
                if (span.Length >= 10)
                    Host.Emit("session.cursorpos", new
                    {
                        visible = span[1] != 0,
                        x = BinaryPrimitives.ReadInt32LittleEndian(span[2..]),
                        y = BinaryPrimitives.ReadInt32LittleEndian(span[6..]),
                    });
                break;
        }
    }

    /// <summary>
    /// One watcher per attached connection. After it completes, reconnects are tried with delays of
    /// 1, 1.5, 2.25, 3.375 seconds and so on, capped at 10, until a deadline of 90 seconds, or 6
    /// minutes after a restart request. Success attaches on the UI thread, which starts a new
    /// watcher.
    /// </summary>
    private async Task MonitorConnectionAsync(TechnicianClient.OpenSession s)
    {
        await s.Connection.Completion;                // dispose happens after Completion completes
        if (_ended || !ReferenceEquals(s, _s)) return;   // closed, or this is an old connection
        Host.Emit("session.reconnecting", true);
        // The deadline is fixed once, when the drop is seen.
        var deadline = DateTime.UtcNow + (_restartPending ? TimeSpan.FromMinutes(6) : TimeSpan.FromSeconds(90));
        var delay = TimeSpan.FromSeconds(1);
        while (!_ended && DateTime.UtcNow < deadline)
        {
            await Task.Delay(delay);
            try
            {
                var next = await _tech.ConnectAsync(_deviceId, _password, _forceRelay());
                // Cleared so a later SessionEnd ends the window normally and a later drop uses the
                // 90-second deadline.
                _restartPending = false;
                await Dispatcher.InvokeAsync(() => Attach(next));
                return;                                  // the new connection has its own watcher
            }
            catch (Exception e)
            {
                Log.Write("Rilidhja dështoi: " + e.Message);
                delay = TimeSpan.FromSeconds(Math.Min(10, delay.TotalSeconds * 1.5));
            }
        }
        // The window may have been closed during the retries, in which case nothing more is
        // emitted.
        if (!_ended)
        {
            _ended = true;
            Host.Emit("session.reconnecting", false);
            Host.Emit("session.ended", "Lidhja me kompjuterin remote u humb.");
        }
    }

    // ---------- host page commands ----------

    private async Task<object?> HandleAsync(string cmd, JsonElement a)
    {
        // Commands use the connection current at call time; each returns null, and an unknown
        // command name throws.
        var c = _s.Connection;
        switch (cmd)
        {
            case "session.monitor":
                // Stored locally before sending, so later mouse packets carry the new monitor
                // index.
                _activeMonitor = a.GetInt32();
                await c.SendControl(new SelectMonitor(_activeMonitor)); break;
            case "session.quality":
                // A null value becomes "auto"; the second argument is always 0.
                await c.SendControl(new QualitySettings(a.GetString() ?? "auto", 0)); break;
            case "session.restart":
                // Set before the request is sent, so a drop right after it already gets the
                // 6-minute deadline.
                _restartPending = true;
                await c.SendControl(new RemoteRestart(true));
                Host.Emit("session.notice", "Kompjuteri remote po riniset. Sesioni rilidhet vetë pasi të niset Windows-i.");
                break;
            case "session.clipboardMode":
                // A null value becomes "off"; the helper, the host and the page info are all
                // updated with the new mode.
                _clipboardMode = a.GetString() ?? "off";
                _clipboard?.SetMode(_clipboardMode);
                await c.SendControl(new ClipboardModeChanged(_clipboardMode));
                EmitInfo();
                break;
            case "session.fullscreen":
                SetFullscreen(a.GetBoolean());
                break;
            case "session.ctrlAltDel":
                await c.SendControl(new SendCtrlAltDel()); break;
            case "session.keyframe":
                await c.SendControl(new RequestKeyFrame()); break;
            case "session.releaseAll":
                Release(); break;
            case "session.sendFiles":
                var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "Zgjidh fajllat për t'i dërguar" };
                if (dlg.ShowDialog(this) == true) _files?.SendFiles(dlg.FileNames);
                break;
            case "session.cancelTransfer":
                _files?.Cancel(a.GetString() ?? ""); break;
            case "session.end":
                _ended = true;
                Close();
                break;
            case "session.close":
                // No consent to end the session — just close the window.
                // The host keeps a notice for the local person
                // ("the remote operator closed the connection").
                Close();
                break;
            case "session.getInfo":
                EmitInfo();
                break;
            default:
                throw new InvalidOperationException("Komandë e panjohur: " + cmd);
        }
        return null;
    }

    /// <summary>
    /// Saves state and style on entry so leaving fullscreen restores them; a repeated request for
    /// the current state does nothing.
    /// </summary>
    private void SetFullscreen(bool on)
    {
        if (on == _fullscreen) return;
        _fullscreen = on;
        if (on)
        {
            _prevState = WindowState;
            _prevStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            // Passing through Normal makes the maximize take effect again with no border, even if
            // the window was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            Topmost = true;                              // fullscreen means above everything
        }
        else
        {
            Topmost = false;
            WindowStyle = _prevStyle;
            WindowState = _prevState;
        }
        // Tells the page the new state, including toggles made with F11.
        Host.Emit("session.fullscreen", on);
    }
}
