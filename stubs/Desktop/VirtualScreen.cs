// Stand-in for this machine's screen, pointer, keyboard and Ctrl+Alt+Del: monitors of fixed size whose every
// frame is drawn from what input did to them.
namespace NorvoRio.Remote.Desktop;

public sealed class VirtualScreen
{
    private readonly object _lock = new();
    private readonly List<ushort> _keys = [];
    private int _monitor, _x, _y, _ctrlAltDel;
    private bool _button;

    public (string Name, int Width, int Height)[] Monitors { get; } = [("Ekrani 1", 960, 540), ("Ekrani 2", 640, 480)];
    /// <summary>Changes whenever what a frame shows changes.</summary>
    public int Version { get; private set; }

    /// <summary>x and y run 0–65535 across the monitor.</summary>
    public void Move(int monitor, ushort x, ushort y)
    {
        if (monitor < 0 || monitor >= Monitors.Length) return;
        lock (_lock) { _monitor = monitor; _x = x * (Monitors[monitor].Width - 1) / 65535; _y = y * (Monitors[monitor].Height - 1) / 65535; Version++; }
    }

    public void Button(bool down, int monitor, ushort x, ushort y)
    {
        Move(monitor, x, y);
        lock (_lock) { _button = down; Version++; }
    }

    public void Key(ushort scan, bool down)
    {
        if (!down) return;
        lock (_lock) { _keys.Add(scan); if (_keys.Count > 64) _keys.RemoveAt(0); Version++; }
    }

    public void ReleaseAll() { lock (_lock) { _button = false; Version++; } }

    public void CtrlAltDel() { lock (_lock) { _ctrlAltDel++; Version++; } }

    /// <summary>The pointer in pixels, and whether it is on this monitor.</summary>
    public (bool Visible, int X, int Y) Pointer(int monitor) { lock (_lock) return (_monitor == monitor, _x, _y); }

    /// <summary>BGRA pixels: a background per monitor, a mark per key pressed along the top, a red strip along the
    /// bottom per Ctrl+Alt+Del, and the pointer (red while a button is held).</summary>
    public byte[] Capture(int monitor, out int width, out int height)
    {
        (_, width, height) = Monitors[monitor];
        var px = new byte[width * height * 4];
        int w = width, h = height;
        void Fill(int x0, int y0, int cw, int ch, byte b, byte g, byte r)
        {
            for (var y = Math.Max(0, y0); y < Math.Min(h, y0 + ch); y++)
                for (var x = Math.Max(0, x0); x < Math.Min(w, x0 + cw); x++)
                { var i = (y * w + x) * 4; px[i] = b; px[i + 1] = g; px[i + 2] = r; px[i + 3] = 255; }
        }
        lock (_lock)
        {
            Fill(0, 0, w, h, (byte)(90 + 60 * monitor), 60, 30);
            for (var k = 0; k < _keys.Count; k++) Fill(4 + k * 14, 4, 10, 10, (byte)(_keys[k] * 37), (byte)(_keys[k] * 91), 220);
            for (var c = 0; c < _ctrlAltDel; c++) Fill(0, h - 8 - c * 10, w, 6, 0, 0, 255);
            if (_monitor == monitor) Fill(_x, _y, 8, 8, _button ? (byte)0 : (byte)255, _button ? (byte)0 : (byte)255, 255);
        }
        return px;
    }

    /// <summary>The arrow cursor, drawn by code: BGRA, 16×16, hot spot at the tip.</summary>
    public static byte[] Arrow()
    {
        var px = new byte[16 * 16 * 4];
        for (var y = 0; y < 16; y++)
            for (var x = 0; x <= y * 2 / 3; x++)
            {
                var edge = x == 0 || x == y * 2 / 3 || y == 15;
                px.AsSpan((y * 16 + x) * 4, 4).Fill(edge ? (byte)0 : (byte)255);
                px[(y * 16 + x) * 4 + 3] = 255;
            }
        return px;
    }
}
