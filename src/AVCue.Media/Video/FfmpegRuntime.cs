using FFmpeg.AutoGen;

namespace AVCue.Media.Video;

/// <summary>
/// Locates and loads the FFmpeg shared libraries the video and audio readers run
/// on, once, before any binding is touched.
/// </summary>
/// <remarks>
/// The libraries are native dependencies looked up in a folder beside the
/// application, or in the folder named by <see cref="PathVariable"/>.
/// <para/>
/// <c>ffmpeg.RootPath</c> is set to that folder before the dynamically loaded
/// bindings are initialized.
/// </remarks>
public static class FfmpegRuntime
{
    /// <summary>
    /// Overrides the default library folder (the one that contains
    /// <c>avcodec-*.dll</c>), for example when the libraries are stored outside
    /// the application folder.
    /// </summary>
    public const string PathVariable = "AVCUE_FFMPEG_PATH";

    private const string RelativeFolder = "runtimes/ffmpeg/win-x64/bin";

    private static readonly object Sync = new();
    private static bool _initialized;

    /// <summary>
    /// Makes the FFmpeg libraries ready to use. Idempotent and cheap after the
    /// first call; throws with a readable message when the libraries are missing.
    /// </summary>
    public static void Initialize()
    {
        // Concurrent first calls wait here, so the bindings are loaded once.
        lock (Sync)
        {
            if (_initialized)
                return;

            string folder = ResolveFolder();

            // The throw comes before RootPath is set and the flag stays false, so a later call can
            // retry once the libraries are in place.
            if (!Directory.Exists(folder) ||
                !Directory.EnumerateFiles(folder, "avcodec-*.dll").Any() ||
                !Directory.EnumerateFiles(folder, "avutil-*.dll").Any())
            {
                throw new InvalidOperationException(
                    $"FFmpeg is not installed. Expected native libraries in '{folder}'. " +
                    "Run fetch-ffmpeg.cmd from the repository root to download them.");
            }

            // The bindings resolve library paths from RootPath when they load, so it must be set
            // first.
            ffmpeg.RootPath = folder;
            DynamicallyLoadedBindings.Initialize();

            _initialized = true;
        }
    }

    /// <summary>The resolved folder that holds the FFmpeg shared libraries.</summary>
    public static string LibraryFolder
    {
        get
        {
            // Reading this property can throw when the libraries are missing.
            Initialize();
            return ffmpeg.RootPath;
        }
    }

    private static string ResolveFolder()
    {
        string? configured = Environment.GetEnvironmentVariable(PathVariable);

        // A blank variable falls back to the default folder. A relative value resolves against the
        // current directory, not the application folder.
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(configured);

        return Path.Combine(AppContext.BaseDirectory, RelativeFolder.Replace('/', Path.DirectorySeparatorChar));
    }
}
