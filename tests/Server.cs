/*
 * Starts one in-process server for the whole test run and gives tests the helpers they share.
 * These are fresh storage scopes, a full technician sign-up read from the captured mail, polling
 * for async state, and current TOTP codes. Test parallelism is off for the assembly, so tests run
 * one at a time against this shared server.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoRio.Remote.Tests;

/// <summary>The server stand-in, started once in this process on 127.0.0.1 with free ports.</summary>
static class Server
{
    /// <summary>
    /// Outgoing mail is written here, and SignUpAsync reads sign-up codes from it.
    /// </summary>
    public static readonly StringWriter Mail = new();
    /// <summary>
    /// Lazy runs the start exactly once, and every caller awaits the same task for the URL; port 0
    /// for HTTP and relay avoids fixed-port clashes.
    /// </summary>
    private static readonly Lazy<Task<string>> Started = new(async () =>
    {
        // The writer is synchronised because server threads may write mail at the same time as
        // tests read it.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Relay:Port=0", "--Logging:LogLevel:Default=Warning"], TextWriter.Synchronized(Mail));
        await app.StartAsync();
        return app.Urls.First();
    });

    public static Task<string> Url => Started.Value;

    /// <summary>Each test's own folder, and a home of its own for the whole run (Downloads, app data).</summary>
    public static StorageScope Scope() => new(Directory.CreateTempSubdirectory("pdr-").FullName);

    /// <summary>
    /// A module initializer runs before any test, so all code sees the temporary HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void Home() => Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("pdr-home-").FullName);

    /// <summary>Sign-up, code from the e-mail stand-in, MFA setup and verify: a signed-in technician.</summary>
    public static async Task<(TechnicianClient Client, string Email, string Secret)> SignUpAsync(StorageScope? scope = null, string org = "Org")
    {
        var tech = new TechnicianClient(await Url, scope ?? Scope()) { RelayTls = false };
        var email = $"t{Guid.NewGuid():N}@example.com";
        var signup = (await tech.RegisterAsync(email, "Teknik", org, "fjalekalim1"))!.Value.GetProperty("signupToken").GetString()!;
        // The code is the first six digits after the address and ": " in any mail text, skipping
        // any non-digits between them.
        var code = Regex.Match(Mail.ToString(), Regex.Escape(email) + @": \D*(\d{6})").Groups[1].Value;
        var mfa = (await tech.RegisterVerifyAsync(signup, code))!.Value.GetProperty("mfaToken").GetString()!;
        var secret = (await tech.MfaSetupAsync(mfa))!.Value.GetProperty("secret").GetString()!;
        Assert.Null(await tech.MfaVerifyAsync(mfa, Totp(secret)));
        return (tech, email, secret);
    }

    public static async Task Eventually(Func<bool> done)
    {
        // Polls every 50 ms and fails after 100 polls, about 5 seconds.
        for (var i = 0; !done(); i++) { Assert.True(i < 100, "timed out"); await Task.Delay(50); }
    }

    /// <summary>RFC 6238 code for now, as an authenticator app makes it.</summary>
    public static string Totp(string base32)
    {
        // Turns each base32 character into 5 bits; only whole bytes are kept as the key.
        var bits = string.Concat(base32.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of 30-second steps since the Unix epoch; reversing the 8 bytes
        // gives big-endian order on a little-endian machine.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(step);
        var h = HMACSHA1.HashData(key, step);
        // The low 4 bits of the last hash byte choose where to read 4 bytes; the sign bit is
        // masked off, and the remainder modulo 1,000,000 is padded to 6 digits.
        var o = h[^1] & 0xF;
        return ((System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(o)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");
    }
}
