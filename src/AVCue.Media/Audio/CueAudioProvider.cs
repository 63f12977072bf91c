/*
 * Pulls float samples from an FfmpegAudioReader already resampled to the device rate, scales each
 * frame by two multiplied gain ramps, and adds each route's source channels into its destination
 * channels in the device's interleaved buffer. The master ramp carries fade-in, manual fade-out
 * and the automatic fade before the out point; the volume ramp carries ChangeVolume. Read runs on
 * the device's thread while control calls arrive from others, so all mutable state changes under
 * _sync. Ended completes on Stop, Dispose or the first read past the end of the file.
 */
using AVCue.Core.Audio;
using AVCue.Core.Cues;
using AVCue.Media.Video;
using NAudio.Wave;

namespace AVCue.Media.Audio;

/// <summary>
/// Decodes one file to an output device's native format: source channels are
/// directed onto endpoint channels according to the cue's routes, so one
/// provider feeds one device while a cue still fans out across several.
/// </summary>
internal sealed class CueAudioProvider : ISampleProvider, IDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// Ended is completed while _sync is held, often on the device thread, so awaiting code runs
    /// asynchronously instead of inside Read.
    /// </summary>
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ResolvedAudioRoute[] _routes;
    private readonly FfmpegAudioReader _file;
    private readonly int _sourceChannels;
    private readonly int _outputChannels;
    private readonly TimeSpan _duration;
    private readonly TimeSpan _endAt;
    private readonly TimeSpan _fadeIn;
    private readonly TimeSpan _fadeOut;
    private readonly bool _loop;

    private TimeSpan _transitionFadeIn;
    private GainRamp _masterGain;
    private GainRamp _volumeGain;
    private bool _stopped;
    private bool _paused;
    private bool _endedNaturally;
    /// <summary>
    /// Set once any fade-out ramp has started so MaybeArmFadeOut does not restart it every block;
    /// Seek clears it.
    /// </summary>
    private bool _fadeOutArmed;
    /// <summary>
    /// Reused across reads and grown only when a block needs more source samples.
    /// </summary>
    private float[] _scratch = Array.Empty<float>();

    public CueAudioProvider(
        string filePath,
        TimeSpan fadeIn,
        TimeSpan fadeOut,
        bool loop,
        TimeSpan startAt,
        TimeSpan? endAt,
        IReadOnlyList<ResolvedAudioRoute> routes,
        WaveFormat outputFormat)
    {
        _routes = routes.ToArray();
        _outputChannels = outputFormat.Channels;
        _fadeIn = fadeIn;
        _fadeOut = fadeOut;
        _loop = loop;

        // The reader handles resampling, the in and out points and looping, so this class only
        // maps channels and applies gain.
        _file = new FfmpegAudioReader(filePath, outputFormat.SampleRate, loop, startAt, endAt);
        _sourceChannels = _file.WaveFormat.Channels;
        _duration = _file.Duration;
        // Only feeds the automatic fade-out. With startAt 10s on a 60s file, EndAt 30s stays 30s;
        // EndAt 90s or none gives 60s.
        _endAt = endAt is { } requested && requested > startAt && requested < _duration
            ? requested
            : _duration;
        WaveFormat = outputFormat;
        // Volume starts at unity; the master ramp is set by Start.
        _volumeGain.JumpTo(1f);
    }

    public CueAudioProvider(
        string filePath,
        AudioCue cue,
        IReadOnlyList<ResolvedAudioRoute> routes,
        WaveFormat outputFormat)
        : this(filePath, cue.FadeIn, cue.FadeOut, cue.Loop, cue.StartAt, cue.EndAt, routes, outputFormat)
    {
    }

    public WaveFormat WaveFormat { get; }

    public Task Ended => _ended.Task;

    public TimeSpan Position
    {
        get
        {
            lock (_sync)
            {
                return _file.CurrentTime;
            }
        }
    }

    public void Seek(TimeSpan position)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            _file.Seek(position);
            _endedNaturally = false;
            if (_fadeOutArmed)
            {
                // Abandon the fade-out armed for the position being left.
                _masterGain.JumpTo(1f);
                _fadeOutArmed = false;
            }
        }
    }

    // Latest wins; the value only takes effect when Start runs.
    public void SetTransitionFadeIn(TimeSpan duration)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            // Negative durations are treated as no transition fade.
            _transitionFadeIn = duration > TimeSpan.Zero ? duration : TimeSpan.Zero;
        }
    }

    public void FadeOut(TimeSpan duration)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            // A zero fade silences at once without arming, so playback continues silently until
            // stopped.
            if (duration <= TimeSpan.Zero)
            {
                _masterGain.JumpTo(0f);
                return;
            }

            _masterGain.RampTo(0f, WaveFormat.SampleRate, duration.TotalSeconds);
            _fadeOutArmed = true;
        }
    }

    public void ChangeVolume(double gain, TimeSpan duration)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            // Example: gain 1.5 becomes 1 and -0.2 becomes 0.
            var target = (float)Math.Clamp(gain, 0.0, 1.0);
            if (duration > TimeSpan.Zero)
            {
                _volumeGain.RampTo(target, WaveFormat.SampleRate, duration.TotalSeconds);
            }
            else
            {
                _volumeGain.JumpTo(target);
            }
        }
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            // Example: fade-in 2s and transition 3s ramps from silence to full over 3s.
            var rise = _fadeIn > _transitionFadeIn ? _fadeIn : _transitionFadeIn;
            if (rise > TimeSpan.Zero)
            {
                _masterGain.JumpTo(0f);
                _masterGain.RampTo(1f, WaveFormat.SampleRate, rise.TotalSeconds);
            }
            else
            {
                _masterGain.JumpTo(1f);
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            _stopped = true;
            // Completing Ended lets the session's PlayAsync wait finish.
            _ended.TrySetResult();
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            if (!_stopped)
            {
                _paused = true;
            }
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (!_stopped)
            {
                _paused = false;
            }
        }
    }

    // While stopped or paused the whole buffer is filled with silence. Otherwise
    // whole output frames are rendered; once the file is exhausted the buffer is
    // cleared, zero is returned and Ended completes.
    public int Read(Span<float> buffer)
    {
        lock (_sync)
        {
            // Reporting a full buffer of silence keeps the device streaming rather than treating
            // the source as finished.
            if (_stopped || _paused)
            {
                buffer.Clear();
                return buffer.Length;
            }

            if (buffer.Length == 0)
            {
                return 0;
            }

            // A trailing partial frame is not counted: 1023 samples into stereo gives 511 frames
            // and a return of 1022.
            var frames = buffer.Length / _outputChannels;
            if (frames == 0)
            {
                return 0;
            }

            var scratchSamples = frames * _sourceChannels;
            if (_scratch.Length < scratchSamples)
            {
                _scratch = new float[scratchSamples];
            }

            // Example: 512 output frames from a 6-channel source read 3072 scratch samples.
            var read = _file.Read(_scratch.AsSpan(0, scratchSamples));
            if (read <= 0)
            {
                buffer.Clear();
                if (!_endedNaturally)
                {
                    _endedNaturally = true;
                    _ended.TrySetResult();
                }
                return 0;
            }

            // A short read renders only the frames decoded, yet the full block is reported, so the
            // rest of the block is silence from the Clear above.
            var sourceFrames = read / _sourceChannels;
            MaybeArmFadeOut();

            buffer.Clear();
            RenderFrames(sourceFrames, buffer);
            return frames * _outputChannels;
        }
    }

    // Arms the cue's own fade-out once the read position is within the
    // fade-out length of the out point, ahead of rendering so this block
    // already follows the ramp.
    private void MaybeArmFadeOut()
    {
        if (_fadeOutArmed || _loop || _fadeOut <= TimeSpan.Zero)
        {
            return;
        }

        // Measured after this block's read; with endAt 30s, fade-out 2s and current time 28.5s the
        // ramp runs over 1.5s.
        var remaining = _endAt - _file.CurrentTime;
        if (remaining > _fadeOut)
        {
            return;
        }

        // Kept non-negative when the current time has already passed the out point.
        var seconds = Math.Max(0.0, remaining.TotalSeconds);
        _masterGain.RampTo(0f, WaveFormat.SampleRate, seconds);
        _fadeOutArmed = true;
    }

    private void RenderFrames(int frames, Span<float> output)
    {
        for (var frame = 0; frame < frames; frame++)
        {
            // Both ramps advance once per frame, even on frames skipped for zero gain, so fade
            // timing follows frames played.
            var gain = _masterGain.Next() * _volumeGain.Next();
            if (gain == 0f)
            {
                continue;
            }
            var sourceBase = frame * _sourceChannels;
            var outputBase = frame * _outputChannels;
            foreach (var route in _routes)
            {
                var routeGain = gain * (float)route.Gain;
                if (routeGain == 0f)
                {
                    continue;
                }

                for (var offset = 0; offset < route.SourceChannelCount; offset++)
                {
                    // Added rather than assigned, so routes sharing a destination channel mix
                    // together.
                    output[outputBase + route.DestinationChannelStart + offset] +=
                        _scratch[sourceBase + route.SourceChannelStart + offset] * routeGain;
                }
            }
        }
    }

    /// <summary>
    /// Done under the lock so Read never uses the reader while it is being disposed; afterwards
    /// _stopped makes Read return silence.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _stopped = true;
            _file.Dispose();
            _ended.TrySetResult();
        }
    }
}
