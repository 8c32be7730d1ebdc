/*
 * Runs the shell behind an HTML main window. It starts the web host, then a technician client for
 * outgoing connections, and then either binds to a running background service or falls back to an
 * in-process attended agent that owns incoming sessions. Every component's Changed event funnels
 * into PushState, which builds one state object from whichever of service or agent exists and
 * emits it to the main page and the session banner. Page commands arrive in HandleAsync as a name
 * plus a JSON argument and go to the technician client, the service, the agent or local windows.
 * Installing or uninstalling the service changes at runtime which of the two owns the device.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using NorvoRio.Remote.App.Install;
using NorvoRio.Remote.App.Session;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Viewing;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.App;

/// <summary>The main window is an HTML page. The shell notifies the page with <c>state</c> whenever anything changes;
/// the page pulls on demand with <c>getState</c>.</summary>
public sealed class AppController : IAsyncDisposable
{
    /// <summary>
    /// Loaded once when the controller is built. setSettings changes this same instance, so
    /// ConnectAsync and each session window's ForceRelay getter see new values without reloading.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private WebWindow? _main;
    private DeviceAgent? _agent;
    private TechnicianClient? _tech;
    /// <summary>
    /// BuildState prefers this over _agent field by field, so the service's view wins whenever it
    /// is connected.
    /// </summary>
    private ServiceClient? _service;
    private BannerWindow? _banner;
    private PromptWindow? _prompt;
    /// <summary>
    /// Open outgoing viewer windows. Each removes itself when closed, and applyUpdate refuses while
    /// any remain.
    /// </summary>
    private readonly List<SessionWindow> _sessions = [];
    /// <summary>
    /// Kept in a field so the periodic check stays referenced for the app's lifetime.
    /// </summary>
    private Timer? _updateTimer;
    /// <summary>
    /// Version from the latest update check. A later check that finds nothing sets it back to null.
    /// </summary>
    private string? _updateAvailable;

    public async Task StartAsync()
    {
        _main = new WebWindow("FentaVio", 1180, 760) { MinWidth = 900, MinHeight = 600 };
        // Hooked up before Show and InitAsync so any command the page sends while loading already
        // reaches HandleAsync.
        _main.Host.OnCommand = HandleAsync;
        Application.Current.MainWindow = _main;
        _main.Show();

        try { await _main.Host.InitAsync(""); }
        catch (Exception ex)
        {
            Log.Write("WebView2 s'u nis: " + ex);
            // A missing WebView2 runtime gets its own explanation, and any other startup failure
            // shows the exception message. In both cases the user may open the runtime download
            // page.
            var body = ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
                ? "Në këtë kompjuter mungon «Microsoft Edge WebView2 Runtime», të cilin FentaVio e përdor për ndërfaqen.\n\nTa hap faqen e Microsoft-it për ta shkarkuar? Pas instalimit hape FentaVio përsëri."
                : "Ndërfaqja s'u nis: " + ex.Message + "\n\nTa hap faqen e Microsoft-it për WebView2 Runtime? Riinstalimi zakonisht e zgjidh.";
            if (MessageBox.Show(_main, body, "FentaVio", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/#download") { UseShellExecute = true });
            // Without the web host there is no interface, so the app quits. The return stops this
            // method from going on to create clients after Shutdown.
            Application.Current.Shutdown();
            return;
        }

        // Uses per-user storage, and its Changed events push state just like the agent's and the
        // service's.
        _tech = new TechnicianClient(_settings.ServerUrl, StorageScope.User) { RelayTls = _settings.RelayTls };
        _tech.Changed += PushState;
        _tech.Language = Language.Mode;
        // Keeps the client's language in step with later switches of the interface language.
        Language.Changed += () => _tech.Language = Language.Mode;
        // StartAsync doesn't wait for the resumed login. The continuation pushes state whether the
        // resume succeeded or failed.
        _tech.TryResumeAsync().ContinueWith(_ => PushState());

        // A service that answers takes over incoming sessions and prompts; otherwise the attended
        // agent is started instead.
        _service = ServiceClient.TryConnect();
        if (_service is not null)
        {
            _service.Changed += PushState;
            _service.PromptRequested = ShowPromptAsync;
            _service.Start();
        }
        else StartAttendedAgent();
        // First push, so the page has a snapshot before any component raises Changed.
        PushState();
        // Only installed copies poll for updates.
        if (Product.IsInstalledCopy)
            _updateTimer = new Timer(async _ =>
            {
                // First runs one minute after start and then every six hours, with a 20 second
                // limit on each check.
                var m = await Updater.CheckAsync(_settings.ServerUrl, TimeSpan.FromSeconds(20));
                _updateAvailable = m?.Version;
                PushState();
            }, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));
    }

    /// <summary>Without the service installed the app still works attended: every incoming session shows the
    /// permission prompt.</summary>
    private void StartAttendedAgent()
    {
        // Direct paths are requested only when the setting allows them and the firewall rule
        // exists; otherwise sessions stay on the relay.
        _agent = new DeviceAgent(new AgentOptions
        {
            ServerUrl = _settings.ServerUrl, Storage = StorageScope.User, RelayTls = _settings.RelayTls,
            AllowDirect = _settings.AllowDirect && FirewallRule.Exists(), SupportEnabled = true, AppVersion = "0.2.9"
        });
        _agent.Log = Log.Write;
        _agent.Changed += PushState;
        _agent.PromptUser = ShowPromptAsync;
        // Window work goes through Ui so it runs on the dispatcher thread, whatever thread raised
        // the agent's event.
        _agent.SessionStarted += _ => Ui(ShowBanner);
        _agent.SessionEnded += (_, reason) => Ui(() =>
        {
            // Calls BannerWindow's own Close, which gets past the strip's handler that would
            // otherwise cancel the close and end the session again.
            _banner?.Close(); _banner = null;
            Log.Write("Sesioni u mbyll: " + reason);
        });
        // Not awaited. Agent startup continues in the background and reports progress through
        // Changed.
        _agent.StartAsync();
    }

    /// <summary>
    /// Queues the action on the WPF dispatcher and returns at once. The null check turns it into a
    /// no-op once the application object is gone.
    /// </summary>
    private static void Ui(Action a) => Application.Current?.Dispatcher.BeginInvoke(a);

    private void ShowBanner()
    {
        // Only one strip exists at a time, so a new session replaces any earlier banner.
        _banner?.Close();
        _banner = new BannerWindow(HandleAsync);
        _banner.Show();
        PushState();
    }

    private Task<string[]?> ShowPromptAsync(SessionTicket ticket, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting session code from resuming inline on
        // the UI thread at the moment the window sets the result.
        var tcs = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Ui(() =>
        {
            // Closing an older prompt completes its task with null through PromptWindow's Closed
            // handler, so the replaced request counts as refused.
            _prompt?.Close();
            var prompt = _prompt = new PromptWindow(ticket, tcs);
            _prompt.Show();
            _prompt.Activate(); // the window is Topmost, so it isn't buried behind whatever the customer was doing
            // If the requester cancels, the pending decision becomes a refusal and this request's
            // window goes away, not a newer prompt that replaced it.
            ct.Register(() => Ui(() => { tcs.TrySetResult(null); prompt.Close(); }));
        });
        // Completes with the granted permission names, or with null for a refusal, a closed window
        // or a cancellation.
        return tcs.Task;
    }

    private object BuildState()
    {
        // The service (if present) owns the attended session; otherwise it's the local agent's.
        var hostFromService = _service?.HostSession;
        HostSessionView? host;
        if (hostFromService is not null)
            host = hostFromService;
        else
        {
            var t = _agent?.ActiveTicket;
            // On the agent path the view is assembled from the active ticket. Transport becomes
            // empty and permissions an empty array while no session exists yet.
            host = t is null ? null : new HostSessionView(t.TechnicianName, t.OrganizationName, t.Mode,
                _agent!.ActiveTransport ?? "", _agent.ActiveSession?.Granted.ToArray() ?? []);
        }

        // Serialized straight to the page, hence the camel case names. Each field falls back from
        // service to agent to a default such as an empty password or Starting. serviceInstalled is
        // true even when the service is installed but didn't answer.
        return new
        {
            version = "0.2.9",
            edition = "remote",
            update = _updateAvailable,
            deviceId = _service?.DeviceId ?? _agent?.DeviceId,
            password = _service?.Password ?? _agent?.TemporaryPassword ?? "",
            status = (_service?.Status ?? _agent?.Status ?? AgentStatus.Starting).ToString(),
            error = _service?.LastError ?? _agent?.LastError,
            unattended = _service?.Unattended ?? false,
            organization = _service?.Organization,
            serviceInstalled = _service is not null || ServiceControl.IsInstalled(),
            user = _tech?.User,
            host,
            settings = new
            {
                serverUrl = _settings.ServerUrl,
                forceRelay = _settings.ForceRelay,
                allowDirect = _settings.AllowDirect,
                theme = Theme.Mode,
            },
        };
    }

    private void PushState()
    {
        // One snapshot goes to both windows so they show the same state. The banner receives it
        // only while a banner exists.
        var state = BuildState();
        _main?.Host.Emit("state", state);
        _banner?.Host.Emit("state", state);
    }

    // ---- commands from the page -----------------------------------------------------------

    private async Task<object?> HandleAsync(string cmd, JsonElement a)
    {
        // The returned value is the page's reply, null where there is nothing to report. Unknown
        // command names throw.
        switch (cmd)
        {
            case "getState": return BuildState();

            // The shell forwards its own unhandled exceptions here to be logged.
            case "uiError":
                Log.Write("Gabim te ndërfaqja: " + S("message") + "\n" + S("stack"));
                return null;

            case "regeneratePassword":
                if (_service is not null) await _service.RegeneratePasswordAsync();
                else _agent?.RegeneratePassword();
                return null;
            case "copyText":
                // The copyText argument is a bare JSON string, not an object, so it is read
                // directly rather than through S.
                Clipboard.SetText(a.GetString() ?? "");
                return null;
            case "login": return await _tech!.LoginAsync(S("email") ?? "", S("password") ?? "");
            case "applyUpdate":
                // Refuses while any incoming or outgoing session is open. Otherwise it launches
                // the installed executable with an argument and quits, leaving that process to
                // continue.
                if (_agent?.ActiveSession is not null || _service?.HostSession is not null || _sessions.Count > 0)
                    throw new InvalidOperationException("Mbyll sesionin aktiv para përditësimit.");
                Process.Start(new ProcessStartInfo(Product.InstalledExe, "--pas-perditesimit") { UseShellExecute = false });
                Application.Current.Shutdown();
                return null;
            case "register": return await _tech!.RegisterAsync(S("email") ?? "", S("name") ?? "", S("organization") ?? "", S("password") ?? "");
            case "registerVerify": return await _tech!.RegisterVerifyAsync(S("signupToken") ?? "", S("code") ?? "");
            case "registerResend": return await _tech!.RegisterResendAsync(S("signupToken") ?? "");
            case "changePassword": await _tech!.ChangePasswordAsync(S("current") ?? "", S("next") ?? ""); return null;
            case "mfaSetup": return await _tech!.MfaSetupAsync(S("mfaToken") ?? "");
            case "mfaVerify": return await _tech!.MfaVerifyAsync(S("mfaToken") ?? "", S("code") ?? "");
            case "logout": await _tech!.LogoutAsync(); return null;

            case "listDevices": return await _tech!.GetAsync<DeviceSummary[]>("/api/devices/mine");
            case "listSessions": return await _tech!.GetAsync<SessionSummary[]>("/api/sessions/mine");
            case "api":
                // Passes the page's method and path to the technician client, defaulting to GET
                // and the root. A missing or null body is sent as no body.
                return await _tech!.SendJsonAsync(new HttpMethod(S("method") ?? "GET"), S("path") ?? "/",
                    a.TryGetProperty("body", out var b) && b.ValueKind != JsonValueKind.Null ? b : null);

            case "connect": return await ConnectAsync(S("deviceId") ?? "", S("password"));
            case "setSettings":
                // GetProperty and GetBoolean throw when a flag is missing or isn't a boolean, so
                // nothing is saved from malformed input.
                _settings.ForceRelay = a.GetProperty("forceRelay").GetBoolean();
                _settings.AllowDirect = a.GetProperty("allowDirect").GetBoolean();
                // Writes only the per-user fields; ServerUrl and RelayTls stay as loaded.
                _settings.SaveUser();
                PushState();
                return null;
            case "endHostSession":
                if (_service is not null) await _service.EndSessionAsync();
                else { var s = _agent?.ActiveSession; if (s is not null) await s.EndAsync("Klienti e ndërpreu sesionin."); }
                return null;
            // "Block control": the session itself stays — frames and chat keep flowing — only the control permission goes away.
            case "revokeControl":
                if (_service is not null) await _service.RevokeControlAsync();
                else { var s = _agent?.ActiveSession; if (s is not null) await s.RevokeAsync(["control"], "Klienti e ndaloi kontrollin."); }
                // Pushes because the permission list shown in the host view has shrunk.
                PushState();
                return null;

            case "installService":
                await ServiceControl.InstallAsync();
                // Gives the new service a moment before polling. SwitchToServiceAsync then retries
                // for about five more seconds.
                await Task.Delay(1500);
                await SwitchToServiceAsync();
                return "Shërbimi u instalua dhe u nis.";

            case "uninstallService":
                // Un-pair first, then remove.
                if (_service is { } isvc) { try { await isvc.UnenrollAsync(); } catch { } isvc.Dispose(); _service = null; }
                // Runs even when unenrolling failed, because that error is swallowed just above.
                await ServiceControl.UninstallAsync();
                // With the service gone, the device falls back to the attended agent and its
                // consent prompt; one that already runs (the service wasn't reachable) stays.
                if (_agent is null) StartAttendedAgent();
                PushState();
                return "Shërbimi u çinstalua dhe kredencialet lokale u fshinë.";

            case "enableUnattended":
                if (_service is null) throw new InvalidOperationException("Instalo shërbimin më parë.");
                // The returned name is echoed back in the confirmation message.
                var pairedTo = await _service.EnrollAsync(S("code") ?? "");
                return $"Qasja pa pranim u aktivizua për «{pairedTo}».";
            case "disableUnattended":
                if (_service is null) throw new InvalidOperationException("Shërbimi s'është i instaluar.");
                await _service.UnenrollAsync();
                return null;

            default: throw new InvalidOperationException("Komandë e panjohur: " + cmd);
        }

        // Gives a value only when the argument is an object and the property is a JSON string.
        // Numbers, missing properties and a default argument all give null, which callers replace
        // with empty strings or defaults.
        string? S(string name) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>The service takes over the device from the attended agent.</summary>
    private async Task SwitchToServiceAsync()
    {
        // Up to ten attempts, with a 500 ms pause after each failure, so it gives up after about
        // five seconds of waiting.
        for (var i = 0; i < 10 && _service is null; i++)
        {
            _service = ServiceClient.TryConnect();
            if (_service is null) await Task.Delay(500);
        }
        if (_service is null) throw new InvalidOperationException("Shërbimi u instalua, por s'po përgjigjet. Rinise kompjuterin.");
        // The agent is disposed only once the service answers, so a failed switch leaves the
        // attended agent running.
        if (_agent is not null) { await _agent.DisposeAsync(); _agent = null; }
        // Same wiring as in StartAsync, so prompts and state work the same after the switch.
        _service.Changed += PushState;
        _service.PromptRequested = ShowPromptAsync;
        _service.Start();
        PushState();
    }

    private async Task<object?> ConnectAsync(string deviceId, string? password)
    {
        // Progress captures the current synchronization context, so messages reach the page as
        // connectProgress events posted there.
        var progress = new Progress<string>(m => _main?.Host.Emit("connectProgress", m));
        TechnicianClient.OpenSession opened;
        // Authentication and cancellation failures are rethrown as InvalidOperationException, the
        // type the other commands throw for messages meant for the user.
        try
        {
            opened = await _tech!.ConnectAsync(deviceId,
                string.IsNullOrWhiteSpace(password) ? null : SrpAuth.Normalize(password),
                _settings.ForceRelay, progress, CancellationToken.None);
        }
        catch (ViewerAuthException ex) { throw new InvalidOperationException(ex.Message); }
        catch (OperationCanceledException) { throw new InvalidOperationException("Lidhja u anulua."); }

        // Receives a getter rather than the ForceRelay value, so the window reads the current
        // setting each time, plus the same normalized password or null when it was blank.
        var w = new SessionWindow(opened, _tech!, deviceId, () => _settings.ForceRelay,
            string.IsNullOrWhiteSpace(password) ? null : SrpAuth.Normalize(password));
        _sessions.Add(w);
        // Removing the window on close keeps applyUpdate's count of open sessions accurate.
        w.Closed += (_, _) => _sessions.Remove(w);
        w.Show();
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Iterates a copy because each Close raises Closed, which removes that window from
        // _sessions.
        foreach (var s in _sessions.ToList()) s.Close();
        if (_agent is not null) await _agent.DisposeAsync();
        _service?.Dispose();
        if (_tech is not null) await _tech.DisposeAsync();
    }

    /// <summary>The local state of an attended session on this machine, whatever owns it.</summary>
    public sealed record HostSessionView(string Technician, string Organization, string Mode, string Transport, string[] Permissions);
}
