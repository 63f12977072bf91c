/*
 * Opens playback sessions for audio cues and for the sound track of video cues. Both paths probe
 * the file's audio channel count, resolve the cue's routes against each endpoint's mix-format
 * channel count, group the resolved routes by device, and build one CueAudioProvider per device in
 * that device's format. Open WasapiOutputDevice instances are cached by ID under _sync and shared
 * by every session until Dispose closes them. Audio cues throw with a readable message when the
 * file, channels or routes are unusable, while video audio returns null in those cases; device
 * query failures throw on both paths.
 */
using AVCue.Core.Audio;
using AVCue.Core.Cues;
using AVCue.Core.Engine;
using AVCue.Media.Video;

namespace AVCue.Media.Audio;

/// <summary>
/// Opens audio sessions for cues by routing decoded source channels to
/// endpoint channels. One provider per distinct device keeps a source
/// playing once even when it fans out to several outputs.
/// </summary>
public sealed class AudioOutputRouter : IDisposable
{
    /// <summary>
    /// Guards _devices and _disposed only; hardware is opened outside this lock in
    /// GetOrCreateDevice.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Outputs keyed by endpoint ID with ordinal comparison, reused by every later session and
    /// closed only by Dispose.
    /// </summary>
    private readonly Dictionary<string, WasapiOutputDevice> _devices = new(StringComparer.Ordinal);
    private bool _disposed;

