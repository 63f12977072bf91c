/*
 * Tests the OSC codec and the UDP server built on it. Codec tests encode messages with
 * OscCodec.Encode and wrap them in hand-built bundles. TryDecode must return every message,
 * flattened in order, or return false with an empty list for any malformed packet. Server tests
 * start a server on a loopback port for each test instance and send it an encoded message from a
 * separate UdpClient. They then await MessageReceived and check where replies from Send arrive.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using AVCue.Infrastructure.Osc;

namespace AVCue.Tests.Infrastructure;

public class OscCodecTests
{
    [Fact]
    public void MessageArgumentsRoundTrip()
    {
        Assert.True(OscCodec.TryDecode(OscCodec.Encode("/cue/go", 7, 0.5f, "intro", null, true), out var messages));

        var message = Assert.Single(messages);
        Assert.Equal("/cue/go", message.Address);
        // The test expects the boolean argument to come back as the integer 1, not as true.
        Assert.Equal(new object?[] { 7, 0.5f, "intro", null, 1 }, message.Arguments);
    }

    [Fact]
    public void BundlesUnpackIntoTheirMessagesIncludingNestedOnes()
    {
        // The second element is itself a bundle, so decoding must recurse and yield "/b" after
        // "/a".
        var packet = Bundle(OscCodec.Encode("/a", 1), Bundle(OscCodec.Encode("/b", "x")));

        Assert.True(OscCodec.TryDecode(packet, out var messages));
        Assert.Equal(["/a", "/b"], messages.Select(m => m.Address));
    }

    /// <summary>
    /// Each packet breaks one framing rule, and the trailing comments name which.
    /// </summary>
    public static TheoryData<byte[]> MalformedPackets => new()
    {
        Array.Empty<byte>(),
        "cue\0"u8.ToArray(),                                      // address without a leading slash
        OscCodec.Encode("/a", 1)[..^2],                           // truncated int argument
        Bundle(OscCodec.Encode("/a"))[..^4],                      // element longer than the bundle
        Bundle(OscCodec.Encode("/a"), "x\0\0\0"u8.ToArray()),     // one bad element rejects the whole bundle
    };

    [Theory]
    [MemberData(nameof(MalformedPackets))]
    public void MalformedPacketsAreRejected(byte[] packet)
    {
        Assert.False(OscCodec.TryDecode(packet, out var messages));
        // Even on failure the out list must be empty, so a bundle with one bad element yields none
        // of its good messages.
        Assert.Empty(messages);
    }

    private static byte[] Bundle(params byte[][] elements)
    {
        // A bundle starts with the padded "#bundle" tag and an 8-byte time tag, which is left zero
        // here.
        List<byte> bytes = [.. "#bundle\0"u8, .. new byte[8]];
        foreach (var element in elements)
        {
            var length = new byte[4];
            // Each element is prefixed by its byte count as a big-endian 32-bit integer, for
            // example 12 for a 12-byte message.
            BinaryPrimitives.WriteInt32BigEndian(length, element.Length);
            bytes.AddRange([.. length, .. element]);
        }
        return [.. bytes];
    }
}

public class OscServerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own server, controller
    /// socket and port, and Dispose closes them.
    /// </summary>
    private readonly OscServer _server = new();
    private readonly UdpClient _controller = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Field initialisers run before the constructor body, so the port is chosen before Start binds
    /// to it.
    /// </summary>
    private readonly IPEndPoint _serverEndPoint = new(IPAddress.Loopback, FreePort());

    public OscServerTests() => _server.Start(_serverEndPoint.Address, _serverEndPoint.Port);

    public void Dispose()
    {
        _server.Dispose();
        _controller.Dispose();
    }

    [Fact]
    public async Task PacketSentToTheServerRaisesMessageReceived()
    {
        var received = await SendGoAsync();

        Assert.Equal(("/avcue/go", 3), (received.Message.Address, received.Message.GetInt(0)));
        Assert.Equal(_controller.Client.LocalEndPoint, received.RemoteEndPoint);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FeedbackGoesToTheSenderOrTheFeedbackPort(bool useFeedbackPort)
    {
        using UdpClient feedback = new(new IPEndPoint(IPAddress.Loopback, 0));
        // Port 0 leaves feedback going back to the sender's endpoint, and a non-zero port
        // redirects it to that port, as the two cases expect.
        _server.FeedbackPort = useFeedbackPort ? ((IPEndPoint)feedback.Client.LocalEndPoint!).Port : 0;
        await SendGoAsync();

        _server.Send("/avcue/state", "running");

        var reply = await (useFeedbackPort ? feedback : _controller).ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(OscCodec.TryDecode(reply.Buffer, out var messages));
        Assert.Equal(("/avcue/state", "running"), (messages[0].Address, messages[0].GetString(0)));
    }

    private async Task<OscMessageEventArgs> SendGoAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises the event.
        TaskCompletionSource<OscMessageEventArgs> received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached, and TrySetResult ignores any later message instead of
        // throwing.
        _server.MessageReceived += (_, e) => received.TrySetResult(e);

        await _controller.SendAsync(OscCodec.Encode("/avcue/go", 3), _serverEndPoint);
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private static int FreePort()
    {
        using UdpClient probe = new(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }
}
