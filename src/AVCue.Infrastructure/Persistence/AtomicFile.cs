using System.Text;

namespace AVCue.Infrastructure.Persistence;

/// <summary>Writes a file through a sibling temporary file, so a failed write leaves the original untouched.</summary>
internal static class AtomicFile
{
    /// <summary>Writes UTF-8 text without a BOM. The temp file is removed if anything fails midway.</summary>
    /// <exception cref="IOException">The file could not be written.</exception>
    public static void WriteAllText(string path, string text)
    {
        // The temp file sits beside the target, so the move stays in one folder and replaces the
        // target in one step instead of copying into it.
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // This also runs after a successful save, when the move has already taken the temp
            // file away.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (Exception) { /* The original file is untouched either way. */ }
            }
        }
    }
}
