using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AVCue.Media.Audio;

/// <summary>
/// One output: a shared WASAPI stream that is opened once and kept running, with
/// a mixer of inputs inside. A cue is added to the mixer for its duration
/// rather than being opened on the device itself, so a second cue on the same
/// device plays beside the first instead of replacing it.
/// </summary>
internal sealed class WasapiOutputDevice : IDisposable
{
    private readonly MMDevice _device;
    private readonly MixingSampleProvider _mixer;
    private readonly WasapiPlayer _output;
    private readonly SilenceSampleProvider _silence;
    private readonly object _sync = new();
    private bool _disposed;

    private WasapiOutputDevice(string deviceId, MMDevice device)
    {
        DeviceId = deviceId;
        _device = device;

        // Shared mode with event sync and a 100 ms buffer lets several outputs share the endpoint.
        _output = new WasapiPlayerBuilder()
            .WithDevice(device)
            .WithSharedMode()
            .WithEventSync()
            .WithLatency(100)
            .Build();

        var mix = _output.DeviceMixFormat;
        // Float at the endpoint's own rate and channel count, so shared mode needs no conversion.
        // Max guards a reported zero channels.
        Format = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, Math.Max(1, mix.Channels));
        if (!_output.IsFormatSupported(Format))
        {
            var name = SafeName(device);
            // A constructor that throws returns no object, so the player is released here. Open
            // releases the device.
            _output.Dispose();
            throw new NotSupportedException(
                $"Output device '{name}' does not accept 32-bit float audio at {Format.SampleRate} Hz / {Format.Channels} channels.");
        }

        // ReadFully makes every read return a full buffer, so the player never sees the stream
        // end.
        _mixer = new MixingSampleProvider(Format) { ReadFully = true };
        _silence = new SilenceSampleProvider(Format);
        // This input is never removed before Dispose, so the stream keeps running between cues.
        _mixer.AddMixerInput(_silence);

        _output.Init(_mixer.ToWaveProvider());
        _output.Play();
    }

    public string DeviceId { get; }

    /// <summary>The shared-mode mix format as 32-bit float; every input must match it.</summary>
    public WaveFormat Format { get; }

    /// <summary>
    /// Bytes the device has taken since the stream began. Zero once the output
    /// is shut down.
    /// </summary>
    public long PlayedBytes
    {
        get
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    // Reads after shutdown, or a position that cannot be read, give zero rather
                    // than throwing.
                    return 0;
                }

                try
                {
                    return _output.GetPosition();
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
    }

    /// <summary>
    /// For example, 48 kHz stereo float gives 48000 × 2 × 4 = 384,000 bytes per second.
    /// </summary>
    public int BytesPerSecond => Format.AverageBytesPerSecond;

    /// <summary>
    /// Audio the device has taken but not played yet. A position measured against
    /// this device's buffer is ahead of the speakers by this much.
    /// </summary>
    public TimeSpan Latency
    {
        get
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return TimeSpan.Zero;
                }

                try
                {
                    return _output.CurrentLatency;
                }
                catch (Exception)
                {
                    return TimeSpan.Zero;
                }
            }
        }
    }

    /// <summary>
    /// Opens the endpoint for the given device, or the operating-system default
    /// when <paramref name="deviceId"/> is empty. Throws when the endpoint is
    /// gone or refuses to play.
    /// </summary>
    public static WasapiOutputDevice Open(string deviceId)
    {
        MMDevice device;
        using (var enumerator = new MMDeviceEnumerator())
        {
            // Empty or whitespace selects the default multimedia render endpoint.
            device = string.IsNullOrWhiteSpace(deviceId)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(deviceId);
        }

        if (device.State != DeviceState.Active)
        {
            var name = SafeName(device);
            device.Dispose();
            throw new InvalidOperationException($"Audio device '{name}' is not active. Check it is plugged in and enabled.");
        }

        // The endpoint's own ID, so opening the default still records a concrete device.
        var stableId = device.ID;
        try
        {
            return new WasapiOutputDevice(stableId, device);
        }
        catch (Exception)
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>Adds an input for as long as the cue runs. The input must already be in <see cref="Format"/>.</summary>
    public void AddInput(ISampleProvider input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Format never changes, so this check needs no lock.
        if (!FormatsMatch(input.WaveFormat, Format))
        {
            throw new ArgumentException("Cue audio format does not match the output device format.", nameof(input));
        }

        lock (_sync)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WasapiOutputDevice));
            }

            // The mixer drops an input by itself once it reads fewer samples than asked.
            _mixer.AddMixerInput(input);
        }
    }

    /// <summary>Removes an input, ending only that cue's audio here.</summary>
    public void RemoveInput(ISampleProvider input)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                // Removing after shutdown is allowed, so a cue's cleanup can run after the output
                // is gone.
                return;
            }

            _mixer.RemoveMixerInput(input);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                // A failed Stop must not keep the player and device from being released.
                _output.Stop();
            }
            catch (Exception)
            {
            }

            // The player is built on the device, so it goes first.
            _output.Dispose();
            _mixer.RemoveAllMixerInputs();
            _device.Dispose();
        }
    }

    private static bool FormatsMatch(WaveFormat left, WaveFormat right)
    {
        return left.SampleRate == right.SampleRate
            && left.Channels == right.Channels
            && left.Encoding == right.Encoding
            && left.BitsPerSample == right.BitsPerSample;
    }

    private static string SafeName(MMDevice device)
    {
        try
        {
            return string.IsNullOrWhiteSpace(device.FriendlyName) ? "audio device" : device.FriendlyName;
        }
        catch (Exception)
        {
            return "audio device";
        }
    }

    /// <summary>
    /// Feeds the mixer while no cue is playing, so the shared WASAPI stream
    /// keeps running.
    /// </summary>
    private sealed class SilenceSampleProvider : ISampleProvider
    {
        public SilenceSampleProvider(WaveFormat format)
        {
            WaveFormat = format;
        }

        public WaveFormat WaveFormat { get; }

        public int Read(Span<float> buffer)
        {
            buffer.Clear();
            // Always a full buffer, so the mixer never drops this input.
            return buffer.Length;
        }
    }
}
