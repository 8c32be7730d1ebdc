/*
 * Runs a real device agent against the in-process server and connects to it as a signed-in
 * technician. It covers three paths: an attended session that is prompted, streams and is then cut
 * down, a connection refused for a wrong password or by the user, and an enrolled device reached
 * unattended. StartAgentAsync and Frames are also used by SessionDataTests.
 */
using System.Buffers.Binary;
using NorvoRio.Remote.Client;
using NorvoRio.Remote.Core.Protocol;
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Viewing;
using NorvoRio.Remote.Desktop.Hosting;

namespace NorvoRio.Remote.Tests;

public class AgentTests
{
    /// <summary>A real agent on its own folder, online at the stand-in server.</summary>
    internal static async Task<DeviceAgent> StartAgentAsync(Func<string[], string[]?>? prompt = null, bool support = true)
    {
        // Each agent gets a fresh storage folder, so device identity and temporary password are
        // never shared between tests; RelayTls is off to match the plain relay of the local
        // server.
        var agent = new DeviceAgent(new AgentOptions { ServerUrl = await Server.Url, Storage = Server.Scope(), RelayTls = false, AllowDirect = true, SupportEnabled = support });
        // The prompt callback gets the requested permissions and returns the granted ones, with
        // null meaning refusal; when no callback is given, any prompt throws, so an unattended
        // test fails if the agent asks the user.
        agent.PromptUser = (t, _) => Task.FromResult(prompt is null ? throw new InvalidOperationException("prompt") : prompt(t.Permissions));
        await agent.StartAsync();
        // Connecting before the agent reports Online would race its registration with the server.
        await Server.Eventually(() => agent.Status == AgentStatus.Online);
        return agent;
    }

    /// <summary>Frames as the viewer decodes them, newest last.</summary>
    internal static Func<Task<(int W, int H, byte[] Rgba)>> Frames(ViewerConnection c)
    {
        // The channel is unbounded so no decoded frame is lost between reads; each returned call
        // awaits the next frame in arrival order for up to 10 seconds and decodes its PNG.
        var frames = System.Threading.Channels.Channel.CreateUnbounded<VideoReassembler.CompleteFrame>();
        c.OnFrame = f => frames.Writer.TryWrite(f);
        return async () => Png.Decode((await frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).Data.ToArray());
    }

    /// <summary>
    /// Tests only the RGB bytes of one pixel, column 481 and row 271, for pure white; the offset is
    /// (row * width + column) * 4, so it assumes the 960x540 frame that the attended test asserts.
    /// </summary>
    private static bool PointerAtCentre((int W, int H, byte[] Rgba) f) => f.Rgba.AsSpan((271 * f.W + 481) * 4, 3).SequenceEqual(new byte[] { 255, 255, 255 });

