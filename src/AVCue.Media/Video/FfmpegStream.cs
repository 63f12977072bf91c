using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace AVCue.Media.Video;

/// <summary>
/// One opened and decoder-open FFmpeg stream: a demuxer, its best audio or video
/// stream, and the codec context that decodes it.
/// </summary>
/// <remarks>
/// The audio reader and the video decoder share this open/probe/seek sequence,
/// so both make the same stream choice, apply the same duration rules and seek
/// to the same target.
/// </remarks>
internal sealed class FfmpegStream : IDisposable
{
    private unsafe AVFormatContext* _format;
    private unsafe AVCodecContext* _codec;

    private FfmpegStream()
    {
    }

    public int StreamIndex { get; private set; }

    public unsafe AVStream* Stream { get; private set; }

    public unsafe AVCodecContext* Codec => _codec;

    public unsafe AVFormatContext* Format => _format;

    public unsafe int ChannelCount => _codec->ch_layout.nb_channels;

    public unsafe int SampleRate => _codec->sample_rate;

    /// <summary>The coded picture size. Orientation is taken from the container.</summary>
    public unsafe int Width => _codec->width;

    public unsafe int Height => _codec->height;

    /// <summary>
    /// Clockwise rotation in degrees recorded for the picture: how it is meant
    /// to be shown, whatever the coded frame holds.
    /// </summary>
    public int Rotation { get; private set; }

    /// <summary>The pixel format the codec decodes into.</summary>
    public unsafe AVPixelFormat PixelFormat => _codec->pix_fmt;

    /// <summary>The stream's presentation time base.</summary>
    public AVRational TimeBase { get; private set; }

    public long StartPts { get; private set; }

    public TimeSpan Duration { get; private set; }

