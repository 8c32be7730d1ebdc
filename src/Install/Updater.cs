using System.Net.Http;
using System.Net.Http.Json;
using NorvoRio.Remote.App.Web;

namespace NorvoRio.Remote.App.Install;

/// <summary>Asks the server whether a newer version is out.</summary>
public static class Updater
{
    public sealed record Manifest(string Version, string Url, string Sha256);

    /// <summary>The newer version's manifest; null when there is none or the server can't be reached.</summary>
    public static async Task<Manifest?> CheckAsync(string serverUrl, TimeSpan timeout)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            var version = typeof(Updater).Assembly.GetName().Version!.ToString(3);
            using var r = await http.GetAsync($"{serverUrl.TrimEnd('/')}/api/update?version={version}");
            return r.StatusCode == System.Net.HttpStatusCode.OK ? await r.Content.ReadFromJsonAsync<Manifest>(WebHost.Json) : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { return null; }
    }
}
