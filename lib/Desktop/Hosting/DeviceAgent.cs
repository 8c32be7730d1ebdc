/*
 * Runs this machine's side of remote support. StartAsync reuses or registers the saved device
 * identity, optionally opens a direct listener, then starts a background loop that long-polls the
 * server for session tickets. Each ticket goes to ServeAsync, which admits one session at a time.
 * It races a relay connection against a direct one that presents the ticket's token, and hands the
 * winning stream to a HostSession. Status, the active ticket and session, and the kept grant are
 * shared state, and changes to them raise Changed so front ends can redraw.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Desktop;

namespace NorvoRio.Remote.Desktop.Hosting;

public sealed class AgentOptions
{
    public required string ServerUrl { get; init; }
    public required StorageScope Storage { get; init; }
    /// <summary>
    /// Passed to TechnicianClient.OpenAsync as its TLS flag when the relay leg is opened.
    /// </summary>
    public bool RelayTls { get; init; } = true;
    /// <summary>Listen for direct connections from the technician.</summary>
    public bool AllowDirect { get; init; }
    /// <summary>Attended support: a temporary password and the customer's prompt.</summary>
    public bool SupportEnabled { get; init; }
    /// <summary>
    /// Sent as the version in the registration request.
    /// </summary>
    public string AppVersion { get; init; } = "";
}

/// <summary>
/// Starting is the default until the first register or poll result, and SetStatus switches between
/// Online and Offline.
/// </summary>
public enum AgentStatus { Starting, Online, Offline }

/// <summary>This machine's end: registers the device, polls for tickets and serves one session at a time.</summary>
public sealed class DeviceAgent(AgentOptions options) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The 40 s timeout outlasts a poll the server holds open, and after registration every request
    /// carries the Device authorization header.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(options.ServerUrl), Timeout = TimeSpan.FromSeconds(40) };
    /// <summary>
    /// Cancelled only in DisposeAsync; the loops, pauses and requests all watch it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Direct connections waiting to be claimed, keyed by ticket token. OpenLegAsync adds an entry
    /// per session and removes it when done, and AcceptDirectAsync completes the entry whose token
    /// a client sends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<Stream>> _directWaiting = new();
    /// <summary>
    /// Null unless AllowDirect; its system-assigned port is reported in each poll.
    /// </summary>
    private TcpListener? _direct;
    /// <summary>
    /// 1 while a session is being served, swapped with Interlocked so two tickets can't both start.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Awaited before each poll, so after Restart the agent stops polling until the restart task
    /// completes.
    /// </summary>
    private Task _restart = Task.CompletedTask;
    /// <summary>
    /// The grant of the last dropped or restarted session: whom it was for (technician and
    /// organization joined by a newline), the permissions, and an expiry six minutes after the end.
    /// </summary>
    private (string Who, string[] Granted, DateTime Until)? _kept;

    internal AgentOptions Options => options;
    internal VirtualScreen Screen { get; } = new();

    public Action<string>? Log { get; set; }
    public event Action? Changed;
    /// <summary>Asks the customer; the permissions granted, or null for a refusal.</summary>
    public Func<SessionTicket, CancellationToken, Task<string[]?>>? PromptUser { get; set; }
    public event Action<HostSession>? SessionStarted;
    public event Action<HostSession, string>? SessionEnded;

    public string? DeviceId { get; private set; }
    public string? TemporaryPassword { get; private set; }
    public AgentStatus Status { get; private set; }
    public string? LastError { get; private set; }
    public SessionTicket? ActiveTicket { get; private set; }
    public string? ActiveTransport { get; private set; }
    public HostSession? ActiveSession { get; private set; }
    public string? Organization { get; private set; }
    public bool Unattended => Organization is not null;

    /// <summary>
    /// Lets HostSession raise Changed, which as an event can only be invoked inside this class.
    /// </summary>
    internal void RaiseChanged() => Changed?.Invoke();

    public void RegeneratePassword()
    {
        // Eight characters from 32 symbols that leave out I, O, 0 and 1, shown as two groups, e.g.
        // K7QP-3MXA.
        var p = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        TemporaryPassword = p[..4] + "-" + p[4..];
        Changed?.Invoke();
    }

    /// <summary>Returns once the device is registered; polling goes on in the background.</summary>
    public async Task StartAsync()
    {
        // Without support enabled the password stays null, and HostSession refuses attended
        // tickets.
        if (options.SupportEnabled) RegeneratePassword();
        Organization = Identity.Read(options.Storage, "organization");
        if (options.AllowDirect)
        {
            _direct = new TcpListener(IPAddress.Any, 0);
            _direct.Start();
            _ = Task.Run(() => AcceptDirectAsync(_direct));
        }
        // Registration is retried every 5 s, so StartAsync returns only once it succeeds or the
        // agent is stopped.
        while (!_stop.IsCancellationRequested)
            try { await RegisterAsync(); break; }
            catch (Exception e) when (!_stop.IsCancellationRequested) { SetStatus(AgentStatus.Offline, e.Message); await Pause(5); }
        _ = Task.Run(PollAsync);   // sessions then run on the pool, not on a caller's UI thread
    }

    private async Task RegisterAsync()
    {
        // A saved "id:secret" pair is reused, so only a device with none registers and the id
        // survives restarts.
        if (Identity.Read(options.Storage, "device") is not { } saved)
        {
            var r = (await Call(HttpMethod.Post, "/api/devices/register", new { name = Environment.MachineName, version = options.AppVersion }))!.Value;
            saved = r.GetProperty("deviceId").GetString() + ":" + r.GetProperty("secret").GetString();
            Identity.Write(options.Storage, "device", saved);
        }
        // Every later request, polls included, authenticates with the whole pair under the Device
        // scheme.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Device", saved);
        // The id is the text before the first colon, e.g. "abc:xyz" gives "abc".
        DeviceId = saved.Split(':')[0];
        Changed?.Invoke();
    }

    private async Task PollAsync()
    {
        while (!_stop.IsCancellationRequested)
            try
            {
                await _restart;
                // A port of 0 tells the server there is no direct listener.
                var port = (_direct?.LocalEndpoint as IPEndPoint)?.Port ?? 0;
                var poll = _http.GetAsync($"/api/agent/poll?support={(options.SupportEnabled ? "true" : "false")}&direct={port}", _stop.Token);
                // A poll the server holds open means it is reachable; a ticket may take 25 s to come.
                if (await Task.WhenAny(poll, Task.Delay(1000)) != poll) SetStatus(AgentStatus.Online, null);
                // Awaiting the same task again gives the reply, and SetStatus ignores a repeat of
                // Online.
                using var r = await poll;
                r.EnsureSuccessStatusCode();
                SetStatus(AgentStatus.Online, null);
                // Only a 200 carries a ticket, and any other success code means the poll ended
                // empty. The ticket is served without awaiting, so polling goes on and a second
                // ticket meets the busy check.
                if (r.StatusCode == HttpStatusCode.OK && await r.Content.ReadFromJsonAsync<SessionTicket>(Json) is { } t) _ = ServeAsync(t);
            }
            catch (Exception e) when (!_stop.IsCancellationRequested) { SetStatus(AgentStatus.Offline, e.Message); await Pause(3); }
    }

    private void SetStatus(AgentStatus s, string? error)
    {
        // Changed fires only when the status or the error actually differs.
        if (Status == s && LastError == error) return;
        (Status, LastError) = (s, error);
        Changed?.Invoke();
    }

    private async Task Pause(int seconds)
    {
        // Cancellation only ends the pause early; the caller's loop then sees the stop.
        try { await Task.Delay(TimeSpan.FromSeconds(seconds), _stop.Token); } catch (OperationCanceledException) { }
    }

    private async Task ServeAsync(SessionTicket t)
    {
        // A ticket that arrives while another session is being served is logged and dropped, not
        // queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1) { Log?.Invoke("Një sesion tjetër është aktiv; kërkesa u la."); return; }
        try
        {
            var (stream, transport) = await OpenLegAsync(t);
            if (stream is null) { Log?.Invoke("Tekniku s'u lidh: " + t.SessionId); return; }
            var session = new HostSession(this, t, stream);
            // The callback runs only once the session is accepted, so the Active properties and
            // SessionStarted show only sessions past authentication and consent.
            var reason = await session.RunAsync(() =>
            {
                (ActiveTicket, ActiveTransport, ActiveSession) = (t, transport, session);
                SessionStarted?.Invoke(session);
                Changed?.Invoke();
            });
            // ActiveSession is never set for a session that ended before acceptance, so there is
            // nothing to clear.
            if (ActiveSession != session) return;
            // A drop or a restart keeps the grant, so the same technician's reconnect asks nobody again.
            _kept = session.KeepGrant ? (t.TechnicianName + "\n" + t.OrganizationName, session.Granted.ToArray(), DateTime.UtcNow.AddMinutes(6)) : null;
            (ActiveTicket, ActiveTransport, ActiveSession) = (null, null, null);
            SessionEnded?.Invoke(session, reason);
            Changed?.Invoke();
        }
        catch (Exception e) { Log?.Invoke("Sesioni dështoi: " + e.Message); }
        finally { _busy = 0; }
    }

    /// <summary>
    /// A kept grant applies only within its six minutes and only for the same technician and
    /// organization. For example, the same technician reconnecting four minutes after a drop skips
    /// the prompt.
    /// </summary>
    internal string[]? KeptGrant(SessionTicket t) =>
        _kept is { } k && k.Until > DateTime.UtcNow && k.Who == t.TechnicianName + "\n" + t.OrganizationName ? k.Granted : null;

    /// <summary>The stand-in restart: the agent stays offline for a while, as a rebooting machine would.</summary>
    internal void Restart()
    {
        SetStatus(AgentStatus.Offline, "Kompjuteri po riniset.");
        // PollAsync awaits this task before its next poll, so the agent stays offline until it
        // completes.
        _restart = Power.RestartAsync();
    }

    /// <summary>Whichever leg brings the ticket's token first: the relay, or a direct connection.</summary>
    private async Task<(Stream?, string)> OpenLegAsync(SessionTicket t)
    {
        // The entry is registered before the relay is tried, so a direct client arriving first
        // still finds it.
        var direct = _directWaiting[t.Token] = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var relayStop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        try
        {
            var relay = RelayLegAsync(t, relayStop.Token);
            // The relay wins only if it finishes first with a stream. A relay that fails with null
            // falls through to waiting for the direct leg.
            if (await Task.WhenAny((Task)direct.Task, relay) == relay && await relay is { } r) return (r, "relay");
            // Stops a relay that is still connecting once it has lost.
            relayStop.Cancel();
            // The direct leg gets one more minute; after that the ticket is given up with an empty
            // transport.
            try { return (await direct.Task.WaitAsync(TimeSpan.FromMinutes(1), _stop.Token), "direct"); }
            catch (TimeoutException) { return (null, ""); }
        }
        finally { _directWaiting.TryRemove(t.Token, out _); }
    }

    private async Task<Stream?> RelayLegAsync(SessionTicket t, CancellationToken ct)
    {
        Stream? s = null;
        try
        {
            s = await TechnicianClient.OpenAsync(t.Relay, options.RelayTls, ct);
            // The leg is used only if the relay sends the same token line back within a minute.
            await s.WriteAsync(Encoding.ASCII.GetBytes(t.Token + "\n"), ct);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromMinutes(1));
            // Returning only when ct is still live means a relay that lost to the direct leg is
            // closed.
            if (await ReadLine(s, wait.Token) == t.Token && !ct.IsCancellationRequested) return s;
        }
        catch (Exception e) { Log?.Invoke("Relay: " + e.Message); }
        // Every path that fails closes the stream before returning null.
        s?.Dispose();
        return null;
    }

    private async Task AcceptDirectAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient c;
            // Accepting fails once the listener is stopped or the agent is cancelled, and that
            // ends this loop.
            try { c = await listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    // Each client has 10 s to send its token line, on its own task, so a slow
                    // client can't hold up the next accept.
                    using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // The stream is handed over only when its token matches a waiting session that
                    // hasn't taken another stream; otherwise the client is closed.
                    if (_directWaiting.TryGetValue(await ReadLine(c.GetStream(), wait.Token), out var w) && w.TrySetResult(c.GetStream())) return;
                }
                catch { }
                c.Dispose();
            });
        }
    }

    private static async Task<string> ReadLine(Stream s, CancellationToken ct)
    {
        var line = new StringBuilder();
        var b = new byte[1];
        while (line.Length < 200 && await s.ReadAsync(b, ct) == 1 && b[0] != '\n') line.Append((char)b[0]);
        return line.ToString();
    }

    /// <summary>Enrolls this device in an organization for unattended access; its name comes back.</summary>
    public async Task<string> EnrollAsync(string code)
    {
        var org = (await Call(HttpMethod.Post, "/api/agent/enroll", new { code }))!.Value.GetProperty("organization").GetString()!;
        // The organization is stored and set only after the server has accepted the code.
        Identity.Write(options.Storage, "organization", Organization = org);
        Changed?.Invoke();
        return org;
    }

    public async Task UnenrollAsync()
    {
        // Local enrollment is cleared only after the server call returns.
        await Call(HttpMethod.Delete, "/api/agent/enroll", null);
        Identity.Delete(options.Storage, "organization");
        Organization = null;
        Changed?.Invoke();
    }

    private async Task<JsonElement?> Call(HttpMethod method, string path, object? body)
    {
        using var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        using var r = await _http.SendAsync(req, _stop.Token);
        return await TechnicianClient.ReadAsync(r, "sq");
    }

    public async ValueTask DisposeAsync()
    {
        // The session is ended before cancelling, so its end notice can still go out on the open
        // stream.
        if (ActiveSession is { } s) await s.EndAsync("Aplikacioni u mbyll.");
        _stop.Cancel();
        _direct?.Stop();
        _http.Dispose();
    }
}
