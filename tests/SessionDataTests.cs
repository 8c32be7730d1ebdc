/*
 * Tests the data channels of a live session from the viewer side. Clipboard text moves in each
 * direction only when the mode and the clipboard permission allow it. Files sent to the host land
 * in Downloads under unique names, and a cancelled transfer leaves no file behind.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using NorvoRio.Remote.Client.Clipboard;
using NorvoRio.Remote.Client.Files;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Desktop;

namespace NorvoRio.Remote.Tests;

public class SessionDataTests
{
    /// <summary>
    /// The agent grants exactly the listed permissions; the caller owns the returned agent and
    /// disposes it.
    /// </summary>
    private static async Task<(Desktop.Hosting.DeviceAgent, Core.Viewing.ViewerConnection)> ConnectAsync(params string[] grant)
    {
        var agent = await AgentTests.StartAgentAsync(_ => grant);
        var (tech, _, _) = await Server.SignUpAsync();
        return (agent, (await tech.ConnectAsync(agent.DeviceId!, SrpAuth.Normalize(agent.TemporaryPassword!), true)).Connection);
    }

    [Fact]
    public async Task Clipboard_follows_the_mode_and_the_permission()
    {
        var (agent, c) = await ConnectAsync("view", "clipboard");
        await using var _ = agent;
        var notices = new List<string>();
        // The permission check is a live lambda, so a later revoke stops syncing without building
        // a new ClipboardSync.
        using var sync = new ClipboardSync(c.Mux, true, () => c.Permissions.Contains("clipboard"), "both", notices.Add);
        // Only messages on the clipboard channel are routed to the sync.
        c.OnDataChannel = (ch, type, data) => ch == Channel.Clipboard ? sync.OnMessageAsync(type, data) : Task.CompletedTask;
        LocalClipboard viewer = LocalClipboard.ForEnd(true), host = LocalClipboard.ForEnd(false);
        var n = 0;
        // Each round sets the mode on the viewer and tells the host, then changes one side and
        // checks whether the other follows; the counter n makes every text new, so an earlier
        // value cannot satisfy the check.
        async Task Check(string mode, bool toHost, bool toViewer)
        {
            sync.SetMode(mode);
            await c.SendControl(new ClipboardModeChanged(mode));
            viewer.Text = $"v{++n}";
            await Arrives(toHost);
            host.Text = $"h{n}";
            await Arrives(toViewer);
        }
        async Task Arrives(bool expected)
        {
            if (expected) await Server.Eventually(() => host.Text == viewer.Text);
            else { await Task.Delay(300); Assert.NotEqual(host.Text, viewer.Text); }
        }
        await Check("both", true, true);
        Assert.NotEmpty(notices);
        await Check("send", true, false);
        await Check("receive", false, true);
        await Check("off", false, false);
        await agent.ActiveSession!.RevokeAsync(["clipboard"], "");
        await Server.Eventually(() => !c.Permissions.Contains("clipboard"));
        // With clipboard permission revoked, even "both" carries nothing.
        await Check("both", false, false);
    }

    [Fact]
    public async Task Files_land_in_Downloads_without_overwriting_and_a_cancel_leaves_nothing()
    {
        var (agent, c) = await ConnectAsync("view", "files");
        await using var _ = agent;
        var reports = new ConcurrentQueue<JsonElement>();
        var cancelAtOnce = false;
        FileTransfers? files = null;
        // Each report is serialised to JSON; when cancelAtOnce is set, the first "sending" report
        // cancels that transfer by id.
        files = new FileTransfers(c.Mux, true, () => c.Permissions.Contains("files"), t =>
        {
            var r = JsonSerializer.SerializeToElement(t);
            reports.Enqueue(r);
            if (cancelAtOnce && r.GetProperty("state").GetString() == "sending") files!.Cancel(r.GetProperty("id").GetString()!);
        });
        c.OnDataChannel = (ch, type, data) => ch == Channel.Files ? files.OnMessageAsync(type, data) : Task.CompletedTask;
        // UserProfile comes from the HOME set by Server at start-up, so these writes go to a
        // temporary folder.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var name = $"f{Guid.NewGuid():N}.bin";
        var src = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        var bytes = new byte[300_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(src, bytes);
        bool Has(string state) => reports.Count(r => r.GetProperty("state").GetString() == state) > 0;

        // Sending the same file twice must not overwrite: the second copy is saved as "name
        // (1).bin".
        files.SendFiles([src]);
        files.SendFiles([src]);
        string first = Path.Combine(downloads, name), second = Path.Combine(downloads, Path.GetFileNameWithoutExtension(name) + " (1).bin");
        await Server.Eventually(() => File.Exists(first) && File.Exists(second) && reports.Count(r => r.GetProperty("state").GetString() == "done") == 2);
        Assert.Equal(bytes, File.ReadAllBytes(first));
        Assert.Equal(bytes, File.ReadAllBytes(second));

        // A 50 MB file keeps the transfer running long enough for the cancel to arrive mid-way.
        File.WriteAllBytes(src, new byte[50_000_000]);
        reports.Clear();
        cancelAtOnce = true;
        files.SendFiles([src]);
        await Server.Eventually(() => Has("cancelled"));
        // The pause gives a transfer that was wrongly finished time to report "done".
        await Task.Delay(300);
        Assert.False(Has("done"));
        // Only the two earlier copies match the unique name prefix, and no partial ".part" file
        // remains.
        Assert.Equal(2, Directory.GetFiles(downloads, Path.GetFileNameWithoutExtension(name) + "*").Length);
        Assert.Empty(Directory.GetFiles(downloads, "*.part"));
    }
}
