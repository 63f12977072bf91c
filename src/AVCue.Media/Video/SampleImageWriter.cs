/*
 * Writes a 320×180 24-bit uncompressed BMP into an AVCue folder under the temp directory and
 * returns its path, reusing the file if it already exists. Write fills the 54-byte header with
 * little-endian fields, then writes pixel rows from bottom to top.
 */
using System.Buffers.Binary;

namespace AVCue.Media.Video;

/// <summary>
/// Writes a dependency-free 24-bit BMP test image.
/// Horizontal, vertical and diagonal ramps in separate channels make orientation and channel order
/// visible even on the first, deliberately uncalibrated run.
/// </summary>
public static class SampleImageWriter
{
    private const int Width = 320;
    private const int Height = 180;

    public static string EnsureDemoImage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "AVCue");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"demo-image-{Width}x{Height}.bmp");
        // An existing file is returned without checking its contents.
        if (File.Exists(path)) return path;
        Write(path);
        return path;
    }

    private static void Write(string path)
    {
        int pixelBytes = Width * 3;
        // Rows must fill a multiple of four bytes; 320 * 3 = 960 needs none, while a width of 321
        // would give 963 bytes plus 1 padding byte.
        int padding = (4 - pixelBytes % 4) % 4;
        int stride = pixelBytes + padding;
        int imageBytes = stride * Height;
        // Here 54 + 960 * 180 = 172854 bytes.
        int fileBytes = 54 + imageBytes;
        var header = new byte[54];
        header[0] = (byte)'B'; header[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(2, 4), fileBytes);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(10, 4), 54);
        // 40 is the size of the info header; 26 and 28 hold one plane and 24 bits per pixel, and
        // 38 and 42 the two resolution fields.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(14, 4), 40);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(18, 4), Width);
        // A positive height marks the rows as stored bottom-up, which is why the loop starts at
        // Height - 1.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(22, 4), Height);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(26, 2), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(28, 2), 24);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(34, 4), imageBytes);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(38, 4), 2835);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(42, 4), 2835);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        stream.Write(header);
        var row = new byte[stride];
        for (int y = Height - 1; y >= 0; y--)
        {
            Array.Clear(row);
            for (int x = 0; x < Width; x++)
            {
                int p = x * 3;
                // BMP stores each pixel as blue, green, red, so blue rises with x, green with y
                // and red along the diagonal; e.g. x = 160 gives blue 127.
                row[p] = (byte)(x * 255 / Width);
                row[p + 1] = (byte)(y * 255 / Height);
                row[p + 2] = (byte)((x + y) * 255 / (Width + Height));
            }
            stream.Write(row);
        }
    }
}
