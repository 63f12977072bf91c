namespace AVCue.Core.Video;

/// <summary>
/// A decoded 32bpp frame on its way to a display. <see cref="Pixels"/> holds four bytes
/// per pixel, <c>Width * 4</c> bytes per row.
/// </summary>
public sealed record VideoFrame(byte[] Pixels, int Width, int Height, TimeSpan Timestamp, int Rotation = 0)
{
    /// <summary>The byte length the converter fills, or the presenter expects.</summary>
    public int ByteCount => Width * Height * 4;

    /// <summary>
    /// Width the displayed picture has after <see cref="Rotation"/>: a quarter turn swaps
    /// width and height.
    /// </summary>
    public int DisplayWidth => Rotation is 90 or 270 ? Height : Width;

    /// <summary>
    /// Example: a 1920x1080 frame at Rotation 90 shows 1080 wide and 1920 high. Any other rotation
    /// value keeps the stored size.
    /// </summary>
    public int DisplayHeight => Rotation is 90 or 270 ? Width : Height;
}
