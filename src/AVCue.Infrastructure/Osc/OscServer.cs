/*
 * Runs a UDP listener whose background loop decodes OSC packets, raises MessageReceived for each
 * message and records each sender, so that Send can return state feedback to every controller
 * heard since the last Start. Start calls Stop first, so a restart releases the old socket, token
 * and loop before binding again, and _sync guards the swap of those fields. Stop forgets every
 * recorded controller. Replies go to the sender's address, with the port replaced by FeedbackPort
 * when that is a valid port number.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace AVCue.Infrastructure.Osc;

public sealed class OscServer : IDisposable
{
    private readonly ILogger<OscServer> _log;
    private readonly object _sync = new();
    private UdpClient? _client;
    private CancellationTokenSource? _cancellation;
    private Task? _receiveLoop;
    /// <summary>
    /// Keyed by the endpoint's text form (address and port), so repeat packets from one socket
    /// overwrite one entry instead of adding more.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPEndPoint> _controllers = new(
        StringComparer.Ordinal);

    public OscServer(ILogger<OscServer>? logger = null)
    {
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<OscServer>.Instance;
    }

    public event EventHandler<OscMessageEventArgs>? MessageReceived;

    public bool IsRunning { get; private set; }

    public IPEndPoint? LocalEndPoint { get; private set; }

    /// <summary>Port on which controllers receive state feedback; an invalid port replies to the sender's own port.</summary>
    public int FeedbackPort { get; set; }

    public void Start(IPAddress address, int port)
    {
        ArgumentNullException.ThrowIfNull(address);
        // The old socket must be closed first, or binding the same port again would clash with it.
        Stop();

        var endpoint = new IPEndPoint(address, port);
        // The constructor binds at once, so a port already in use throws here, leaving the server
        // stopped.
        var client = new UdpClient(endpoint);
        var cancellation = new CancellationTokenSource();

        lock (_sync)
        {
            _client = client;
            _cancellation = cancellation;
            LocalEndPoint = endpoint;
            IsRunning = true;
        }

        // The loop gets the local client and token, not the fields, so it keeps its own socket
        // even after Stop clears them.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(client, cancellation.Token));
        _log.LogInformation("OSC listening on {Endpoint}", endpoint);
    }

    public void Stop()
    {
        UdpClient? client;
        CancellationTokenSource? cancellation;
        Task? loop;

        lock (_sync)
        {
            // Makes repeated Stop calls, including Dispose after Stop, do nothing.
            if (!IsRunning && _client is null) return;
            client = _client;
            cancellation = _cancellation;
            loop = _receiveLoop;
            _client = null;
            _cancellation = null;
            _receiveLoop = null;
            LocalEndPoint = null;
            IsRunning = false;
        }

        // Cancelling and then closing the socket makes a pending receive end with an exception
        // that the loop treats as an exit; each step is wrapped so one failure cannot skip the
        // rest.
        try { cancellation?.Cancel(); }
        catch (Exception) { }

        try { client?.Close(); }
        catch (Exception) { }

        // Waits at most two seconds; a loop still running after that is abandoned, and the token
        // source is disposed anyway.
        try { loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (Exception) { }

        cancellation?.Dispose();
        _controllers.Clear();
    }

    /// <summary>Send state messages back to every controller that has spoken to us.</summary>
    public void Send(string address, params object[] arguments)
    {
        // Encoded once and reused for every target.
        var data = OscCodec.Encode(address, arguments);
        // Distinct merges controllers that share a feedback endpoint: senders at ports 5000 and
        // 5001 on one host, with FeedbackPort 9000, both map to port 9000 and get one copy.
        foreach (var endpoint in _controllers.Values
            .Select(controller => FeedbackEndpoint(controller, FeedbackPort))
            .Distinct())
        {
            Send(endpoint, data);
        }
    }

    public void Send(IPEndPoint endpoint, string address, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // An explicit endpoint still has its port replaced when FeedbackPort is valid.
        Send(FeedbackEndpoint(endpoint, FeedbackPort), OscCodec.Encode(address, arguments));
    }

    /// <summary>
    /// Choose where status replies should go. A valid feedback port wins,
    /// otherwise replies go to the sender's endpoint.
    /// </summary>
    public static IPEndPoint FeedbackEndpoint(IPEndPoint sender, int feedbackPort)
    {
        ArgumentNullException.ThrowIfNull(sender);
        // For example, 0 or 70000 returns the sender unchanged, while 9000 returns the sender's
        // address with port 9000.
        if (feedbackPort is <= 0 or > 65_535) return sender;
        return new IPEndPoint(sender.Address, feedbackPort);
    }

    private void Send(IPEndPoint endpoint, byte[] data)
    {
        // Reads the field once; after Stop it is null and sends are dropped, and send failures are
        // logged only at Debug level.
        var client = _client;
        if (client is null) return;
        try { client.Send(data, data.Length, endpoint); }
        catch (Exception ex) { _log.LogDebug(ex, "OSC send to {Endpoint} failed", endpoint); }
    }

    private async Task ReceiveLoopAsync(UdpClient client, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var packet = await client.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // Undecodable packets are skipped without recording their sender.
                if (!OscCodec.TryDecode(packet.Buffer, out var messages)) continue;
                foreach (var message in messages)
                {
                    // Recorded before the handlers run, so a handler that replies with Send
                    // already reaches this sender.
                    _controllers[packet.RemoteEndPoint.ToString()] = packet.RemoteEndPoint;
                    // Handlers run on the receive task; a handler exception is logged per message
                    // so the remaining messages and the loop go on.
                    try { MessageReceived?.Invoke(this, new OscMessageEventArgs(message, packet.RemoteEndPoint)); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "OSC handler failed for {Address}", message.Address);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException ex) { _log.LogWarning(ex, "OSC receive failed"); }
            catch (Exception ex) { _log.LogWarning(ex, "OSC packet failed"); }
        }
    }

    public void Dispose() => Stop();
}
