namespace NorvoRio.Remote.App.Web;

/// UI language ("sq" or "en"), persisted in the user settings.
public static class Language
{
    public static string Mode { get; private set; } = "sq";
    public static bool English => Mode == "en";

    public static event Action? Changed;

    /// <summary>
    /// Anything but "en", including null, becomes "sq".
    /// </summary>
    public static string Normalize(string? mode) => mode == "en" ? "en" : "sq";

    /// Picks the text for the current language.
    public static string T(string sq, string en) => English ? en : sq;

    /// <summary>
    /// Init neither saves nor raises Changed; Set saves first, then raises.
    /// </summary>
    public static void Init(string? mode) => Mode = Normalize(mode);

    public static void Set(string? mode)
    {
        Mode = Normalize(mode);
        AppSettings.Load().SaveUser();
        Changed?.Invoke();
    }
}
