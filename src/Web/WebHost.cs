using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace NorvoRio.Remote.App.Web;

/// Hosts a WebView2 whose content is the UI bundled as embedded resources
/// (`ui\...`), served at https://app.norvorio-remote.local/ through a web resource
/// request filter, with navigation to anything else cancelled.
public sealed class WebHost
{
    public const string Origin = "https://app.norvorio-remote.local";

    // The one environment is created once, under the user's `WebView2` folder;
    // the lock keeps concurrent callers from creating it twice.
    private static readonly SemaphoreSlim EnvLock = new(1, 1);
    private static CoreWebView2Environment? _env;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Embedded resource names are `ui/<path>`, so the request path maps to a
    // resource name directly.
    private static readonly Assembly Self = typeof(WebHost).Assembly;
    // Embedded UI resources by request path, case-insensitive. A request for a
    // name not in the bundle answers 404.
    private static readonly Dictionary<string, string> UiResources =
        Self.GetManifestResourceNames()
            .Where(n => n.StartsWith("ui/"))
            .ToDictionary(n => n[3..].Replace('\\', '/'), n => n,
                          StringComparer.OrdinalIgnoreCase);

    public WebView2 View { get; } = new() { DefaultBackgroundColor = System.Drawing.Color.Transparent };
    public CoreWebView2? Core => View.CoreWebView2;

    /// Handles the UI commands the host doesn't answer itself.
    public Func<string, JsonElement, Task<object?>>? OnCommand { get; set; }

    /// Raw JSON messages that aren't request/response.
    public Action<JsonElement>? OnRawMessage { get; set; }

    /// The shared WebView2 environment, once created.
    public static CoreWebView2Environment? SharedEnvironment => _env;

    private static async Task<CoreWebView2Environment> Env()
    {
        // Single-flight: without the lock, overlapping callers could each
        // create their own environment.
        await EnvLock.WaitAsync();
        try
        {
            // The first caller creates the environment and later callers reuse it. If creation
            // throws, _env stays null and the next call tries again.
            return _env ??= await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(Client.StorageScope.User.Folder, "WebView2"),
                // No SmartScreen checks on the embedded UI; media may play
                // without a user gesture.
                new CoreWebView2EnvironmentOptions(
                    "--disable-features=msSmartScreenProtection --autoplay-policy=no-user-gesture-required"));
        }
        finally
        {
            EnvLock.Release();
        }
    }

    public async Task InitAsync(string route)
    {
        var environment = await Env();
        await View.EnsureCoreWebView2Async(environment);
        var core = View.CoreWebView2;

        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        // No form here collects a password or per-site data.
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;

        // A dev server URL, when set, replaces the embedded bundle.
        var dev = Environment.GetEnvironmentVariable("PDR_UI_DEV");

        string url;
        if (!string.IsNullOrEmpty(dev))
        {
            url = dev.TrimEnd('/') + "/#/" + route;
        }
        else
        {
            core.AddWebResourceRequestedFilter(Origin + "/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) => e.Response = EmbeddedUi(core, e.Request.Uri);
            url = Origin + "/index.html#/" + route;
        }

        core.NavigationStarting += (_, e) =>
        {
            // Navigation is allowed only to the bundle origin or the dev server prefix.
            if (!e.Uri.StartsWith(Origin) && !(dev != null && e.Uri.StartsWith(dev))) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) =>
        {
            // No popup window is ever opened: https links go to the default browser and all other
            // schemes are dropped.
            e.Handled = true;
            if (e.Uri.StartsWith("https://"))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
        };

        // Theme and language changes are pushed to the UI until the control
        // unloads.
        core.WebMessageReceived += OnWebMessage;
        Action themeChanged = () => Emit("theme", Theme.Mode);
        Action langChanged = () => Emit("lang", Language.Mode);
        Theme.Changed += themeChanged;
        Language.Changed += langChanged;
        View.Unloaded += (_, _) =>
        {
            Theme.Changed -= themeChanged;
            Language.Changed -= langChanged;
        };

        core.Navigate(url);
    }

    private static CoreWebView2WebResourceResponse EmbeddedUi(CoreWebView2 core, string uri)
    {
        // The query and fragment aren't part of AbsolutePath. Percent escapes are decoded, so
        // "a%20b.js" looks up "a b.js".
        var path = Uri.UnescapeDataString(new Uri(uri).AbsolutePath.TrimStart('/'));
        if (path.Length == 0) path = "index.html";

        if (!UiResources.TryGetValue(path, out var name))
            return core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");

        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Unknown extensions are served as octet-stream, and nosniff keeps the browser from
        // guessing another type.
        var mime = ext switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".woff2" => "font/woff2",
            ".json" => "application/json",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream",
        };

        // CoreWebView2 takes ownership of the stream: don't hoist the returned
        // stream into a `using`.
        var stream = Self.GetManifestResourceStream(name);
        return core.Environment.CreateWebResourceResponse(
            stream,
            200, "OK", $"Content-Type: {mime}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement root;
        // Messages that aren't valid JSON are dropped without a reply.
        try { root = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch { return; }

        // Request with an id → response { id, ok, data | error }.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("cmd", out var cmdEl) &&
            root.TryGetProperty("id", out var idEl))
        {
            // The id is echoed in the reply so the UI can match it to its request.
            var id = idEl.GetInt32();
            try
            {
                var cmd = cmdEl.GetString()!;
                var args = root.TryGetProperty("args", out var a) ? a : default;
                object? data;
                switch (cmd)
                {
                    case "getTheme":
                        data = Theme.Mode;
                        break;
                    case "getLang":
                        data = Language.Mode;
                        break;
                    case "setLang":
                        Language.Set(args.ValueKind == JsonValueKind.Object &&
                                     args.TryGetProperty("lang", out var l) ? l.GetString() : null);
                        data = null;
                        break;
                    case "setTheme":
                        Theme.Set(args.ValueKind == JsonValueKind.Object &&
                                  args.TryGetProperty("mode", out var m) ? m.GetString() : null);
                        data = null;
                        break;
                    default:
                        // Unknown commands with no OnCommand set are answered ok with null data.
                        data = OnCommand is null ? null : await OnCommand(cmd, args);
                        break;
                }
                Post(new { id, ok = true, data });
            }
            catch (Exception ex)
            {
                // An AggregateException is unwrapped so the UI gets the inner message.
                Post(new { id, ok = false, error = (ex is AggregateException ae ? ae.InnerException : ex)?.Message });
            }
            return;
        }

        // Messages without both "cmd" and "id" go to OnRawMessage.
        OnRawMessage?.Invoke(root);
    }

    public void Post(object message)
    {
        var json = JsonSerializer.Serialize(message, Json);
        // PostWebMessageAsJson must run on the UI thread; calls from other threads are queued
        // there.
        if (View.Dispatcher.CheckAccess()) Core?.PostWebMessageAsJson(json);
        else View.Dispatcher.BeginInvoke(() => Core?.PostWebMessageAsJson(json));
    }

    /// Server-initiated event for the UI (e.g. `theme`, `lang`).
    public void Emit(string evt, object? data) => Post(new { evt, data });
}
