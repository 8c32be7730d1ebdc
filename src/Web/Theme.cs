using Microsoft.Win32;

namespace NorvoRio.Remote.App.Web;

/// UI theme ("light", "dark" or "system"), persisted in the user settings.
public static class Theme
{
    public static string Mode { get; private set; } = "light";

    /// <summary>
    /// In "system" mode the registry is read on every access, so the value follows Windows.
    /// </summary>
    public static bool IsDark => Mode switch
    {
        "dark" => true,
        "light" => false,
        _ => !WindowsUsesLightTheme(),
    };

    /// Raised when the theme changes, including a change of the Windows
    /// setting while in `system` mode.
    public static event Action? Changed;

    /// <summary>
    /// Null or any unknown value becomes "light".
    /// </summary>
    public static string Normalize(string? mode) =>
        mode is "dark" or "system" ? mode! : "light";

    public static void Init(string? mode)
    {
        Mode = Normalize(mode);
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            // Only General-category changes are considered, and nothing is raised outside "system"
            // mode.
            if (e.Category != UserPreferenceCategory.General) return;
            if (Mode != "system") return;
            // SystemEvents raises on its own thread; Changed is marshalled to the UI dispatcher.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Changed?.Invoke());
        };
    }

    public static void Set(string? mode)
    {
        Mode = Normalize(mode);
        AppSettings.Load().SaveUser();
        Changed?.Invoke();
    }

    private static bool WindowsUsesLightTheme()
    {
        try
        {
            // HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize
            // AppsUseLightTheme == 0 → dark, 1 → light.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a non-integer value reads as not light, so "system" then means
            // dark.
            return key?.GetValue("AppsUseLightTheme") is int i && i != 0;
        }
        catch
        {
            // Registry inaccessible: light is the default.
            return true;
        }
    }
}