    public IMediaSession Open(AudioCue cue)
    {
        ArgumentNullException.ThrowIfNull(cue);
        // The lock covers just the disposed check, so disposal can still happen afterwards;
        // GetOrCreateDevice checks again before handing out a device.
        lock (_sync)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AudioOutputRouter));
            }
        }

        var filePath = cue.FilePath;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new InvalidOperationException($"Cue {cue.Number} has no audio file. Choose a file in the inspector.");
        }
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Audio file not found: {filePath}", filePath);
        }

        int sourceChannels;
        TimeSpan duration;
        // The probe only supplies channel count and duration and is closed before any provider
        // opens its own reader.
        using (var probe = FfmpegStream.Open(filePath, FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_AUDIO))
        {
            sourceChannels = probe.ChannelCount;
            duration = probe.Duration;
        }

        if (sourceChannels <= 0)
        {
            throw new InvalidOperationException($"Audio file has no channels: {filePath}");
        }

        // An empty default device ID makes the no-routes case, and any route without its own
        // device, play on the system's default render endpoint.
        var resolved = ResolveRoutes(cue.Routes, sourceChannels, EffectiveVolume(cue), string.Empty);
        if (resolved.Count == 0)
        {
            throw new InvalidOperationException($"Cue {cue.Number} has no usable audio routes. Check the source and destination channels.");
        }

        var outputs = new List<(WasapiOutputDevice Device, CueAudioProvider Provider)>();
        try
        {
            // Routes to the same device share one provider, so the file is decoded once per
            // device, and each provider converts to that device's own Format.
            foreach (var group in resolved.GroupBy(r => r.DeviceId, StringComparer.Ordinal))
            {
                var device = GetOrCreateDevice(group.Key);
                var provider = new CueAudioProvider(filePath, cue, group.ToArray(), device.Format);
                outputs.Add((device, provider));
            }
        }
        catch (Exception)
        {
            foreach (var output in outputs)
            {
                output.Provider.Dispose();
            }
            throw;
        }

        // An in point outside the file falls back to the start: StartAt 90s on a 60s file plays
        // from 0.
        var startAt = cue.StartAt > TimeSpan.Zero && cue.StartAt < duration
            ? cue.StartAt
            : TimeSpan.Zero;
        // Example with a 60s file and startAt 10s: EndAt 30s gives endAt 30s and a 20s playback;
        // EndAt 90s is clamped to 60s; no EndAt also gives 60s.
        var endAt = cue.EndAt is { } requestedEnd && requestedEnd > startAt
            ? requestedEnd < duration ? requestedEnd : duration
            : duration;
        // Compared with the clamped startAt, so StartAt 90s and EndAt 20s on a 60s file passes,
        // since the in point has fallen back to 0. The providers already exist and are disposed
        // before throwing.
        if (cue.EndAt is { } requested && requested <= startAt)
        {
            foreach (var output in outputs)
            {
                output.Provider.Dispose();
            }
            throw new InvalidOperationException($"Cue {cue.Number} has an out point at or before its in point.");
        }
        var playbackDuration = endAt - startAt;
        if (playbackDuration < TimeSpan.Zero)
        {
            playbackDuration = TimeSpan.Zero;
        }
        // A looping cue reports no duration because it never ends on its own.
        var cueDuration = cue.Loop ? (TimeSpan?)null : playbackDuration;

        return new AudioCueSession(outputs.ToArray(), cueDuration);
    }

    /// <summary>
    /// Audio riding on a video cue: its own file's audio routed through the
    /// shared device outputs. Null when the cue mutes its audio or the file
    /// has no audio to offer.
    /// </summary>
    internal VideoAudioOutput? TryOpenVideoAudio(VideoCue cue)
    {
        ArgumentNullException.ThrowIfNull(cue);
        lock (_sync)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AudioOutputRouter));
            }
        }

        // Unlike an AudioCue, whose Muted flag plays at zero gain, a muted video opens no audio
        // outputs at all.
        if (cue.MuteAudio)
        {
            return null;
        }

        var filePath = cue.FilePath;
        // A missing file yields null here, where Open would throw.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        // A video without an audio stream simply plays silent.
        if (!FfmpegStream.HasStream(filePath, FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_AUDIO))
        {
            return null;
        }

        int sourceChannels;
        using (var probe = FfmpegStream.Open(filePath, FFmpeg.AutoGen.AVMediaType.AVMEDIA_TYPE_AUDIO))
        {
            sourceChannels = probe.ChannelCount;
        }

        if (sourceChannels <= 0)
        {
            return null;
        }

        // The video's AudioDeviceId becomes the default for routes without a device and for the
        // no-routes case; volume is used as is, with no mute adjustment.
        var resolved = ResolveRoutes(cue.Routes, sourceChannels, cue.Volume, cue.AudioDeviceId);
        if (resolved.Count == 0)
        {
            return null;
        }

        var outputs = new List<(WasapiOutputDevice Device, CueAudioProvider Provider)>();
        try
        {
            foreach (var group in resolved.GroupBy(r => r.DeviceId, StringComparer.Ordinal))
            {
                var device = GetOrCreateDevice(group.Key);
                // Same decoding constructor AudioCue routing uses, fade-in/out
                // included: a video's own audio fades in and out exactly the
                // way a plain audio cue's would.
                var provider = new CueAudioProvider(
                    filePath,
                    cue.FadeIn,
                    cue.FadeOut,
                    loop: cue.Loop,
                    startAt: cue.StartAt,
                    endAt: cue.EndAt,
                    group.ToArray(),
                    device.Format);
                outputs.Add((device, provider));
            }
        }
        catch (Exception)
        {
            foreach (var output in outputs)
            {
                output.Provider.Dispose();
            }
            throw;
        }

        return new VideoAudioOutput(outputs);
    }

    // A muted cue plays at zero gain.
    private static double EffectiveVolume(AudioCue cue) =>
        cue.Muted ? 0.0 : cue.Volume;

    /// <summary>
    /// With no routes, one default route maps every source channel onto the default device;
    /// otherwise each route is resolved and those TryResolve rejects are silently dropped, so the
    /// list can come back empty and each caller decides what that means.
    /// </summary>
    private static List<ResolvedAudioRoute> ResolveRoutes(
        IReadOnlyList<AudioRoute> routes,
        int sourceChannels,
        double masterGain,
        string defaultDeviceId)
    {
        var resolved = new List<ResolvedAudioRoute>();
        // Per-call rather than process-wide, so devices renamed or replugged
        // between cues are queried afresh.
        var devices = new Dictionary<string, (string DeviceId, int Channels)>(StringComparer.Ordinal);

        if (routes.Count == 0)
        {
            var info = Device(defaultDeviceId);
            resolved.Add(AudioRouting.Default(sourceChannels, info.Channels, info.DeviceId, masterGain));
            return resolved;
        }

        foreach (var route in routes)
        {
            var info = Device(route.DeviceId);

            if (AudioRouting.TryResolve(route, sourceChannels, info.Channels, info.DeviceId, masterGain, out var result))
            {
                resolved.Add(result);
            }
        }

        return resolved;

        (string DeviceId, int Channels) Device(string? deviceId)
        {
            // A null device ID is treated as empty, which QueryDevice resolves to the default
            // endpoint.
            var key = deviceId ?? string.Empty;
            if (devices.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var queried = QueryDevice(key);
            // An empty ID means the default; make it addressable under its resolved name too.
            devices[key] = queried;
            // Also keyed by the endpoint's real ID, so a later route naming the default device
            // explicitly reuses this query instead of opening it again.
            devices[queried.DeviceId] = queried;
            return queried;
        }
    }

    /// <summary>
    /// Each call opens a fresh enumerator and device; an inactive device throws, and that escapes
    /// from both Open and TryOpenVideoAudio. The channel count is kept at least 1 so routing never
    /// sees zero.
    /// </summary>
    private static (string DeviceId, int Channels) QueryDevice(string deviceId)
    {
        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var device = string.IsNullOrWhiteSpace(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia)
            : enumerator.GetDevice(deviceId);

        if (device.State != NAudio.CoreAudioApi.DeviceState.Active)
        {
            throw new InvalidOperationException($"Audio device '{FriendlyName(device)}' is not active. Check it is plugged in and enabled.");
        }

        using var client = device.CreateAudioClient();
        var format = client.MixFormat;
        return (device.ID, Math.Max(1, format.Channels));
    }

    /// <summary>
    /// Looks up under the lock, opens hardware outside it so a slow open does not block other
    /// callers, then locks again to handle disposal or a concurrent open that finished first.
    /// </summary>
    private WasapiOutputDevice GetOrCreateDevice(string deviceId)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(AudioOutputRouter));
            }

            if (_devices.TryGetValue(deviceId, out var existing))
            {
                return existing;
            }
        }

        var opened = WasapiOutputDevice.Open(deviceId);
        lock (_sync)
        {
            if (_disposed)
            {
                // The router was disposed while this device opened; Dispose has already taken its
                // snapshot and would never see it, so it is closed here.
                opened.Dispose();
                throw new ObjectDisposedException(nameof(AudioOutputRouter));
            }

            // A concurrent open may have won the lock while this one was
            // opening hardware. Keep theirs, close ours, so each device ID
            // maps to a single open output.
            if (_devices.TryGetValue(deviceId, out var existing))
            {
                opened.Dispose();
                return existing;
            }

            _devices[deviceId] = opened;
            return opened;
        }
    }

    /// <summary>
    /// Reading the friendly name can itself throw, and this is only used in an error message, so
    /// the device ID stands in.
    /// </summary>
    private static string FriendlyName(NAudio.CoreAudioApi.MMDevice device)
    {
        try
        {
            return string.IsNullOrWhiteSpace(device.FriendlyName) ? device.ID : device.FriendlyName;
        }
        catch (Exception)
        {
            return device.ID;
        }
    }

    /// <summary>
    /// Marks disposed, snapshots and clears the cache under the lock, then closes devices outside
    /// it so one slow or throwing device neither holds the lock nor stops the others closing;
    /// repeat calls return at once.
    /// </summary>
    public void Dispose()
    {
        WasapiOutputDevice[] devices;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            devices = _devices.Values.ToArray();
            _devices.Clear();
        }

        foreach (var device in devices)
        {
            try
            {
                device.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
