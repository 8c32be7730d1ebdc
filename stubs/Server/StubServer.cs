using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace NorvoRio.Remote.Server;

/// <summary>Stand-in for the NorvoRio server: every route of the real one, kept in memory.</summary>
public static class StubServer
{
    sealed class User { public required string Email, Name, Organization; public required byte[] Salt, Hash; public string? Mfa; }
    sealed record Signup(string Email, string Name, string Organization, string Password) { public string Code = ""; }
    sealed class Device
    {
        public required string Id, Secret, Name, Version;
        public string? Organization, Direct;
        public bool Support;
        public DateTime LastPoll;
        public readonly Channel<object> Tickets = System.Threading.Channels.Channel.CreateUnbounded<object>();
        public bool Online => DateTime.UtcNow - LastPoll < TimeSpan.FromSeconds(40);
    }
    sealed record Session(string Id, string DeviceId, string DeviceName, string Mode, [property: System.Text.Json.Serialization.JsonIgnore] string Technician)
    {
        public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? Ended { get; set; }
        public string? Reason { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
    }

    /// <summary>The app, not yet started; the relay starts with it. Tests pass --urls http://127.0.0.1:0 --Relay:Port=0.</summary>
    public static WebApplication Build(string[] args, TextWriter mail)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var cfg = app.Configuration;
        var users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        var signups = new ConcurrentDictionary<string, Signup>();
        var mfaTokens = new ConcurrentDictionary<string, (string Email, string? Pending)>();
        var tokens = new ConcurrentDictionary<string, string>();
        var devices = new ConcurrentDictionary<string, Device>();
        var sessions = new ConcurrentDictionary<string, Session>();
        var codes = new ConcurrentDictionary<string, (string Org, DateTime Expires)>();
        var relay = new TcpListener(IPAddress.Any, cfg.GetValue("Relay:Port", 5081));
        app.Lifetime.ApplicationStarted.Register(() => { relay.Start(); _ = RelayAsync(relay); });
        app.Lifetime.ApplicationStopping.Register(relay.Stop);

        IResult Error(HttpContext c, string sq, string en, int status = 400) =>
            Results.Json(new { error = c.Request.Headers.AcceptLanguage.ToString().StartsWith("en") ? en : sq }, statusCode: status);
        User? Me(HttpContext c) =>
            c.Request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && tokens.TryGetValue(a[7..], out var e) ? users[e] : null;
        Device? Dev(HttpContext c)
        {
            var a = c.Request.Headers.Authorization.ToString().Split(' ', ':');
            return a is ["Device", var id, var secret] && devices.TryGetValue(id, out var d) && d.Secret == secret ? d : null;
        }
        IResult NoAuth(HttpContext c) => Error(c, "Duhet të identifikohesh.", "You need to sign in.", 401);
        IResult NoDevice(HttpContext c) => Error(c, "Pajisja s'njihet.", "Unknown device.", 401);
        IResult NoSignup(HttpContext c) => Error(c, "Regjistrimi s'u gjet.", "Sign-up not found.");
        IResult NoStep(HttpContext c) => Error(c, "Hapi i verifikimit ka skaduar.", "The verification step has expired.");
        IResult Short(HttpContext c) => Error(c, "Fjalëkalimi duhet të ketë të paktën 8 shenja.", "The password needs at least 8 characters.");
        object UserJson(User u) => new { email = u.Email, name = u.Name, organization = u.Organization };
        object MfaStep(User u)
        {
            var t = Token();
            mfaTokens[t] = (u.Email, null);
            return new { mfa = u.Mfa is null ? "setup" : "verify", mfaToken = t };
        }
        void SendCode(Signup s)
        {
            s.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            mail.WriteLine($"[e-mail] {s.Email}: kodi i regjistrimit {s.Code}");
        }