    /// <summary>
    /// Opens the file, picks the best stream of the requested kind, allocates its
    /// decoder and opens it. The caller still draws packets, frames and hardware
    /// contexts from the pointers exposed here; nothing FFmpeg-specific is
    /// abstracted away.
    /// </summary>
    public static unsafe FfmpegStream Open(string path, AVMediaType type)
    {
        FfmpegRuntime.Initialize();

        var stream = new FfmpegStream();

        try
        {
            AVFormatContext* format = null;
            FfmpegError.ThrowIfNegative(
                ffmpeg.avformat_open_input(&format, path, null, null),
                $"Opening '{Path.GetFileName(path)}'");
            // Stored at once so Dispose closes the input if any later step throws.
            stream._format = format;

            FfmpegError.ThrowIfNegative(
                ffmpeg.avformat_find_stream_info(format, null),
                $"Reading stream information from '{Path.GetFileName(path)}'");

            // -1 for the wanted and related stream lets FFmpeg pick the best stream on its own.
            int index = ffmpeg.av_find_best_stream(format, type, -1, -1, null, 0);

            if (index < 0)
                throw new InvalidOperationException($"'{Path.GetFileName(path)}' has no {Describe(type)} track.");

            stream.StreamIndex = index;
            stream.Stream = format->streams[index];
            stream.TimeBase = stream.Stream->time_base;
            // A missing start time counts as zero, so ToTime and Seek then work from raw
            // timestamps.
            stream.StartPts = stream.Stream->start_time == ffmpeg.AV_NOPTS_VALUE ? 0 : stream.Stream->start_time;
            // Zero when neither the stream nor the container reports a duration. The readers then
            // ignore any requested start.
            stream.Duration = ReadDuration(format, stream.Stream);
            stream.Rotation = ReadRotation(stream.Stream);

            AVCodec* decoder = ffmpeg.avcodec_find_decoder(stream.Stream->codecpar->codec_id);

            if (decoder is null)
            {
                throw new InvalidOperationException(
                    $"No decoder is available for {Describe(type)} in '{Path.GetFileName(path)}' " +
                    $"(codec id {(int)stream.Stream->codecpar->codec_id}).");
            }

            stream._codec = ffmpeg.avcodec_alloc_context3(decoder);

            if (stream._codec is null)
                throw new OutOfMemoryException("FFmpeg could not allocate a decoder.");

            // Parameters must be copied before avcodec_open2 so the decoder opens with the
            // stream's format, layout and extradata.
            FfmpegError.ThrowIfNegative(
                ffmpeg.avcodec_parameters_to_context(stream._codec, stream.Stream->codecpar),
                "Copying codec parameters");

            FfmpegError.ThrowIfNegative(
                ffmpeg.avcodec_open2(stream._codec, decoder, null),
                $"Opening the {Describe(type)} decoder");

            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// True when the file holds at least one stream of the requested kind. The
    /// file is probed without opening a decoder.
    /// </summary>
    public static unsafe bool HasStream(string path, AVMediaType type)
    {
        FfmpegRuntime.Initialize();

        AVFormatContext* format = null;

        try
        {
            // Any probe failure reads as "no such stream" rather than an exception.
            if (ffmpeg.avformat_open_input(&format, path, null, null) < 0)
                return false;

            if (ffmpeg.avformat_find_stream_info(format, null) < 0)
                return false;

            return ffmpeg.av_find_best_stream(format, type, -1, -1, null, 0) >= 0;
        }
        finally
        {
            if (format is not null)
                ffmpeg.avformat_close_input(&format);
        }
    }

    /// <summary>
    /// Reads the next packet of the chosen stream, dropping packets of other
    /// streams. Returns 0 on success or the negative FFmpeg error.
    /// </summary>
    public unsafe int ReadPacket(AVPacket* packet)
    {
        while (true)
        {
            int read = ffmpeg.av_read_frame(_format, packet);

            if (read < 0)
                return read;

            if (packet->stream_index == StreamIndex)
                return 0;

            // Packets of other streams are released here; otherwise each one would leak its
            // buffer.
            ffmpeg.av_packet_unref(packet);
        }
    }

    public unsafe void Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
            position = TimeSpan.Zero;

        // Rescaled through microseconds into the stream time base. Example: 2.5 s is 2,500,000 µs,
        // which in a 1/90000 time base is 225000, and StartPts is then added.
        long target = ffmpeg.av_rescale_q(
            (long)(position.TotalSeconds * 1_000_000),
            new AVRational { num = 1, den = 1_000_000 },
            TimeBase);

        long timestamp = StartPts + target;

        // Backwards to the nearest preceding keyframe, then the decoder's
        // buffered state is flushed.
        FfmpegError.ThrowIfNegative(
            ffmpeg.av_seek_frame(_format, StreamIndex, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD),
            "Seeking");

        // Without the flush, frames decoded before the seek would come out after it.
        ffmpeg.avcodec_flush_buffers(_codec);
    }

    /// <summary>Converts a presentation timestamp to elapsed time from the stream start.</summary>
    public TimeSpan ToTime(long pts)
    {
        if (pts == ffmpeg.AV_NOPTS_VALUE)
            return TimeSpan.Zero;

        double seconds = (pts - StartPts) * ffmpeg.av_q2d(TimeBase);
        // Timestamps before StartPts clamp to zero rather than going negative.
        return seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
    }

    private static unsafe TimeSpan ReadDuration(AVFormatContext* format, AVStream* stream)
    {
        if (stream->duration != ffmpeg.AV_NOPTS_VALUE && stream->duration > 0)
            return TimeSpan.FromSeconds(stream->duration * ffmpeg.av_q2d(stream->time_base));

        // The container duration is in AV_TIME_BASE units, unlike the stream's own time base.
        if (format->duration != ffmpeg.AV_NOPTS_VALUE && format->duration > 0)
            return TimeSpan.FromSeconds(format->duration / (double)ffmpeg.AV_TIME_BASE);

        return TimeSpan.Zero;
    }

    private static unsafe int ReadRotation(AVStream* stream)
    {
        AVCodecParameters* codec = stream->codecpar;

        for (int index = 0; index < codec->nb_coded_side_data; index++)
        {
            AVPacketSideData sideData = codec->coded_side_data[index];

            // A display matrix is nine 32-bit integers (36 bytes). Shorter entries are skipped.
            if (sideData.type != AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX || sideData.size < 3 * 3 * 4)
                continue;

            var raw = new int_array9();
            int* values = (int*)&raw;

            // Copied into the int_array9 that av_display_rotation_get takes by reference.
            for (int element = 0; element < 9; element++)
                values[element] = Marshal.ReadInt32((nint)sideData.data, element * sizeof(int));

            double degrees = ffmpeg.av_display_rotation_get(ref raw);
            int quarters = (int)Math.Round(degrees / 90.0);
            // Negates the returned angle into quarter turns, with the extra +4 keeping negative
            // remainders in 0..3. Examples: -90 gives 90, 90 gives 270, 180 gives 180.
            return ((4 - quarters % 4) % 4 + 4) % 4 * 90;
        }

        return 0;
    }

    private static string Describe(AVMediaType type) =>
        type == AVMediaType.AVMEDIA_TYPE_VIDEO ? "video" : "audio";

    public unsafe void Dispose()
    {
        // The codec context is freed before the format context it was opened from.
        if (_codec is not null)
        {
            AVCodecContext* codec = _codec;
            ffmpeg.avcodec_free_context(&codec);
            _codec = null;
        }

        if (_format is not null)
        {
            AVFormatContext* format = _format;
            ffmpeg.avformat_close_input(&format);
            _format = null;
        }

        Stream = null;
    }
}
