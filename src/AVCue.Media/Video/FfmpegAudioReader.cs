using FFmpeg.AutoGen;
using NAudio.Wave;

namespace AVCue.Media.Video;

/// <summary>
/// An <see cref="ISampleProvider"/> over one file's audio, decoded and converted
/// by FFmpeg.
/// </summary>
/// <remarks>
/// The mixer pulls whatever count it likes, so this reader presents float
/// samples at the requested rate with the source channel count and buffers the
/// converter's arbitrary output across reads.
/// </remarks>
internal sealed partial class FfmpegAudioReader : ISampleProvider, IDisposable
{
    private readonly FfmpegStream _stream;
    private readonly bool _loop;
    private readonly TimeSpan _startAt;
    private readonly TimeSpan? _endAt;
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly int _outputChannels;
    private unsafe AVFrame* _frame;
    private unsafe AVPacket* _packet;
    private unsafe SwrContext* _resampler;
    private float[] _pending = [];
    private int _pendingStart;
    private int _pendingCount;
    private TimeSpan _discardUntil;
    private TimeSpan _position;
    private bool _draining;
    private bool _finished;
    private bool _disposed;

    public unsafe FfmpegAudioReader(
        string filePath,
        int sampleRate,
        bool loop,
        TimeSpan startAt,
        TimeSpan? endAt = null)
    {
        _stream = FfmpegStream.Open(filePath, AVMediaType.AVMEDIA_TYPE_AUDIO);
        _loop = loop;
        // A start that is negative, zero or not before Duration falls back to zero. When Duration
        // is unknown (zero), any start is dropped.
        _startAt = startAt > TimeSpan.Zero && startAt < _stream.Duration ? startAt : TimeSpan.Zero;

        // An end is kept only if it lies strictly between the start and Duration; otherwise null
        // means play to the end of the file.
        _endAt = endAt is { } requestedEnd && requestedEnd > _startAt && requestedEnd < _stream.Duration
            ? requestedEnd
            : null;

        _position = _startAt;
        _discardUntil = _startAt;
        _channels = _stream.Codec->ch_layout.nb_channels;

        if (_channels <= 0)
        {
            // Disposed here because the try below has not been entered yet.
            _stream.Dispose();
            throw new InvalidOperationException(
                $"'{Path.GetFileName(filePath)}' does not report an audio channel layout.");
        }

        _sampleRate = sampleRate;
        // The converter is never asked for a different channel count: a 5.1
        // source reaches the mixer as 5.1, and whatever speaker layout the
        // output device is driven in is the mixer's concern.
        _outputChannels = _channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, _channels);