        app.MapPost("/api/auth/register", (HttpContext c, JsonElement b) =>
        {
            string email = S(b, "email"), password = S(b, "password");
            if (users.ContainsKey(email)) return Error(c, "Ky email është i regjistruar.", "This e-mail is already registered.");
            if (password.Length < 8) return Short(c);
            var s = new Signup(email, S(b, "name"), S(b, "organization"), password);
            SendCode(s);
            var t = Token();
            signups[t] = s;
            return Results.Json(new { signupToken = t });
        });
        app.MapPost("/api/auth/register/resend", (HttpContext c, JsonElement b) =>
        {
            if (!signups.TryGetValue(S(b, "signupToken"), out var s)) return NoSignup(c);
            SendCode(s);
            return Results.Json(new { });
        });
        app.MapPost("/api/auth/register/verify", (HttpContext c, JsonElement b) =>
        {
            if (!signups.TryGetValue(S(b, "signupToken"), out var s)) return NoSignup(c);
            if (s.Code != S(b, "code")) return Error(c, "Kodi është i gabuar.", "The code is wrong.");
            signups.TryRemove(S(b, "signupToken"), out _);
            var salt = RandomNumberGenerator.GetBytes(16);
            var u = users[s.Email] = new User { Email = s.Email, Name = s.Name, Organization = s.Organization, Salt = salt, Hash = Hash(s.Password, salt) };
            return Results.Json(MfaStep(u));
        });
        app.MapPost("/api/auth/login", (HttpContext c, JsonElement b) =>
            users.TryGetValue(S(b, "email"), out var u) && CryptographicOperations.FixedTimeEquals(u.Hash, Hash(S(b, "password"), u.Salt))
                ? Results.Json(MfaStep(u))
                : Error(c, "Email-i ose fjalëkalimi është i gabuar.", "Wrong e-mail or password.", 401));
        app.MapPost("/api/auth/mfa/setup", (HttpContext c, JsonElement b) =>
        {
            var t = S(b, "mfaToken");
            if (!mfaTokens.TryGetValue(t, out var m) || users[m.Email].Mfa is not null) return NoStep(c);
            var secret = Base32(RandomNumberGenerator.GetBytes(20));
            mfaTokens[t] = (m.Email, secret);
            return Results.Json(new { secret, uri = $"otpauth://totp/NorvoRio:{Uri.EscapeDataString(m.Email)}?secret={secret}&issuer=NorvoRio" });
        });
        app.MapPost("/api/auth/mfa/verify", (HttpContext c, JsonElement b) =>
        {
            var t = S(b, "mfaToken");
            if (!mfaTokens.TryGetValue(t, out var m)) return NoStep(c);
            var u = users[m.Email];
            var secret = u.Mfa ?? m.Pending;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            if (secret is null || !new[] { now - 1, now, now + 1 }.Any(step => Totp(secret, step) == S(b, "code")))
                return Error(c, "Kodi i verifikimit është i gabuar.", "The verification code is wrong.");
            mfaTokens.TryRemove(t, out _);
            u.Mfa = secret;
            var token = Token();
            tokens[token] = u.Email;
            return Results.Json(new { token, user = UserJson(u) });
        });
        app.MapGet("/api/auth/me", (HttpContext c) => Me(c) is { } u ? Results.Json(UserJson(u)) : NoAuth(c));
        app.MapPost("/api/auth/logout", (HttpContext c) =>
        {
            tokens.TryRemove(c.Request.Headers.Authorization.ToString().Replace("Bearer ", ""), out _);
            return Results.Json(new { });
        });
        app.MapPost("/api/auth/password", (HttpContext c, JsonElement b) =>
        {
            if (Me(c) is not { } u) return NoAuth(c);
            if (!CryptographicOperations.FixedTimeEquals(u.Hash, Hash(S(b, "current"), u.Salt))) return Error(c, "Fjalëkalimi aktual është i gabuar.", "The current password is wrong.");
            if (S(b, "next").Length < 8) return Short(c);
            u.Hash = Hash(S(b, "next"), u.Salt);
            return Results.Json(new { });
        });
        app.MapGet("/api/devices/mine", (HttpContext c) => Me(c) is not { } u ? NoAuth(c) : Results.Json(devices.Values
            .Where(d => d.Organization == u.Organization)
            .Select(d => new { id = d.Id, name = d.Name, version = d.Version, online = d.Online, lastSeen = new DateTimeOffset(d.LastPoll, TimeSpan.Zero) })));
        app.MapGet("/api/sessions/mine", (HttpContext c) => Me(c) is not { } u ? NoAuth(c) : Results.Json(sessions.Values
            .Where(s => s.Technician == u.Email).OrderByDescending(s => s.Started)));
        app.MapPost("/api/org/enrollment-codes", (HttpContext c) =>
        {
            if (Me(c) is not { } u) return NoAuth(c);
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
            codes[code] = (u.Organization, DateTime.UtcNow.AddHours(1));
            return Results.Json(new { code });
        });
        app.MapPost("/api/sessions", (HttpContext c, JsonElement b) =>
        {
            if (Me(c) is not { } u) return NoAuth(c);
            if (!devices.TryGetValue(S(b, "deviceId"), out var d)) return Error(c, "Pajisja s'u gjet.", "Device not found.", 404);
            var attended = b.TryGetProperty("attended", out var at) && at.GetBoolean();
            if (!attended && d.Organization != u.Organization)
                return Error(c, "Kjo pajisje s'është e regjistruar në organizatën tënde për qasje pa pranim.", "This device is not enrolled in your organization for unattended access.", 403);
            if (!d.Online) return Error(c, "Pajisja s'është në linjë.", "The device is offline.", 409);
            if (attended && !d.Support) return Error(c, "Pajisja nuk pranon ndihmë tani.", "The device is not accepting support now.", 409);
            var s = new Session(Token()[..12], d.Id, d.Name, attended ? "attended" : "unattended", u.Email);
            sessions[s.Id] = s;
            var token = Token();
            var relayAt = $"{c.Request.Host.Host}:{((IPEndPoint)relay.LocalEndpoint).Port}";
            d.Tickets.Writer.TryWrite(new { sessionId = s.Id, token, technicianName = u.Name, organizationName = u.Organization, mode = s.Mode, permissions = new[] { "view", "control", "clipboard", "files" }, relay = relayAt });
            return Results.Json(new { sessionId = s.Id, deviceName = d.Name, mode = s.Mode, token, relay = relayAt, direct = d.Direct });
        });
        app.MapPost("/api/sessions/{id}/end", (HttpContext c, string id, JsonElement b) =>
        {
            if (Me(c) is not { } u) return NoAuth(c);
            if (!sessions.TryGetValue(id, out var s) || s.Technician != u.Email) return Error(c, "Sesioni s'u gjet.", "Session not found.", 404);
            (s.Ended, s.Reason) = (DateTimeOffset.UtcNow, S(b, "reason"));
            s.BytesSent = b.GetProperty("bytesSent").GetInt64();
            s.BytesReceived = b.GetProperty("bytesReceived").GetInt64();
            return Results.Json(new { });
        });

