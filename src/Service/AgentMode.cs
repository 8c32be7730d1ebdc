/*
 * Hosts the machine-wide agent in this process and shares it with app instances over a named pipe.
 * Each connected app has a writer in a shared list, and every agent change pushes a fresh state
 * snapshot to all of them. Consent prompts go to the most recently connected app and wait for its
 * promptResult. Apps send JSON lines carrying an id and either a prompt answer or a command, and
 * each command gets a reply with that id. Run never returns: it keeps creating pipe instances and
 * serves each connection on the pool.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.App.Service;

/// <summary>`FentaVio.exe --agent`, which the service runs: the machine's agent, served to the apps over the pipe.</summary>
public static class AgentMode
{
    /// <summary>
    /// Writers of connected apps in connection order, guarded by locking the list itself.
    /// </summary>
    private static readonly List<StreamWriter> Apps = [];
    /// <summary>
    /// Prompts awaiting an answer, keyed by id; an entry lives only while PromptUser waits.
    /// </summary>
    private static readonly ConcurrentDictionary<int, TaskCompletionSource<string[]?>> Prompts = new();
    private static int _nextPrompt;

    public static int Run()
    {
        var settings = AppSettings.Load();
        // Machine storage gives one device identity for all users, and support is always on here.
        var agent = new DeviceAgent(new AgentOptions
        {
            ServerUrl = settings.ServerUrl, Storage = StorageScope.Machine, RelayTls = settings.RelayTls,
            AllowDirect = settings.AllowDirect, SupportEnabled = true, AppVersion = "0.2.9"
        });
        agent.Log = Log.Write;
        // Sending under the lock keeps apps that join or leave from changing the list mid-send.
        agent.Changed += () => { lock (Apps) foreach (var w in Apps) ServiceClient.Send(w, State(agent)); };
        // The consent prompt goes to the app that connected last; with none there is nobody to ask.
        agent.PromptUser = async (ticket, ct) =>
        {
            StreamWriter? app;
            lock (Apps) app = Apps.LastOrDefault();
            if (app is null) return null;
            var id = Interlocked.Increment(ref _nextPrompt);
            var answer = Prompts[id] = new TaskCompletionSource<string[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling the session's token answers null, which the session treats as a refusal.
            using var reg = ct.Register(() => answer.TrySetResult(null));
            ServiceClient.Send(app, new { t = "prompt", id, ticket });
            try { return await answer.Task; }
            finally { Prompts.TryRemove(id, out _); }
        };
        // Started without awaiting, so apps can connect while the agent is still registering.
        _ = agent.StartAsync();

        // Signed-in users may talk to the service; only an elevated run of the app reaches enroll and unenroll.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        while (true)
        {
            // Each pass makes a new instance and blocks until an app connects, so there is always
            // one waiting for the next app.
            var pipe = NamedPipeServerStreamAcl.Create(ServiceClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            pipe.WaitForConnection();
            _ = Task.Run(() => ServeAsync(agent, pipe));
        }
    }

    private static object State(DeviceAgent a) => new
    {
        t = "state", deviceId = a.DeviceId, password = a.TemporaryPassword, status = a.Status.ToString(), lastError = a.LastError,
        unattended = a.Unattended, organization = a.Organization,
        host = a.ActiveTicket is { } t ? new AppController.HostSessionView(t.TechnicianName, t.OrganizationName, t.Mode,
            a.ActiveTransport ?? "", a.ActiveSession?.Granted.ToArray() ?? []) : null,
    };

    private static async Task ServeAsync(DeviceAgent agent, NamedPipeServerStream pipe)
    {
        var w = new StreamWriter(pipe) { AutoFlush = true };
        // The writer is added before the first snapshot, so no change in between goes unsent.
        lock (Apps) Apps.Add(w);
        ServiceClient.Send(w, State(agent));
        try
        {
            using var r = new StreamReader(pipe);
            while (await r.ReadLineAsync() is { } line)
            {
                // A malformed line or a missing id throws out of the loop and ends this
                // connection.
                var m = JsonDocument.Parse(line).RootElement;
                var id = m.GetProperty("id").GetInt32();
                if (m.GetProperty("t").GetString() == "promptResult")
                {
                    // An answer for an unknown id, such as a prompt already cancelled, is ignored,
                    // and a granted value that isn't an array counts as a refusal.
                    if (Prompts.TryGetValue(id, out var p))
                        p.TrySetResult(m.GetProperty("granted").ValueKind == JsonValueKind.Array ? m.GetProperty("granted").Deserialize<string[]>() : null);
                    continue;
                }
                try
                {
                    // arg is used only when it is a string, so enroll gets an empty code when it
                    // is missing.
                    var arg = m.TryGetProperty("arg", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                    ServiceClient.Send(w, new { t = "reply", id, ok = true, data = await CommandAsync(agent, m.GetProperty("cmd").GetString(), arg) });
                }
                catch (Exception e) { ServiceClient.Send(w, new { t = "reply", id, ok = false, error = e.Message }); }
            }
        }
        catch (IOException) { }
        finally
        {
            // Leaving the list first stops state pushes to a closed pipe.
            lock (Apps) Apps.Remove(w);
            await pipe.DisposeAsync();
        }
    }

    private static async Task<string?> CommandAsync(DeviceAgent agent, string? cmd, string? arg)
    {
        switch (cmd)
        {
            case "regeneratePassword": agent.RegeneratePassword(); return null;
            case "endSession": if (agent.ActiveSession is { } s) await s.EndAsync("Klienti e ndërpreu sesionin."); return null;
            case "revokeControl": if (agent.ActiveSession is { } r) await r.RevokeAsync(["control"], "Klienti e ndaloi kontrollin."); return null;
            case "enroll": return await agent.EnrollAsync(arg ?? "");
            case "unenroll": await agent.UnenrollAsync(); return null;
            default: throw new InvalidOperationException("Komandë e panjohur: " + cmd);
        }
    }
}
