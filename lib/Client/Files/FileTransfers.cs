/*
 * Sends and receives files over the Files channel of a Mux, and reports every change of a transfer
 * to onTransfer as an anonymous object with id, name, size, done, state and reason. Sending reads
 * a local file in chunks, each prefixed by the transfer's 32-character id. Receiving writes into a
 * hidden .part file in Downloads and renames it when the end message arrives. Both directions
 * share _all, keyed by id, so Cancel, the peer's cancel or refusal, and Dispose all reach the same
 * Transfer through Stop. A chunk is written only if its start message was handled first.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using NorvoRio.Remote.Core.Transport;

namespace NorvoRio.Remote.Client.Files;

/// <summary>Files across a session, in chunks with an id; received ones go to the user's Downloads folder.
/// Types: 1 start {id,name,size}, 2 data [32-byte id][bytes], 3 end, 4 cancel, 5 refused {id,reason}.</summary>
public sealed class FileTransfers(Mux mux, bool viewer, Func<bool> allowed, Action<object> onTransfer) : IDisposable
{
    /// <summary>
    /// One transfer in either direction; Done counts payload bytes only, without the 32-byte id
    /// prefix, and Stopped is volatile because Stop can set it while the send loop is polling it.
    /// </summary>
    private sealed class Transfer
    {
        public required string Id, Name;
        public long Size, Done;
        public FileStream? File;   // set while receiving
        public volatile bool Stopped;
    }

    /// <summary>
    /// Holds sent and received transfers alike; entries are never removed, finished or not.
    /// </summary>
    private readonly ConcurrentDictionary<string, Transfer> _all = new();

    /// <summary>
    /// Recomputed on each use from the user's profile folder.
    /// </summary>
    private static string Downloads => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// Each path starts its own send without being awaited, so several files go out at once and
    /// their chunks interleave on the Mux, which writes each frame whole.
    /// </summary>
    public void SendFiles(IEnumerable<string> paths)
    {
        foreach (var p in paths) _ = SendAsync(p);
    }

    private async Task SendAsync(string path)
    {
        // The id is a GUID in N format, exactly 32 hex characters, which is the size of the id
        // prefix on every data chunk.
        var t = new Transfer { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileName(path), Size = new FileInfo(path).Length };
        _all[t.Id] = t;
        // Only the viewer side gives a reason when not allowed; the transfer is reported as
        // refused and nothing is sent to the peer.
        if (!allowed()) { Report(t, "refused", viewer ? "Klienti s'ka dhënë leje për fajllat." : null); return; }
        try
        {
            // The start message goes out before any chunk, so the peer has its file open when data
            // arrives.
            await Send(1, new { id = t.Id, name = t.Name, size = t.Size });
            await using var f = File.OpenRead(path);
            // The id is written once into the first 32 bytes and each read fills the rest, so a
            // data payload is at most 61,440 bytes, of which 61,408 are file data.
            var buf = new byte[60 * 1024];
            Encoding.ASCII.GetBytes(t.Id, buf);
            int n;
            // The loop ends at end of file or once Stop sets Stopped; a stopped send never sends
            // the end message.
            while (!t.Stopped && (n = await f.ReadAsync(buf.AsMemory(32))) > 0)
            {
                await mux.SendAsync(Channel.Files, 2, buf.AsMemory(0, 32 + n));
                t.Done += n;
                Report(t, "sending");
            }
            if (!t.Stopped) { await Send(3, new { id = t.Id }); Report(t, "done"); }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { Report(t, "error", e.Message); }
    }

    /// <summary>
    /// Stops locally first, which deletes a partly received file, then tells the peer with type 4
    /// without awaiting it.
    /// </summary>
    public void Cancel(string id)
    {
        if (!_all.TryGetValue(id, out var t)) return;
        Stop(t, "cancelled", null);
        _ = Send(4, new { id });
    }

    /// <summary>
    /// Type 2 is raw bytes; every other type is a JSON object carrying an id.
    /// </summary>
    public async Task OnMessageAsync(byte type, ReadOnlyMemory<byte> data)
    {
        if (type == 2)
        {
            // A chunk is written only if its id is known, the transfer has an open file (only
            // received transfers do) and it is not stopped; anything else is dropped silently.
            if (_all.TryGetValue(Encoding.ASCII.GetString(data.Span[..32]), out var r) && r.File is { } f && !r.Stopped)
            {
                await f.WriteAsync(data[32..]);
                r.Done += data.Length - 32;
                Report(r, "receiving");
            }
            return;
        }
        var m = JsonDocument.Parse(data).RootElement;
        var id = m.GetProperty("id").GetString()!;
        if (type == 1)
        {
            // Path.GetFileName keeps only the last segment of the name the peer sent, and that
            // name is used for the final move into Downloads.
            var t = new Transfer { Id = id, Name = Path.GetFileName(m.GetProperty("name").GetString()!), Size = m.GetProperty("size").GetInt64() };
            // A refused start is answered with type 5 and never added to _all, so its later chunks
            // are dropped.
            if (!allowed()) { await Send(5, new { id, reason = "Leja për fajllat s'është dhënë." }); return; }
            Directory.CreateDirectory(Downloads);
            // Data collects in a dot-prefixed file named by the id until the end message.
            t.File = File.Create(Path.Combine(Downloads, $".{id}.part"));
            _all[id] = t;
            Report(t, "receiving");
        }
        else if (_all.TryGetValue(id, out var t))
        {
            if (type == 3 && t.File is { } f)
            {
                await f.DisposeAsync();
                var target = Path.Combine(Downloads, t.Name);
                // Picks a free name: with report.pdf already present it tries "report (1).pdf",
                // then "report (2).pdf", and so on.
                for (var i = 1; File.Exists(target); i++)
                    target = Path.Combine(Downloads, $"{Path.GetFileNameWithoutExtension(t.Name)} ({i}){Path.GetExtension(t.Name)}");
                File.Move(f.Name, target);
                t.File = null;
                Report(t, "done");
            }
            else if (type is 4 or 5) Stop(t, type == 4 ? "cancelled" : "refused", m.TryGetProperty("reason", out var r) ? r.GetString() : null);
        }
    }

    /// <summary>Stops a transfer; a partly received file is deleted.</summary>
    private void Stop(Transfer t, string state, string? reason)
    {
        // Stop takes effect once per transfer; later cancels or refusals for it are ignored.
        if (t.Stopped) return;
        t.Stopped = true;
        // Only a receiving transfer has a File, so a local file being sent is never deleted here.
        if (t.File is { } f) { f.Dispose(); File.Delete(f.Name); }
        Report(t, state, reason);
    }

    /// <summary>
    /// Control messages of this channel are the JSON of an anonymous object.
    /// </summary>
    private Task Send(byte type, object body) => mux.SendAsync(Channel.Files, type, JsonSerializer.SerializeToUtf8Bytes(body));

    /// <summary>
    /// Each report is a new object built from the transfer's current fields.
    /// </summary>
    private void Report(Transfer t, string state, string? reason = null) =>
        onTransfer(new { id = t.Id, name = t.Name, size = t.Size, done = t.Done, state, reason });

    public void Dispose()
    {
        // Only unfinished receives, those still holding a file, are cancelled; sends keep running,
        // and the peer is not told.
        foreach (var t in _all.Values.Where(t => t.File is not null && !t.Stopped)) Stop(t, "cancelled", null);
    }
}
