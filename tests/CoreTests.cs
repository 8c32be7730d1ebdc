/*
 * Unit checks of the shared core without the server: the SRP password handshake, the channel mux
 * over a real loopback TCP pair, video chunk reassembly, and the cursor PNG encoder, which is read
 * back through Png.Decode.
 */
using NorvoRio.Remote.Core.Security;
using NorvoRio.Remote.Core.Streaming;
using NorvoRio.Remote.Core.Transport;
using NorvoRio.Remote.Core.Viewing;

namespace NorvoRio.Remote.Tests;

public class CoreTests
{
    [Fact]
    public void Srp_agrees_only_on_the_right_password()
    {
        // Normalize drops separators and upper-cases, so "ab-cd 12" becomes "ABCD12".
        Assert.Equal("ABCD12", SrpAuth.Normalize("ab-cd 12"));
        var host = new SrpAuth.Host("s1", "ABCD12");
        var (a, m1, m2) = SrpAuth.Prove("s1", SrpAuth.Normalize("ab-cd 12"), host.Salt, host.B);
        // A matching password makes the host's Verify return the same M2 that the prover expects.
        Assert.Equal(m2, host.Verify(a, m1));
        var wrong = SrpAuth.Prove("s1", "ABCD13", host.Salt, host.B);
        Assert.Null(host.Verify(wrong.A, wrong.M1));
    }

    [Fact]
    public async Task Mux_carries_channels_both_ways_and_counts_bytes()
    {
        var (x, y) = await Connected();
        await using var a = new Mux(x);
        await using var b = new Mux(y);
        var got = new List<(Channel, byte, string)>();
        var two = new TaskCompletionSource();
        // The handler completes after exactly two frames, so the assertions run only after both
        // have arrived in order.
        b.OnFrame = (c, t, d) => { got.Add((c, t, System.Text.Encoding.UTF8.GetString(d.Span))); if (got.Count == 2) two.SetResult(); return Task.CompletedTask; };
        var back = new TaskCompletionSource<Channel>();
        a.OnFrame = (c, _, _) => { back.SetResult(c); return Task.CompletedTask; };
        a.Start(); b.Start();
        await a.SendAsync(Channel.Video, 7, "frame"u8.ToArray());
        await a.SendAsync(Channel.Files, 2, "file"u8.ToArray());
        await two.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await b.SendAsync(Channel.Input, 0, new byte[3]);
        Assert.Equal(Channel.Input, await back.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal([(Channel.Video, 7, "frame"), (Channel.Files, 2, "file")], got);
        // Each frame costs a 6-byte header plus its payload: (6 + 5) for "frame" and (6 + 4) for
        // "file", 21 bytes in all.
        Assert.Equal(6 + 5 + 6 + 4, a.BytesSent);
        Assert.Equal(a.BytesSent, b.BytesReceived);
        // The reply was one 6-byte header plus 3 payload bytes.
        Assert.Equal(9, a.BytesReceived);
    }

    [Fact]
    public void Reassembler_joins_chunks_and_drops_a_stale_frame()
    {
        var big = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        // 200,000 bytes need 4 chunks under ChunkSize, and the frame id, key flag and size travel
        // in them.
        var chunks = VideoReassembler.Split(big, 5, true, 640, 480).ToList();
        Assert.Equal(4, chunks.Count);
        Assert.All(chunks, c => Assert.True(c.Length <= VideoReassembler.ChunkSize));
        var r = new VideoReassembler();
        // Chunks are fed out of order; nothing is returned until the last missing chunk (index 1)
        // arrives.
        Assert.Null(r.Add(chunks[2]));
        Assert.Null(r.Add(chunks[0]));
        Assert.Null(r.Add(chunks[3]));
        var f = r.Add(chunks[1])!;
        Assert.Equal(big, f.Data.ToArray());
        Assert.Equal((true, 5, 640, 480), (f.KeyFrame, f.FrameId, f.Width, f.Height));
        // A chunk repeated after its frame is complete yields nothing.
        Assert.Null(r.Add(chunks[1]));
        var next = VideoReassembler.Split(new byte[100_000], 6, false, 1, 1).ToList();
        Assert.Null(r.Add(next[0]));
        // Frame 7 completes while frame 6 is only half received; the later chunk of frame 6 is
        // then dropped as stale.
        Assert.Equal(7, r.Add(VideoReassembler.Split(new byte[10], 7, false, 1, 1).Single())!.FrameId);
        Assert.Null(r.Add(next[1]));
    }

    [Fact]
    public void CursorPng_inflates_back_to_its_pixels()
    {
        var bgra = new byte[3 * 2 * 4];
        // Distinct byte values per channel make a wrong channel order visible.
        for (var i = 0; i < bgra.Length; i++) bgra[i] = (byte)(i * 11);
        var url = CursorPng.ToDataUrl(bgra, 3, 2);
        var (w, h, rgba) = Png.Decode(Convert.FromBase64String(url["data:image/png;base64,".Length..]));
        Assert.Equal((3, 2), (w, h));
        for (var p = 0; p < 6; p++)
            Assert.Equal(new[] { bgra[p * 4 + 2], bgra[p * 4 + 1], bgra[p * 4], bgra[p * 4 + 3] }, rgba[(p * 4)..(p * 4 + 4)]);
    }

    /// <summary>Both ends of a loopback TCP connection.</summary>
    internal static async Task<(Stream, Stream)> Connected()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var c = new System.Net.Sockets.TcpClient();
        await c.ConnectAsync(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint)l.LocalEndpoint).Port);
        var s = await l.AcceptTcpClientAsync();
        // Only one connection is needed, so the listener stops once it is accepted; the connected
        // sockets stay open.
        l.Stop();
        return (c.GetStream(), s.GetStream());
    }
}
