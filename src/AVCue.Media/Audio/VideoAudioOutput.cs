/*
 * Plays a video cue's audio through a set of devices by attaching each device's provider to that
 * device's mixer, and derives one playback position from the first device. Start snapshots that
 * device's byte counter as a baseline. Position converts the bytes played since then into time,
 * less the device latency. Pause freezes the position, and Resume moves the baseline so counting
 * picks up from the frozen value. All clock fields are guarded by one lock. Stop is final: once it
 * has run, Start, Pause and Resume return without doing anything.
 */
using AVCue.Media.Video;
using NAudio.Wave;

namespace AVCue.Media.Audio;

/// <summary>
/// Audio for a video cue that drives one or more output devices together.
/// The first device's playback position paces a single decoder, so the
/// outputs stay in sync with each other and with the picture, while each
/// output keeps its own level slider and its own fades.
/// </summary>
internal sealed class VideoAudioOutput : IVideoAudioOutput
{
    /// <summary>
    /// Fixed at construction; index 0 is the clock device.
    /// </summary>
    private readonly Output[] _outputs;
    /// <summary>
    /// Bytes per second of the clock device's float format (for example 48000 Hz stereo float gives
    /// 384000), kept at 1 or more so the division in ReadPositionLocked never divides by zero.
    /// </summary>
    private readonly double _bytesPerSecond;
    private readonly object _sync = new();

    /// <summary>
    /// Clock device byte count that corresponds to position zero; set by Start and shifted by
    /// Resume.
    /// </summary>
    private long _baselineBytes;
    /// <summary>
    /// Highest position reported so far: the floor that keeps Position from going backwards, and
    /// the value Position returns after Stop.
    /// </summary>
    private TimeSpan _position;
    private TimeSpan _pausedPosition;
    private bool _attached;
    private bool _paused;
    private bool _stopped;

    public VideoAudioOutput(IReadOnlyList<(WasapiOutputDevice Device, CueAudioProvider Provider)> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        if (outputs.Count == 0)
        {
            throw new ArgumentException("Video audio needs at least one output.", nameof(outputs));
        }

        // Copies the pairs into an array, so the set of outputs does not change for the life of
        // the object.
        _outputs = [.. outputs.Select(output => new Output(output.Device, output.Provider))];
        _bytesPerSecond = Math.Max(1, Clock.BytesPerSecond);
    }

    /// <summary>The device whose playback position drives the shared clock.</summary>
    private WasapiOutputDevice Clock => _outputs[0].Device;

    public void Start()
    {
        lock (_sync)
        {
            // Repeated calls do nothing, and after Stop the audio is never attached again.
            if (_attached || _stopped)
            {
                return;
            }

            // Taken before any provider is attached, because the device stream is already running
            // and its counter is usually far from zero.
            _baselineBytes = Clock.PlayedBytes;

            var attached = new List<Output>(_outputs.Length);
            try
            {
                // Every provider is started before any is added to a mixer, so no mixer reads a
                // provider that has not started.
                foreach (var output in _outputs)
                {
                    output.Provider.Start();
                }

                foreach (var output in _outputs)
                {
                    output.Device.AddInput(output.Provider);
                    // Records only the inputs that were added, so the rollback removes exactly
                    // those.
                    attached.Add(output);
                }

                _attached = true;
            }
            catch
            {
                foreach (var output in attached)
                {
                    try
                    {
                        output.Device.RemoveInput(output.Provider);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Stops every provider, including those never attached, because all of them were
                // started.
                foreach (var output in _outputs)
                {
                    try
                    {
                        output.Provider.Stop();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Rethrows the original error and leaves _attached false, so Start can be called
                // again.
                throw;
            }
        }
    }

    public TimeSpan Position
    {
        get
        {
            lock (_sync)
            {
                // Before Start succeeds the position stays at zero, even while paused.
                if (!_attached)
                {
                    return TimeSpan.Zero;
                }

                if (_stopped)
                {
                    return _position;
                }

                return _paused ? _pausedPosition : ReadPositionLocked();
            }
        }
    }

    /// <summary>
    /// Bytes played since the baseline, less the device latency. The position
    /// never moves backwards.
    /// </summary>
    private TimeSpan ReadPositionLocked()
    {
        // Example: 768000 bytes since the baseline at 384000 bytes per second is 2 s, and 100 ms
        // of latency gives 1.9 s.
        var position = TimeSpan.FromSeconds((Clock.PlayedBytes - _baselineBytes) / _bytesPerSecond) - Clock.Latency;
        // Just after Start the latency can be larger than the time played, which would give a
        // negative position.
        if (position < TimeSpan.Zero)
        {
            position = TimeSpan.Zero;
        }

        if (position > _position)
        {
            _position = position;
        }

        return _position;
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            // Set first, so a second call returns at once.
            _stopped = true;

            if (_attached)
            {
                foreach (var output in _outputs)
                {
                    try
                    {
                        output.Device.RemoveInput(output.Provider);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            foreach (var output in _outputs)
            {
                try
                {
                    output.Provider.Stop();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// This and the next three methods forward to every provider without taking _sync, because they
    /// do not touch the clock fields.
    /// </summary>
    public void SetTransitionFadeIn(TimeSpan duration)
    {
        foreach (var output in _outputs)
        {
            output.Provider.SetTransitionFadeIn(duration);
        }
    }

    public void FadeOut(TimeSpan duration)
    {
        foreach (var output in _outputs)
        {
            output.Provider.FadeOut(duration);
        }
    }

    public void ChangeVolume(double gain, TimeSpan duration)
    {
        foreach (var output in _outputs)
        {
            output.Provider.ChangeVolume(gain, duration);
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (_stopped || _paused)
            {
                return;
            }

            // Read through ReadPositionLocked, so the frozen value also becomes the monotonic
            // floor.
            _pausedPosition = _attached ? ReadPositionLocked() : TimeSpan.Zero;
            _paused = true;
        }

        // Providers are paused outside the lock, after the clock state is already frozen.
        foreach (var output in _outputs)
        {
            output.Provider.Pause();
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_stopped || !_paused)
            {
                return;
            }

            _paused = false;

            if (_attached)
            {
                // Example: a paused position of 1.9 s plus 0.1 s latency is 2.0 s, which is 768000
                // bytes. The baseline is set to 768000 bytes before the current count, so the next
                // read gives 1.9 s no matter how many bytes played during the pause.
                _baselineBytes = Clock.PlayedBytes - (long)((_pausedPosition + Clock.Latency).TotalSeconds * _bytesPerSecond);
                _position = _pausedPosition;
            }
        }

        foreach (var output in _outputs)
        {
            output.Provider.Resume();
        }
    }

    /// <summary>
    /// Only the providers move; the baseline and position fields are left as they are.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        foreach (var output in _outputs)
        {
            output.Provider.Seek(position);
        }
    }

    public void Dispose()
    {
        // Stop removes the providers from the device mixers before they are disposed.
        Stop();

        foreach (var output in _outputs)
        {
            output.Provider.Dispose();
        }
    }

    private readonly record struct Output(WasapiOutputDevice Device, CueAudioProvider Provider);
}
