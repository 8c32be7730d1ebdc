/*
 * Connects to a local named pipe and exchanges one JSON object per line, each tagged by its "t"
 * property. After Start, a background loop reads lines: "state" replaces the cached properties and
 * raises Changed, "prompt" is answered through PromptRequested with a "promptResult", and "reply"
 * completes the pending command with the same id. CommandAsync registers a completion source in
 * _replies before it writes, so the reply always finds it. When the read loop ends, Status becomes
 * Offline and every command still waiting fails. Start must run before a command is awaited, or
 * replies are never read and the command times out after 30 seconds.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using NorvoRio.Remote.App.Web;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.App;

/// <summary>The app's end of the service pipe: the machine agent's state, its consent prompts, and commands.
/// One JSON object per line.</summary>
public sealed class ServiceClient : IDisposable
{
    public const string PipeName = "NorvoRioRemote";

    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _in;
    private readonly StreamWriter _out;
    /// <summary>
    /// Pending commands keyed by the id sent with them; the read loop removes an entry and
    /// completes it when a reply carries that id.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _replies = new();
    /// <summary>
    /// Incremented atomically, so the first id is 1 and concurrent commands never share an id.
    /// </summary>
    private int _nextId;

    private sealed record State(string? DeviceId, string? Password, string? Status, string? LastError, bool Unattended,
        string? Organization, AppController.HostSessionView? Host);

    public event Action? Changed;
    public Func<SessionTicket, CancellationToken, Task<string[]?>>? PromptRequested { get; set; }
    public string? DeviceId { get; private set; }
    public string? Password { get; private set; }
    public AgentStatus? Status { get; private set; }
    public string? LastError { get; private set; }
    public bool Unattended { get; private set; }
    public string? Organization { get; private set; }
    public AppController.HostSessionView? HostSession { get; private set; }

    private ServiceClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        _in = new StreamReader(pipe);
        // AutoFlush sends each line at once; otherwise a command could stay buffered while its
        // caller waits for the reply.
        _out = new StreamWriter(pipe) { AutoFlush = true };
    }

    /// <summary>The running service, or null when none answers.</summary>
    public static ServiceClient? TryConnect()
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits at most 300 ms; on timeout, I/O or access failure the stream is disposed and null
        // returned, while other exceptions propagate.
        try { pipe.Connect(300); return new ServiceClient(pipe); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { pipe.Dispose(); return null; }
    }

    /// <summary>
    /// The loop is not awaited and runs until the pipe ends.
    /// </summary>
    public void Start() => _ = ReadAsync();

    private async Task ReadAsync()
    {
        try
        {
            // ReadLineAsync gives null at end of stream, which ends the loop normally.
            while (await _in.ReadLineAsync() is { } line)
            {
                var m = JsonDocument.Parse(line).RootElement;
                // Tags other than the three below are ignored.
                switch (m.GetProperty("t").GetString())
                {
                    case "state":
                        var s = m.Deserialize<State>(WebHost.Json)!;
                        (DeviceId, Password, LastError, Unattended, Organization, HostSession) = (s.DeviceId, s.Password, s.LastError, s.Unattended, s.Organization, s.Host);
                        // A status that does not parse as an AgentStatus, including null, leaves
                        // Status null.
                        Status = Enum.TryParse<AgentStatus>(s.Status, out var st) ? st : null;
                        Changed?.Invoke();
                        break;
                    case "prompt":
                        // Answered on its own task, so the loop keeps reading replies and state
                        // while the user decides.
                        _ = AnswerAsync(m.GetProperty("id").GetInt32(), m.GetProperty("ticket").Deserialize<SessionTicket>(WebHost.Json)!);
                        break;
                    case "reply":
                        // TryRemove lets a reply complete its command only once; a reply with no
                        // pending id is dropped.
                        if (_replies.TryRemove(m.GetProperty("id").GetInt32(), out var r)) r.TrySetResult(m);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        (Status, LastError) = (AgentStatus.Offline, "Shërbimi s'po përgjigjet.");
        // Because continuations run asynchronously, callers resume elsewhere, not on this loop's
        // thread.
        foreach (var r in _replies.Values) r.TrySetException(new InvalidOperationException(LastError));
        Changed?.Invoke();
    }

    private async Task AnswerAsync(int id, SessionTicket ticket)
    {
        string[]? granted = null;
        // The finally sends a result even when no handler is set or the handler throws; granted is
        // then null.
        try { if (PromptRequested is { } ask) granted = await ask(ticket, CancellationToken.None); }
        finally { Write(new { t = "promptResult", id, granted }); }
    }

    private void Write(object message) => Send(_out, message);

    /// <summary>One message, one line: the pipe's format for both ends.</summary>
    internal static void Send(StreamWriter w, object message)
    {
        // The lock keeps prompt answers and commands, written from different threads, from
        // interleaving on one line; a broken pipe is swallowed here and surfaces as a timeout or
        // the offline state.
        try { lock (w) w.WriteLine(JsonSerializer.Serialize(message, WebHost.Json)); }
        catch (IOException) { }
    }

    /// <summary>One command and its reply's data; a refusal throws with the service's text.</summary>
    private async Task<JsonElement> CommandAsync(string cmd, string? arg = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Registered before writing so a fast reply cannot arrive first.
        var reply = _replies[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        Write(new { t = "cmd", id, cmd, arg });
        // Throws TimeoutException after 30 seconds without a reply.
        var r = await reply.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // A reply carries ok, and then either error text or data.
        if (!r.GetProperty("ok").GetBoolean()) throw new InvalidOperationException(r.GetProperty("error").GetString());
        return r.GetProperty("data");
    }

    public Task RegeneratePasswordAsync() => CommandAsync("regeneratePassword");
    public Task EndSessionAsync() => CommandAsync("endSession");
    public Task RevokeControlAsync() => CommandAsync("revokeControl");

    /// <summary>Enrollment changes the machine, so it runs elevated: ServiceControl's --enroll comes back here
    /// through <see cref="AdminRequestAsync"/>.</summary>
    public Task<string> EnrollAsync(string code) => ServiceControl.RunOrThrow("--enroll", code);
    public Task UnenrollAsync() => ServiceControl.RunOrThrow("--unenroll");

    /// <summary>One connection, one command, one reply.</summary>
    public static async Task<string?> AdminRequestAsync(string cmd, string? arg)
    {
        // A fresh connection per call, disposed on return.
        using var c = TryConnect() ?? throw new InvalidOperationException("Shërbimi s'po përgjigjet.");
        c.Start();
        var data = await c.CommandAsync(cmd, arg);
        // Data that is not a JSON string, such as null or an object, gives null.
        return data.ValueKind == JsonValueKind.String ? data.GetString() : null;
    }

    public void Dispose() => _pipe.Dispose();
}
