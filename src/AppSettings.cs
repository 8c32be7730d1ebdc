/*
 * Builds settings in layers: built-in defaults, then a file beside the executable, then the
 * per-user file, then environment variables for the server URL and relay TLS. The per-user file
 * may override only the relay choice, the direct-path choice, the theme and the language. SaveUser
 * writes back just those four, taking theme and language from their live modes rather than from
 * this object.
 */
using System.Text.Json;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Client;

namespace NorvoRio.Remote.App;

/// <summary>The client's own settings, with the user's choices stored per user.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Case-insensitive matching lets the camel case names that SaveUser writes bind back to these
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public string ServerUrl { get; set; } = Product.BuiltInServerUrl ?? "https://server.example";
    public bool ForceRelay { get; set; }
    public bool RelayTls { get; set; } = true;
    /// <summary>Ask for a direct path; off keeps every session on the relay.</summary>
    public bool AllowDirect { get; set; } = true;
    public string Theme { get; set; } = "light";
    public string Language { get; set; } = "sq";

    private static string UserFile => Path.Combine(StorageScope.User.Folder, "settings.json");

    public static AppSettings Load()
    {
        var s = new AppSettings();
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // A file that deserializes to null leaves the defaults in place.
        if (File.Exists(file)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Json) ?? s;
        if (File.Exists(UserFile))
        {
            // A malformed user file is ignored, and the earlier layers stand.
            try
            {
                var u = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(UserFile), Json);
                if (u is not null)
                {
                    s.ForceRelay = u.ForceRelay;
                    s.AllowDirect = u.AllowDirect;
                    // Normalize maps stored values, so an unknown theme or language isn't used as
                    // is.
                    s.Theme = Web.Theme.Normalize(u.Theme);
                    s.Language = Web.Language.Normalize(u.Language);
                }
            }
            catch (JsonException) { }
        }
        var env = Environment.GetEnvironmentVariable("PDR_SERVER");
        if (!string.IsNullOrEmpty(env)) s.ServerUrl = env;
        // Only the exact value 0 turns relay TLS off; any other value keeps the earlier setting.
        if (Environment.GetEnvironmentVariable("PDR_RELAY_TLS") == "0") s.RelayTls = false;
        return s;
    }

    public void SaveUser()
    {
        Directory.CreateDirectory(StorageScope.User.Folder);
        // The anonymous object's names match the properties case-insensitively, so Load reads this
        // file back.
        File.WriteAllText(UserFile,
            JsonSerializer.Serialize(new { forceRelay = ForceRelay, allowDirect = AllowDirect, theme = Web.Theme.Mode, language = Web.Language.Mode }, Json));
    }
}
