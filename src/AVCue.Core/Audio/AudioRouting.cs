/*
 * Fits a cue's audio route to the channel counts of a source and an output device, producing a
 * ResolvedAudioRoute. Default maps channels one to one from channel zero. TryResolve pulls the
 * start channels into range, trims the count to what fits on both sides, and uses the default
 * device when the route names none. Gains are forced into 0..1 before they are multiplied.
 */
using AVCue.Core.Cues;

namespace AVCue.Core.Audio;

public static class AudioRouting
{
    public static ResolvedAudioRoute Default(int sourceChannels, int destinationChannels, string deviceId, double masterGain)
    {
        var count = Math.Min(sourceChannels, destinationChannels);
        // Math.Max keeps a negative input count from producing a negative channel count.
        return new ResolvedAudioRoute(deviceId, 0, Math.Max(0, count), 0, ClampGain(masterGain));
    }

    public static bool TryResolve(
        AudioRoute? route,
        int sourceChannels,
        int destinationChannels,
        string defaultDeviceId,
        double masterGain,
        out ResolvedAudioRoute resolved)
    {
        resolved = default;
        if (route is null || route.SourceChannelCount <= 0 || sourceChannels <= 0 || destinationChannels <= 0)
        {
            return false;
        }

        var sourceStart = Math.Clamp(route.SourceChannelStart, 0, sourceChannels - 1);
        var destinationStart = Math.Clamp(route.DestinationChannelStart, 0, destinationChannels - 1);
        // Example: 2 source channels and 8 destination channels, with a route of start 1, count 4
        // and destination 6, gives min(4, min(1, 2)) = 1 channel.
        var count = Math.Min(route.SourceChannelCount, Math.Min(sourceChannels - sourceStart, destinationChannels - destinationStart));
        if (count <= 0)
        {
            return false;
        }

        var deviceId = string.IsNullOrWhiteSpace(route.DeviceId) ? defaultDeviceId : route.DeviceId;
        resolved = new ResolvedAudioRoute(deviceId, sourceStart, count, destinationStart, ClampGain(route.Gain) * ClampGain(masterGain));
        return true;
    }

    private static double ClampGain(double gain)
    {
        // NaN and infinities become silence rather than passing through the clamp.
        if (!double.IsFinite(gain))
        {
            return 0;
        }

        return Math.Clamp(gain, 0, 1);
    }
}
