// Stand-in for this machine's clipboard: a process-wide text with a change event.
namespace NorvoRio.Remote.Desktop;

public sealed class LocalClipboard
{
    /// <summary>A real session has its two ends on two machines; in one process (the app connected to its own
    /// agent, or the tests) each end keeps its own, so a session never copies onto itself.</summary>
    public static LocalClipboard ForEnd(bool viewer) => viewer ? Viewer : Host;
    private static readonly LocalClipboard Viewer = new(), Host = new();

    private string _text = "";
    public event Action<string>? Changed;

    public string Text
    {
        get { lock (this) return _text; }
        set { lock (this) { if (_text == value) return; _text = value; } Changed?.Invoke(value); }
    }
}
