using System.Text.Json;
using System.Windows;
using NorvoRio.Remote.App.Web;

namespace NorvoRio.Remote.App;

/// <summary>The "a technician is connected" strip along the top of the screen.</summary>
public sealed class BannerWindow : WebWindow
{
    private bool _closingFromCode;

    public BannerWindow(Func<string, JsonElement, Task<object?>> commands)
        : base(Web.Language.T("FentaVio — sesion aktiv", "FentaVio — active session"), 640, 46)
    {
        Topmost = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        // Centred horizontally along the top edge of the work area, so it stays clear of the
        // taskbar.
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top;
        Host.OnCommand = commands;
        Loaded += async (_, _) => await Host.InitAsync("banner");
        // Closing the strip by hand ends the host session instead of just hiding the strip.
        Closing += (_, e) =>
        {
            if (_closingFromCode) return;
            // Cancelled here; the strip goes away only when the session ends and the controller
            // closes it through the Close below.
            e.Cancel = true;
            _ = commands("endHostSession", default);
        };
    }

    /// <summary>Closes the strip for real when the session ended by any other route or the app shuts down; WPF's own
    /// Close would bounce off the cancel above.</summary>
    public new void Close()
    {
        // Set before closing so the Closing handler lets this close through.
        _closingFromCode = true;
        base.Close();
    }
}
