/*
 * Lists the audio devices and the default device id, and Refresh reloads them.
 */
namespace AVCue.Core.Audio;

public interface IAudioDeviceCatalog
{
    IReadOnlyList<AudioDeviceInfo> Devices { get; }

    string DefaultDeviceId { get; }

    void Refresh();
}