    private static void MoveToCentre(ViewerConnection c)
    {
        // Builds a 6-byte input message: type byte 1, a zero byte, then two little-endian 16-bit
        // coordinates; 32768 is half of the 16-bit range, and the attended test then waits for the
        // pointer pixel near the frame centre.
        var p = new byte[6];
        p[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), 32768);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(4), 32768);
        c.SendInput(p);
    }

    [Fact]
    public async Task Attended_session_streams_takes_input_until_revoked_and_ends()
    {
        // The prompt grants only view and control out of whatever is asked.
        await using var agent = await StartAgentAsync(asked => [.. asked.Where(p => p is "view" or "control")]);
        var (tech, _, _) = await Server.SignUpAsync();
        var progress = new List<string>();
        // The password is lower-cased before Normalize to show that the code still matches, since
        // Normalize upper-cases, as CoreTests checks.
        var s = await tech.ConnectAsync(agent.DeviceId!, SrpAuth.Normalize(agent.TemporaryPassword!.ToLower()), false, new Progress<string>(progress.Add));
        var c = s.Connection;
        Assert.Equal(["view", "control"], c.Permissions);
        Assert.Equal(["view", "control"], agent.ActiveSession!.Granted);
        // The transport is direct because the agent was started with AllowDirect.
        Assert.Equal(("attended", "direct"), (s.Mode, s.Transport));
        var next = Frames(c);
        var controls = System.Threading.Channels.Channel.CreateUnbounded<ControlMessage>();
        c.OnControl = m => controls.Writer.TryWrite(m);
        var first = await next();
        Assert.Equal((960, 540), (first.W, first.H));
        Assert.False(PointerAtCentre(first));
        MoveToCentre(c);
        // Frames already in flight still show the old pointer, so the loop keeps reading until the
        // move appears.
        while (!PointerAtCentre(await next())) { }

        await agent.ActiveSession!.RevokeAsync(["control"], "Klienti e ndaloi kontrollin.");
        // Other control messages may come first, so they are skipped until the permission change
        // arrives.
        while (await controls.Reader.ReadAsync() is not PermissionsChanged) { }
        Assert.Equal(["view"], c.Permissions);
        // After control is revoked, a move to coordinate 0,0 must be ignored: following the 300 ms
        // pause, the next two frames still show the pointer at the centre.
        c.SendInput([1, 0, 0, 0, 0, 0]);
        await Task.Delay(300);
        Assert.True(PointerAtCentre(await next()) && PointerAtCentre(await next()));

        await agent.ActiveSession!.EndAsync("Klienti e ndërpreu sesionin.");
        await c.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        // The session-end notice must be the last control message received before the connection
        // completed.
        ControlMessage? last = null;
        while (controls.Reader.TryRead(out var m)) last = m;
        Assert.Equal(new SessionEnd("Klienti e ndërpreu sesionin."), last);
        await Server.Eventually(() => agent.ActiveSession is null);
    }

    [Fact]
    public async Task Wrong_password_and_refused_prompt_throw_ViewerAuthException()
    {
        // The prompt returns null, which the agent treats as the user refusing.
        await using var agent = await StartAgentAsync(_ => null);
        var (tech, _, _) = await Server.SignUpAsync();
        // Failure is only expected here if a wrong code is rejected before the prompt is ever
        // reached.
        var e = await Assert.ThrowsAsync<ViewerAuthException>(() => tech.ConnectAsync(agent.DeviceId!, "GABIM123", true));
        Assert.Equal("Fjalëkalimi është i gabuar.", e.Message);
        // The right code passes authentication but reaches the refusing prompt, so a different
        // message is expected.
        e = await Assert.ThrowsAsync<ViewerAuthException>(() => tech.ConnectAsync(agent.DeviceId!, SrpAuth.Normalize(agent.TemporaryPassword!), true));
        Assert.Equal("Klienti e refuzoi lidhjen.", e.Message);
    }

    [Fact]
    public async Task Enrolled_device_takes_unattended_connect_without_prompt_until_unenrolled()
    {
        await using var agent = await StartAgentAsync();
        // A unique organisation keeps the device list and the enrolment tied to this test alone.
        var (tech, _, _) = await Server.SignUpAsync(org: "Org-" + Guid.NewGuid());
        var code = (await tech.SendJsonAsync(HttpMethod.Post, "/api/org/enrollment-codes", null))!.Value.GetProperty("code").GetString()!;
        // EnrollAsync returns the organisation name that the code belongs to.
        Assert.Equal(tech.User!.Organization, await agent.EnrollAsync(code));
        Assert.Contains(await tech.GetAsync<Core.Api.DeviceSummary[]>("/api/devices/mine") ?? [], d => d.Id == agent.DeviceId && d.Online);
        // With a null password and no prompt callback, the connection must pass through enrolment
        // alone; a prompt would throw.
        var s = await tech.ConnectAsync(agent.DeviceId!, null, true);
        Assert.Equal(("unattended", "relay"), (s.Mode, s.Transport));
        Assert.Equal(["view", "control", "clipboard", "files"], s.Connection.Permissions);
        await s.Connection.DisposeAsync();
        // The viewer reports the session end with its mux byte count, and the session history must
        // show that reason and a count above zero.
        await tech.ReportEndedAsync(s.SessionId, "U mbyll.", s.Connection.Mux.BytesSent, 0);
        Assert.Contains(await tech.GetAsync<Core.Api.SessionSummary[]>("/api/sessions/mine") ?? [], x => x.Id == s.SessionId && x.Reason == "U mbyll." && x.BytesSent > 0);
        await Server.Eventually(() => agent.ActiveSession is null);
        await agent.UnenrollAsync();
        // Once unenrolled, a password-less connect is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tech.ConnectAsync(agent.DeviceId!, null, true));
    }
}
