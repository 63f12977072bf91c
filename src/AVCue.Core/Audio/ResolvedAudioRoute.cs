namespace AVCue.Core.Audio;

public readonly record struct ResolvedAudioRoute(
    string DeviceId,
    int SourceChannelStart,
    int SourceChannelCount,
    int DestinationChannelStart,
    double Gain);
