/*
 * Talks to the server's HTTP API for the technician and opens viewing sessions. Every call goes
 * through SendJsonAsync, which adds the bearer token and the language and turns a failed reply
 * into an InvalidOperationException carrying the server's error text. Sign-in ends in
 * MfaVerifyAsync, which stores the token under the name "technician" in the storage scope.
 * TryResumeAsync reads that token back on a later start, and Forget removes it. ConnectAsync asks
 * the server for a session, opens a direct or a relay stream, writes the session token, and hands
 * the stream to a ViewerConnection for the start handshake.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorvoRio.Remote.Core.Api;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.Client;

/// <summary>The technician's side of the server: sign-up, sign-in with MFA, the saved sign-in, and sessions.</summary>
public sealed class TechnicianClient(string serverUrl, StorageScope storage) : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase names on writing and case-insensitive matching on reading, for
    /// both the anonymous bodies and records such as UserInfo.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Request paths are relative to serverUrl; a request taking longer than 30 seconds fails with
    /// TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Set by MfaVerifyAsync or read from storage; while null, requests go without an Authorization
    /// header.
    /// </summary>
    private string? _token;

    /// <summary>
    /// Transport is "direct" or "relay", whichever leg ConnectAsync ended up using.
    /// </summary>
    public sealed record OpenSession(string SessionId, string DeviceName, string Mode, string Transport, ViewerConnection Connection);

    /// <summary>
    /// Affects only the relay leg; the direct leg is always plain TCP.
    /// </summary>
    public bool RelayTls { get; set; } = true;
    /// <summary>"sq" or "en": the server's error texts and this client's own.</summary>
    public string Language { get; set; } = "sq";
    public UserInfo? User { get; private set; }
    /// <summary>
    /// Raised on every SetUser, including sign-out with a null user.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Any Language other than "en" picks the sq text.
    /// </summary>
    private string T(string sq, string en) => Language == "en" ? en : sq;

    /// <summary>Signs in again with the saved token; a token the server refuses is forgotten.</summary>
    public async Task TryResumeAsync()
    {
        // The token is assigned before the null check, so the following /api/auth/me call already
        // carries it.
        if ((_token = Identity.Read(storage, "technician")) is null) return;
        // Only a refusal from the server forgets the token; a network failure surfaces as
        // HttpRequestException and leaves the token in place.
        try { SetUser(await GetAsync<UserInfo>("/api/auth/me")); }
        catch (InvalidOperationException) { Forget(); }
    }

    /// <summary>
    /// These steps return the server's JSON unchanged, for the page to read the next token or state
    /// from; none of them changes _token.
    /// </summary>
    public Task<JsonElement?> RegisterAsync(string email, string name, string organization, string password) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/register", new { email, name, organization, password });
    public Task<JsonElement?> RegisterVerifyAsync(string signupToken, string code) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/register/verify", new { signupToken, code });
    public Task<JsonElement?> RegisterResendAsync(string signupToken) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/register/resend", new { signupToken });
    public Task<JsonElement?> LoginAsync(string email, string password) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/login", new { email, password });
    public Task<JsonElement?> MfaSetupAsync(string mfaToken) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/mfa/setup", new { mfaToken });
    public Task ChangePasswordAsync(string current, string next) =>
        SendJsonAsync(HttpMethod.Post, "/api/auth/password", new { current, next });

    /// <summary>The last sign-in step: keeps the token and answers null, which the page reads as signed in.</summary>
    public async Task<JsonElement?> MfaVerifyAsync(string mfaToken, string code)
    {
        // The reply must carry token and user; a missing property makes GetProperty throw
        // KeyNotFoundException.
        var r = (await SendJsonAsync(HttpMethod.Post, "/api/auth/mfa/verify", new { mfaToken, code }))!.Value;
        _token = r.GetProperty("token").GetString()!;
        // Writing the token to storage is what lets TryResumeAsync sign in on a later start.
        Identity.Write(storage, "technician", _token);
        SetUser(r.GetProperty("user").Deserialize<UserInfo>(Json));
        return null;
    }

    public async Task LogoutAsync()
    {
        // The token is forgotten even when the server call fails; the failure still propagates to
        // the caller.
        try { await SendJsonAsync(HttpMethod.Post, "/api/auth/logout", null); }
        finally { Forget(); }
    }

    private void Forget()
    {
        _token = null;
        Identity.Delete(storage, "technician");
        SetUser(null);
    }

    private void SetUser(UserInfo? user) { User = user; Changed?.Invoke(); }

    /// <summary>
    /// An empty or non-JSON success reply yields default instead of throwing.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path) =>
        await SendJsonAsync(HttpMethod.Get, path, null) is { } j ? j.Deserialize<T>(Json) : default;

    /// <summary>One call to the server; its error text comes back as InvalidOperationException.</summary>
    public async Task<JsonElement?> SendJsonAsync(HttpMethod method, string path, object? body)
    {
        // A new request each call, because an HttpRequestMessage can be sent only once.
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        if (_token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // The language goes to the server so that its error texts come back in it.
        req.Headers.AcceptLanguage.ParseAdd(Language);
        using var r = await _http.SendAsync(req);
        return await ReadAsync(r, Language);
    }

    /// <summary>A reply's JSON; a refusal throws with the server's text.</summary>
    internal static async Task<JsonElement?> ReadAsync(HttpResponseMessage r, string language)
    {
        var text = await r.Content.ReadAsStringAsync();
        JsonElement? json = null;
        // A body that does not parse leaves json null, so such an error falls back to the
        // status-code text.
        try { if (text.Length > 0) json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
        // An error object with "error" supplies the message; otherwise a 404 in English becomes
        // "The server answered with error 404".
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException(json is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty("error", out var m)
                ? m.GetString() : (language == "en" ? "The server answered with error " : "Serveri u përgjigj me gabim ") + (int)r.StatusCode);
        return json;
    }

    /// <summary>Opens a session: direct first unless forceRelay, else the relay; then the host's start.</summary>
    public async Task<OpenSession> ConnectAsync(string deviceId, string? password, bool forceRelay,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report(T("Po kërkohet sesioni…", "Requesting the session…"));
        // Spaces are removed from the device id, so "123 456 789" is sent as "123456789"; attended
        // is true exactly when a password is given.
        var s = (await SendJsonAsync(HttpMethod.Post, "/api/sessions", new { deviceId = deviceId.Replace(" ", ""), attended = password is not null }))!.Value;
        var id = s.GetProperty("sessionId").GetString()!;
        // The session token goes out as one ASCII line ending in a newline.
        var token = Encoding.ASCII.GetBytes(s.GetProperty("token").GetString() + "\n");
        Stream? stream = null;
        var transport = "direct";
        // A JSON null for direct makes GetString return null, so only the relay is tried.
        if (!forceRelay && s.GetProperty("direct").GetString() is { } direct)
        {
            progress?.Report(T("Po provohet lidhja direkte…", "Trying a direct connection…"));
            // The direct attempt gets two seconds on top of ct; a timeout or connect failure falls
            // through to the relay, while a cancellation of ct itself propagates.
            using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
            quick.CancelAfter(TimeSpan.FromSeconds(2));
            try { stream = await OpenAsync(direct, false, quick.Token); }
            catch (Exception) when (!ct.IsCancellationRequested) { }
        }
        if (stream is null)
        {
            transport = "relay";
            progress?.Report(T("Po lidhet përmes relay-t…", "Connecting through the relay…"));
            // RelayTls decides whether this leg is wrapped in TLS.
            stream = await OpenAsync(s.GetProperty("relay").GetString()!, RelayTls, ct);
            await stream.WriteAsync(token, ct);   // for the relay, which pairs the two legs by it
        }
        await stream.WriteAsync(token, ct);       // for the host, on whichever leg
        // The ViewerConnection starts reading immediately, so a challenge that arrives before
        // AcceptAsync is queued, not lost.
        var conn = new ViewerConnection(stream);
        progress?.Report(password is null ? T("Po lidhet…", "Connecting…") : T("Po pritet pranimi nga klienti…", "Waiting for the customer to accept…"));
        // A failed or cancelled handshake closes the stream through the Mux before the exception
        // is rethrown.
        try { await conn.AcceptAsync(id, password, ct); }
        catch { await conn.Mux.DisposeAsync(); throw; }
        return new OpenSession(id, s.GetProperty("deviceName").GetString()!, s.GetProperty("mode").GetString()!, transport, conn);
    }

    /// <summary>A TCP connection to "host:port", with TLS when asked (the relay's).</summary>
    internal static async Task<Stream> OpenAsync(string address, bool tls, CancellationToken ct)
    {
        // The port is taken after the last colon, so "[::1]:5000" gives host "::1" and port 5000.
        var i = address.LastIndexOf(':');
        var host = address[..i].Trim('[', ']');
        // NoDelay disables Nagle's algorithm, so small packets are sent without delay.
        var c = new TcpClient { NoDelay = true };
        try
        {
            await c.ConnectAsync(host, int.Parse(address[(i + 1)..]), ct);
            if (!tls) return c.GetStream();
            var ssl = new SslStream(c.GetStream());
            // The server certificate is validated against the host name taken from the address.
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            return ssl;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>The session's report; best effort, as the window is already closing.</summary>
    public async Task ReportEndedAsync(string sessionId, string reason, long bytesSent, long bytesReceived)
    {
        // Only network, server and timeout errors are swallowed; any other exception still
        // surfaces.
        try { await SendJsonAsync(HttpMethod.Post, $"/api/sessions/{sessionId}/end", new { reason, bytesSent, bytesReceived }); }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>
    /// Only the HttpClient is disposed; sessions already opened are left to their ViewerConnection.
    /// </summary>
    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