        app.MapPost("/api/devices/register", (JsonElement b) =>
        {
            string id;
            do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (devices.ContainsKey(id));
            var d = devices[id] = new Device { Id = id, Secret = Token(), Name = S(b, "name"), Version = S(b, "version") };
            return Results.Json(new { deviceId = d.Id, secret = d.Secret });
        });
        app.MapGet("/api/agent/poll", async (HttpContext c, bool support, int? direct) =>
        {
            if (Dev(c) is not { } d) return NoDevice(c);
            (d.LastPoll, d.Support) = (DateTime.UtcNow, support);
            d.Direct = direct is > 0 ? new IPEndPoint(c.Connection.RemoteIpAddress!, direct.Value).ToString() : null;
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted);
            wait.CancelAfter(TimeSpan.FromSeconds(25));
            try { return Results.Json(await d.Tickets.Reader.ReadAsync(wait.Token)); }
            catch (OperationCanceledException) { d.LastPoll = DateTime.UtcNow; return Results.NoContent(); }
        });
        app.MapPost("/api/agent/enroll", (HttpContext c, JsonElement b) =>
        {
            if (Dev(c) is not { } d) return NoDevice(c);
            if (!codes.TryRemove(S(b, "code").Trim().ToUpperInvariant(), out var e) || e.Expires < DateTime.UtcNow)
                return Error(c, "Kodi i regjistrimit është i gabuar ose ka skaduar.", "The enrollment code is wrong or has expired.");
            d.Organization = e.Org;
            return Results.Json(new { organization = e.Org });
        });
        app.MapDelete("/api/agent/enroll", (HttpContext c) =>
        {
            if (Dev(c) is not { } d) return NoDevice(c);
            d.Organization = null;
            return Results.Json(new { });
        });

        app.MapGet("/api/update", (HttpContext c, string version) =>
        {
            var file = cfg["Update:File"];
            if (cfg["Update:Version"] is not { } v || file is null || !System.Version.TryParse(version, out var mine) || System.Version.Parse(v) <= mine)
                return Results.NoContent();
            var url = $"{c.Request.Scheme}://{c.Request.Host}/api/update/file";
            return Results.Json(new { version = v, url, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))) });
        });
        app.MapGet("/api/update/file", () => cfg["Update:File"] is { } f ? Results.File(Path.GetFullPath(f), "application/octet-stream", Path.GetFileName(f)) : Results.NotFound());
        return app;
    }

    /// <summary>Pipes together the two connections that send the same token line.</summary>
    private static async Task RelayAsync(TcpListener listener)
    {
        var waiting = new ConcurrentDictionary<string, TcpClient>();
        while (true)
        {
            TcpClient c;
            try { c = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    var token = await ReadLine(c.GetStream());
                    if (!waiting.TryRemove(token, out var other)) { waiting[token] = c; return; }
                    using (c) using (other)
                        await Task.WhenAny(c.GetStream().CopyToAsync(other.GetStream()), other.GetStream().CopyToAsync(c.GetStream()));
                }
                catch { c.Dispose(); }
            });
        }
    }

    /// <summary>Reads one line byte by byte, so nothing after it is taken from the stream.</summary>
    private static async Task<string> ReadLine(Stream s)
    {
        var line = new List<byte>();
        var b = new byte[1];
        while (await s.ReadAsync(b) == 1 && b[0] != '\n') if (line.Count < 200) line.Add(b[0]);
        return Encoding.ASCII.GetString(line.ToArray());
    }

    private static string S(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string Base32(byte[] data)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var sb = new StringBuilder();
        for (var bit = 0; bit < data.Length * 8; bit += 5)
        {
            var v = 0;
            for (var k = 0; k < 5; k++) v = v << 1 | (bit + k < data.Length * 8 ? data[(bit + k) / 8] >> (7 - (bit + k) % 8) & 1 : 0);
            sb.Append(abc[v]);
        }
        return sb.ToString();
    }

    /// <summary>RFC 6238: HMAC-SHA1 over the 30-second step, 6 digits.</summary>
    private static string Totp(string base32, long step)
    {
        var key = new List<byte>();
        int acc = 0, bits = 0;
        foreach (var ch in base32) { acc = acc << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch); if ((bits += 5) >= 8) key.Add((byte)(acc >> (bits -= 8))); }
        var msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(key.ToArray(), msg);
        var o = h[^1] & 0xF;
        return ((((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }
}
