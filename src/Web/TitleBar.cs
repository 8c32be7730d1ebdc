using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorvoRio.Remote.App.Web;

/// Paints the window's caption strip and border in the brand colours through
/// DWM, following the app theme.
public static class TitleBar
{
    /// <summary>
    /// DWM window attribute ids passed to DwmSetWindowAttribute.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void Apply(Window w)
    {
        if (new WindowInteropHelper(w).Handle != nint.Zero) Paint(w);
        else
        {
            // Windows not yet shown get their HWND at SourceInitialized.
            w.SourceInitialized += (_, _) => Paint(w);
        }

        Action repaint = () => Paint(w);
        Theme.Changed += repaint;
        // Unsubscribing on close stops the static event from keeping the window alive.
        w.Closed += (_, _) => Theme.Changed -= repaint;
    }

    private static void Paint(Window w)
    {
        nint hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == nint.Zero) return;

        // A darker strip in the dark theme.
        int bar = Theme.IsDark ? Rgb(31, 42, 51) : Rgb(44, 58, 71); // #1F2A33, #2C3A47
        // The caption is dark in both themes, so dark mode and light text are always set.
        Set(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, 1);
        Set(hwnd, DWMWA_CAPTION_COLOR, bar);
        Set(hwnd, DWMWA_BORDER_COLOR, bar);
        Set(hwnd, DWMWA_TEXT_COLOR, Rgb(0xF1, 0xF5, 0xF9));
    }

    private static void Set(nint hwnd, int attr, int value)
    {
        // Attributes an older Windows doesn't know are simply not applied.
        try { DwmSetWindowAttribute(hwnd, attr, ref value, sizeof(int)); }
        catch { }
    }

    /// <summary>
    /// COLORREF layout 0x00BBGGRR; for example Rgb(44, 58, 71) gives 0x473A2C.
    /// </summary>
    private static int Rgb(byte r, byte g, byte b) => r | (g << 8) | (b << 16);
}
