namespace AVCue.Core.Audio;

public sealed record AudioDeviceInfo(string Id, string Name, int Channels, int SampleRate, bool IsDefault);
