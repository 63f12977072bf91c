/*
 * Decodes one video stream into BGRA frames on a background task and hands them over through a
 * bounded queue, so decoding runs ahead of playback by at most twelve frames. The constructor
 * opens the stream, works out the start and end window, allocates the FFmpeg frames, packet and
 * scaler, and seeks to the start. Start launches Run, which calls DecodeOne repeatedly; DecodeOne
 * hands each decoded frame to Emit, which checks the window, stamps a time and copies the pixels.
 * Seek cancels and waits for the worker, empties the queue, resets the per-pass state and starts a
 * new worker on the same queue. Dispose stops the worker before freeing the native objects it
 * uses.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using AVCue.Core.Video;
using FFmpeg.AutoGen;

namespace AVCue.Media.Video;

/// <summary>
/// A background worker owns the FFmpeg context. It decodes only as far as the bounded queue asks.
/// UI and audio code treat decoded frames as ordinary producer-consumer data.
/// </summary>
internal sealed unsafe class FfmpegVideoDecoder : IDisposable
{
    /// <summary>
    /// Adding to the collection blocks once this many frames are waiting, which is what throttles
    /// the decoder.
    /// </summary>
    private const int QueueDepth = 12;
    private readonly FfmpegStream _stream;
    /// <summary>
    /// _decoded receives codec output and is unreferenced after every Emit; _converted is one
    /// reused BGRA buffer the scaler writes into.
    /// </summary>
    private AVFrame* _decoded;
    private AVFrame* _converted;
    private AVPacket* _packet;
    private SwsContext* _scaler;
    private readonly bool _loop;
    private readonly TimeSpan _startAt;
    private readonly TimeSpan _endAt;
    private readonly TimeSpan _frameDuration;
    private readonly BlockingCollection<VideoFrame> _frames =
        new(new ConcurrentQueue<VideoFrame>(), QueueDepth);
    private readonly object _seekSync = new();
    private Task? _worker;
    private CancellationTokenSource? _workerCts;
    /// <summary>
    /// Length of one pass, added to the loop offset each time the clip wraps; zero when the end is
    /// unknown, so later passes rely on the monotonic guard in Emit.
    /// </summary>
    private TimeSpan _playable;
    /// <summary>
    /// Starts one tick below zero so the first frame, even at time zero, counts as newer.
    /// </summary>
    private TimeSpan _lastTimestamp = TimeSpan.FromTicks(-1);
    private TimeSpan _loopOffset;
    /// <summary>
    /// Frames whose display interval ends at or before this time are dropped, since a seek can land
    /// on an earlier keyframe.
    /// </summary>
    private TimeSpan _discardUntil;
    /// <summary>
    /// Set once the flush packet has been sent; after that, a decoder that still asks for input
    /// means the pass is over.
    /// </summary>
    private bool _draining;
    private bool _disposed;

    public FfmpegVideoDecoder(string filePath, bool loop, TimeSpan startAt, TimeSpan? endAt = null)
    {
        FfmpegRuntime.Initialize();
        _stream = FfmpegStream.Open(filePath, AVMediaType.AVMEDIA_TYPE_VIDEO);
        _loop = loop;
        // A negative start, a zero start, or one at or past the container duration becomes zero;
        // with an unknown (zero) duration every start becomes zero.
        _startAt = startAt > TimeSpan.Zero && startAt < _stream.Duration ? startAt : TimeSpan.Zero;
        _discardUntil = _startAt;
        var containerDuration = _stream.Duration;
        // Example: start 10 s, end 30 s gives _endAt 30 s and _playable 20 s; with no end and a 60
        // s file, _endAt is 60 s; with no end and no known duration, _endAt is MaxValue, which
        // turns off the end check.
        if (endAt is { } requestedEnd && requestedEnd > _startAt) _endAt = requestedEnd;
        else _endAt = containerDuration > _startAt ? containerDuration : TimeSpan.MaxValue;
        _playable = _endAt == TimeSpan.MaxValue ? TimeSpan.Zero : _endAt - _startAt;
        Width = _stream.Width;
        Height = _stream.Height;
        Duration = _stream.Duration;
        // This runs before the try block, so the stream is released here rather than through
        // Dispose.
        if (Width <= 0 || Height <= 0)
        {
            _stream.Dispose();
            throw new InvalidOperationException($"'{Path.GetFileName(filePath)}' does not report a usable video size.");
        }
        _frameDuration = ReadFrameDuration(_stream);
        Frames = _frames;
        try
        {
            _decoded = ffmpeg.av_frame_alloc();
            _converted = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();
            if (_decoded == null || _converted == null || _packet == null)
                throw new OutOfMemoryException("FFmpeg could not allocate video decode buffers.");
            // The converted frame keeps the source size and only changes pixel format;
            // av_frame_get_buffer may pad each row, which Emit allows for.
            _converted->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            _converted->width = Width;
            _converted->height = Height;
            FfmpegError.ThrowIfNegative(ffmpeg.av_frame_get_buffer(_converted, 0),
                "Allocating the video frame buffer");
            _scaler = ffmpeg.sws_getContext(Width, Height, _stream.PixelFormat,
                Width, Height, AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_BILINEAR, null, null, null);
            if (_scaler == null)
                throw new InvalidOperationException(
                    $"FFmpeg cannot convert the video in '{Path.GetFileName(filePath)}' to BGRA.");

            // _discardUntil already equals _startAt, so frames decoded from the keyframe before it
            // are dropped.
            if (_startAt > TimeSpan.Zero) _stream.Seek(_startAt);
        }
        catch
        {
            // Dispose null-checks each native object, so it can clean up after a partial
            // allocation.
            Dispose();
            throw;
        }
    }

    public BlockingCollection<VideoFrame> Frames { get; }
    public int Width { get; }
    public int Height { get; }
    public TimeSpan Duration { get; }
    public Exception? Failure { get; private set; }
    public bool CanSeek => !_disposed && !_frames.IsAddingCompleted;

    public void Start()
    {
        // Seek clears _worker before calling this, so the guard only rejects a second Start from
        // outside.
        if (_worker != null) throw new InvalidOperationException("The decoder is already running.");
        _workerCts = new CancellationTokenSource();
        _worker = Task.Run(() => Run(_workerCts.Token));
    }

    /// <summary>
    /// Move a paused video to one position.
    /// Queued frames may be stale, so restart the decoder and let the caller show the new one once.
    /// </summary>
    public bool Seek(TimeSpan position)
    {
        // The lock keeps concurrent seeks from interleaving; the worker itself never takes it.
        lock (_seekSync)
        {
            // A finished pass has closed the queue for good, so a new worker could add nothing.
            if (_disposed || _frames.IsAddingCompleted) return false;
            var target = position;
            if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            if (_stream.Duration > TimeSpan.Zero && target > _stream.Duration)
                target = _stream.Duration;

            // Cancelling wakes a worker blocked in Add on a full queue, and Run then exits without
            // completing the queue.
            _workerCts?.Cancel();
            try
            {
                // If the old worker has not stopped within one second, the seek returns false
                // before touching the stream that worker may still be reading.
                if (_worker != null && !_worker.Wait(TimeSpan.FromSeconds(1)))
                    return false;
            }
            catch (Exception) { }
            _workerCts?.Dispose();
            _workerCts = null;
            _worker = null;

            // Frames queued before the seek belong to the old position and are thrown away.
            while (_frames.TryTake(out _)) { }
            _stream.Seek(target);
            _discardUntil = target;
            _lastTimestamp = TimeSpan.FromTicks(-1);
            _loopOffset = TimeSpan.Zero;
            _draining = false;
            Start();
            return true;
        }
    }

    private void Run(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Keeps going after a queued frame or any step that did not end the pass; only an
                // ended pass reaches the loop logic.
                if (DecodeOne(token, out var endOfPass) || !endOfPass) continue;
                if (!_loop) break;
                // Example: with a 10 s to 30 s window, the second pass emits timestamps from 20 s
                // to 40 s.
                _loopOffset += _playable;
                _stream.Seek(_startAt);
                _discardUntil = _startAt;
                _draining = false;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Failure = ex; }
        finally
        {
            // Seek cancels the old worker and keeps using the same queue, so a cancelled worker
            // must not mark that queue as finished.
            if (!token.IsCancellationRequested) _frames.CompleteAdding();
        }
    }

    /// <summary>
    /// Performs one step of FFmpeg's send/receive cycle and returns true only when a frame was
    /// queued. It tries to receive first; on EAGAIN it reads and sends one packet; at end of file
    /// it sends a null packet to flush, and the following calls collect the remaining frames until
    /// EOF ends the pass.
    /// </summary>
    private bool DecodeOne(CancellationToken token, out bool endOfPass)
    {
        endOfPass = false;
        int receive = ffmpeg.avcodec_receive_frame(_stream.Codec, _decoded);
        if (receive == 0)
        {
            var stop = Emit(_decoded, token);
            ffmpeg.av_frame_unref(_decoded);
            if (stop)
            {
                endOfPass = true;
                return false;
            }
            return true;
        }
        if (FfmpegError.IsEndOfFile(receive))
        {
            endOfPass = true;
            return false;
        }
        if (!FfmpegError.IsAgain(receive))
            FfmpegError.ThrowIfNegative(receive, "Decoding video");
        if (_draining)
        {
            endOfPass = true;
            return false;
        }
        int read = _stream.ReadPacket(_packet);
        if (read < 0)
        {
            if (!FfmpegError.IsEndOfFile(read))
                FfmpegError.ThrowIfNegative(read, "Reading video");
            ffmpeg.avcodec_send_packet(_stream.Codec, null);
            _draining = true;
            return false;
        }
        int send = ffmpeg.avcodec_send_packet(_stream.Codec, _packet);
        // Releases the packet's data so the next ReadPacket can reuse the same packet.
        ffmpeg.av_packet_unref(_packet);
        if (send < 0 && !FfmpegError.IsAgain(send) && !FfmpegError.IsEndOfFile(send))
            FfmpegError.ThrowIfNegative(send, "Decoding video");
        return false;
    }

    /// <summary>True when the requested cue window has ended and the current pass should stop.</summary>
    private bool Emit(AVFrame* frame, CancellationToken token)
    {
        // Example: start 10 s at 25 fps, a frame at 9.96 s ends at 10.00 s and is dropped, while
        // the frame at 10.00 s is kept with relative time zero.
        var source = _stream.ToTime(frame->best_effort_timestamp);
        if (source + _frameDuration <= _discardUntil) return false; // before the start point
        // A frame at or past the end is not queued; returning true ends the pass.
        if (_endAt != TimeSpan.MaxValue && source >= _endAt) return true; // past end point
        var relative = source - _startAt;
        if (relative < TimeSpan.Zero) relative = TimeSpan.Zero;
        var timestamp = TimeSpan.FromSeconds(Math.Max(0, relative.TotalSeconds)) + _loopOffset;
        // Example: last stamp 1.000 s, step 40 ms, new stamp 0.980 s becomes 1.040 s, so
        // timestamps only ever rise.
        if (timestamp <= _lastTimestamp) timestamp = _lastTimestamp + _frameDuration;
        _lastTimestamp = timestamp;
        FfmpegError.ThrowIfNegative(ffmpeg.sws_scale_frame(_scaler, _converted, frame),
            "Converting video to BGRA");

        // linesize can be wider than Width * 4, so rows are copied one at a time into a tightly
        // packed array.
        int stride = _converted->linesize[0];
        int tightStride = Width * 4;
        // A fresh array per frame means queued frames never share the reused _converted buffer.
        var bytes = new byte[tightStride * Height];
        fixed (byte* destination = bytes)
        {
            byte* pixels = _converted->data[0];
            for (int row = 0; row < Height; row++)
                Buffer.MemoryCopy(pixels + row * stride, destination + row * tightStride,
                    tightStride, tightStride);
        }
        // Blocks while the queue is full; cancelling the token throws and ends Run.
        _frames.Add(new VideoFrame(bytes, Width, Height, timestamp, _stream.Rotation), token);
        return false;
    }

    private static TimeSpan ReadFrameDuration(FfmpegStream stream)
    {
        // Prefer the declared nominal rate so a clip with VFR timing noise still steps evenly at the
        // same pace it was authored at. Fall back to 25 fps when no rate is declared.
        var fps = ffmpeg.av_q2d(stream.Stream->avg_frame_rate);
        if (fps <= 0) fps = ffmpeg.av_q2d(stream.Stream->r_frame_rate);
        if (fps <= 0) fps = 25.0;
        // Example: a declared 30000/1001 rate gives about 33.37 ms per frame.
        return TimeSpan.FromSeconds(1.0 / fps);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _workerCts?.Cancel();
        try { _worker?.Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
        _workerCts?.Dispose();
        _workerCts = null;
        _worker = null;

        // The worker has been stopped above, so no Add can race with completing and disposing the
        // queue, and the native objects below are no longer in use.
        _frames.CompleteAdding();
        _frames.Dispose();
        if (_scaler != null) { ffmpeg.sws_freeContext(_scaler); _scaler = null; }
        if (_packet != null) { var p = _packet; ffmpeg.av_packet_free(&p); _packet = null; }
        if (_converted != null) { var f = _converted; ffmpeg.av_frame_free(&f); _converted = null; }
        if (_decoded != null) { var f = _decoded; ffmpeg.av_frame_free(&f); _decoded = null; }
        _stream.Dispose();
    }
}