        try
        {
            _frame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();

            if (_frame is null || _packet is null)
                throw new OutOfMemoryException("FFmpeg could not allocate audio decode buffers.");

            CreateResampler(_stream.Codec);

            if (_startAt > TimeSpan.Zero)
                _stream.Seek(_startAt);
        }
        catch
        {
            // Dispose null-checks each pointer, so it copes with a partly built reader.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Interleaved float samples at the requested rate and the source channel
    /// count.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    public TimeSpan Duration => _stream.Duration;

    /// <summary>The audible position, bounded by the stream's trims and loop.</summary>
    public TimeSpan CurrentTime => _position;

    /// <summary>
    /// Repositions the stream. Buffered samples and decoder state are discarded.
    /// </summary>
    public void Seek(TimeSpan position)
    {
        if (_disposed)
            return;

        TimeSpan clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position;

        if (_endAt is { } end && clamped > end)
            clamped = end;

        _stream.Seek(clamped);
        // Seek drops the buffer's capacity as well as its contents; Restart keeps the array.
        _pending = [];
        _pendingStart = 0;
        _pendingCount = 0;
        _discardUntil = clamped;
        _position = clamped;
        _draining = false;
        _finished = false;
        ResetResampler();
    }

    /// <summary>
    /// Drops buffered converter state. The format never changes within one
    /// stream, so <c>swr_close</c> followed by <c>swr_init</c> is a complete
    /// flush rather than a rebuild.
    /// </summary>
    private unsafe void ResetResampler()
    {
        if (_resampler is null)
            return;

        ffmpeg.swr_close(_resampler);
        FfmpegError.ThrowIfNegative(ffmpeg.swr_init(_resampler), "Resetting the audio resampler");
    }

    /// <summary>
    /// Fills a buffer with interleaved float samples, returning the number
    /// produced. Returns fewer than requested only at the end of the stream, the
    /// trim range, or when the stream is finished.
    /// </summary>
    public int Read(Span<float> buffer)
    {
        if (_disposed)
            return 0;

        if (buffer.Length == 0)
            return 0;

        // Already at the trim end from an earlier read: either finish or wrap to the start before
        // filling.
        if (_endAt is { } end && _position >= end)
        {
            if (!_loop)
            {
                _finished = true;
                return 0;
            }

            Restart();
        }

        // Whole frames only: a partial interleave would shift every later
        // channel onto the wrong speaker for the rest of playback.
        int wanted = buffer.Length - buffer.Length % _outputChannels;

        if (wanted == 0)
            return 0;

        // Stopping exactly at the trim end is what makes a trimmed scene end as
        // scheduled; without it the audio would run one device buffer past the
        // requested end.
        if (_endAt is { } capEnd)
        {
            TimeSpan remaining = capEnd - _position;

            // A read can land exactly on the end, leaving nothing to play.
            if (remaining <= TimeSpan.Zero)
            {
                if (!_loop)
                {
                    _finished = true;
                    return 0;
                }

                Restart();
                remaining = capEnd - _position;
            }

            // Floored so a read never runs past the end. Example: 0.01 s left at 48000 Hz stereo
            // allows 480 × 2 = 960 floats.
            long allowed = (long)Math.Floor(remaining.TotalSeconds * _sampleRate) * _outputChannels;

            if (allowed < wanted)
                wanted = (int)Math.Max(0, allowed);

            wanted -= wanted % _outputChannels;

            if (wanted == 0)
                return 0;
        }

        int produced = 0;

        while (produced < wanted)
        {
            if (_pendingCount == 0)
            {
                // The buffer is empty, so its live region restarts at the front.
                _pendingStart = 0;
                _pendingCount = 0;

                if (!FillPending())
                {
                    // A short read returns what was gathered; the next call reports the end.
                    if (produced != 0)
                        break;

                    return 0;
                }
            }

            int take = Math.Min(wanted - produced, _pendingCount);
            _pending.AsSpan(_pendingStart, take).CopyTo(buffer.Slice(produced));
            _pendingStart += take;
            _pendingCount -= take;
            produced += take;
        }

        // wanted and every appended count are multiples of the channel count, so this division is
        // exact. Example: 960 floats in stereo at 48000 Hz advance 10 ms.
        _position += TimeSpan.FromSeconds(produced / _outputChannels / (double)_sampleRate);
        return produced;
    }

    /// <summary>
    /// Decodes and converts frames until the pending buffer holds samples. False
    /// only when the stream can produce nothing more — end of file without a loop.
    /// </summary>
    private unsafe bool FillPending()
    {
        while (true)
        {
            int receive = ffmpeg.avcodec_receive_frame(_stream.Codec, _frame);

            if (receive == 0)
            {
                ResampleFrame(_frame);
                ffmpeg.av_frame_unref(_frame);

                // A frame that lies wholly before the discard target adds nothing, so decoding
                // continues.
                if (_pendingCount > 0)
                    return true;

                continue;
            }

            // End of file from receive means the decoder has been fully drained. EAGAIN means it
            // needs another packet.
            if (FfmpegError.IsEndOfFile(receive))
                _draining = true;
            else if (!FfmpegError.IsAgain(receive))
                FfmpegError.ThrowIfNegative(receive, "Decoding audio");

            if (_draining)
            {
                // The converter still holds delayed samples; they are played before looping or
                // finishing.
                if (DrainResampler())
                    return true;

                if (_loop)
                {
                    Restart();
                    continue;
                }

                _finished = true;
                return false;
            }

            int read = _stream.ReadPacket(_packet);

            if (read < 0)
            {
                if (FfmpegError.IsEndOfFile(read))
                {
                    // A null packet switches the decoder into drain mode. It then returns its
                    // remaining frames and finally end of file.
                    ffmpeg.avcodec_send_packet(_stream.Codec, null);
                    _draining = true;
                    continue;
                }

                FfmpegError.ThrowIfNegative(read, "Reading audio");
            }

            int send = ffmpeg.avcodec_send_packet(_stream.Codec, _packet);
            ffmpeg.av_packet_unref(_packet);

            // Anything but end-of-file on send is a real failure; EAGAIN means
            // the codec still has frames waiting, which is the next loop's job.
            if (send < 0 && !FfmpegError.IsAgain(send) && !FfmpegError.IsEndOfFile(send))
                FfmpegError.ThrowIfNegative(send, "Decoding audio");
        }
    }

    private void Restart()
    {
        _stream.Seek(_startAt);
        _pendingStart = 0;
        _pendingCount = 0;
        _discardUntil = _startAt;
        _position = _startAt;
        _draining = false;
        _finished = false;
        ResetResampler();
    }

    private void Append(float[] source, int count)
    {
        if (count <= 0)
            return;

        // Compact before growing: the live region restarts at the front as soon
        // as the last read drains it.
        if (_pendingStart + _pendingCount == _pending.Length && _pendingStart > 0)
        {
            Array.Copy(_pending, _pendingStart, _pending, 0, _pendingCount);
            _pendingStart = 0;
        }

        int needed = _pendingStart + _pendingCount + count;

        if (needed > _pending.Length)
            Array.Resize(ref _pending, Math.Max(needed, _pending.Length * 2));

        Array.Copy(source, 0, _pending, _pendingStart + _pendingCount, count);
        _pendingCount += count;
    }

    public unsafe void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // The converter, packet and frame are freed before the stream, which owns the codec
        // context.
        if (_resampler is not null)
        {
            SwrContext* resampler = _resampler;
            ffmpeg.swr_free(&resampler);
            _resampler = null;
        }

        if (_packet is not null)
        {
            AVPacket* packet = _packet;
            ffmpeg.av_packet_free(&packet);
            _packet = null;
        }

        if (_frame is not null)
        {
            AVFrame* frame = _frame;
            ffmpeg.av_frame_free(&frame);
            _frame = null;
        }

        _stream.Dispose();
    }

    /// <summary>True once the stream has played through and will not produce more.</summary>
    public bool IsFinished => _finished;
}
