namespace AVCue.Core.Cues;

public sealed class AudioRoute
{
    public string DeviceId { get; set; } = string.Empty;

    public int SourceChannelStart { get; set; }

    public int SourceChannelCount { get; set; } = 2;

    public int DestinationChannelStart { get; set; }

    public double Gain { get; set; } = 1;
}
