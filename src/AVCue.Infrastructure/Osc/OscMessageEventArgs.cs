using System.Net;

namespace AVCue.Infrastructure.Osc;

/// <summary>A decoded OSC message together with its (source) endpoint.</summary>
public sealed class OscMessageEventArgs( OscMessage message, IPEndPoint remoteEndPoint ) : EventArgs
{
    /// <summary>
    /// Both values are fixed at construction, and every handler sees the same instance.
    /// </summary>
    public OscMessage Message { get; } = message;
    public IPEndPoint RemoteEndPoint { get; } = remoteEndPoint;
}
