using FFmpeg.AutoGen;

namespace AVCue.Media.Video;

/// <summary>
/// The converter half of <see cref="FfmpegAudioReader"/>: decoded frames in,
/// packed float samples at the requested rate out.
/// </summary>
internal sealed partial class FfmpegAudioReader
{
    private float[] _converted = [];

    /// <summary>
    /// Builds the converter into packed float at the requested rate. Input and
    /// output share the source layout, so channels pass through without a remix.
    /// </summary>
    private unsafe void CreateResampler(AVCodecContext* codec)
    {
        SwrContext* resampler = null;
        int result = ffmpeg.swr_alloc_set_opts2(
            &resampler,
            &codec->ch_layout,
            AVSampleFormat.AV_SAMPLE_FMT_FLT,
            _sampleRate,
            &codec->ch_layout,
            codec->sample_fmt,
            codec->sample_rate,
            0,
            null);
        // Stored before either check so that, if configuring or opening fails, Dispose (reached
        // through the constructor's catch) still frees the allocated context.
        _resampler = resampler;

        FfmpegError.ThrowIfNegative(result, "Configuring the audio resampler");
        FfmpegError.ThrowIfNegative(ffmpeg.swr_init(_resampler), "Opening the audio resampler");
    }

    /// <summary>
    /// Converts one decoded frame and appends it to the pending samples, less
    /// whatever lies before the seek or loop target. A frame without a
    /// timestamp counts as reached.
    /// </summary>
    private unsafe void ResampleFrame(AVFrame* frame)
    {
        int converted = Convert(frame->extended_data, frame->nb_samples);
        int skip = 0;

        if (frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
        {
            // How far this frame starts before the target. Example: target 10.000 s, frame at
            // 9.980 s, 48000 Hz gives 0.02 × 48000 = 960 samples per channel to skip, capped at
            // the frame's length.
            TimeSpan early = _discardUntil - _stream.ToTime(frame->best_effort_timestamp);

            if (early > TimeSpan.Zero)
                skip = (int)Math.Min(converted, Math.Round(early.TotalSeconds * _sampleRate));
        }

        // Moves the kept tail to the front, because Append always copies from index 0.
        if (skip > 0)
            Array.Copy(_converted, skip * _outputChannels, _converted, 0, (converted - skip) * _outputChannels);

        Append(_converted, (converted - skip) * _outputChannels);
    }

    /// <summary>
    /// Flushes the samples the converter still holds at the end of a pass.
    /// False once it is empty, after resetting it for the next loop pass.
    /// </summary>
    private unsafe bool DrainResampler()
    {
        // A null input with zero samples makes swr_convert flush the samples it still holds.
        int converted = Convert(null, 0);

        if (converted > 0)
        {
            Append(_converted, converted * _outputChannels);
            return true;
        }

        ResetResampler();
        return false;
    }

    /// <summary>Runs the converter into the reused buffer, returning the samples per channel produced.</summary>
    private unsafe int Convert(byte** input, int inputSamples)
    {
        int capacity = ffmpeg.swr_get_out_samples(_resampler, inputSamples);
        FfmpegError.ThrowIfNegative(capacity, "Sizing the resampled audio");

        if (capacity == 0)
            return 0;

        // capacity counts samples per channel, but the buffer is interleaved. The buffer only ever
        // grows.
        if (_converted.Length < capacity * _outputChannels)
            _converted = new float[capacity * _outputChannels];

        fixed (float* samples = _converted)
        {
            byte* output = (byte*)samples;
            int converted = ffmpeg.swr_convert(_resampler, &output, capacity, input, inputSamples);
            FfmpegError.ThrowIfNegative(converted, "Resampling audio");
            return converted;
        }
    }
}
