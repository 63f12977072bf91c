using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using AVCue.App.Video;
using AVCue.App.Updates;
using AVCue.Infrastructure;
using AVCue.Infrastructure.Logging;
using AVCue.Infrastructure.Persistence;
using AVCue.Infrastructure.Registration;
using AVCue.Infrastructure.Settings;
using AVCue.Infrastructure.Updates;
using AVCue.Media;
using AVCue.Media.Audio;
using AVCue.Media.Video;
using AVCue.App.ViewModels;
using Microsoft.Extensions.Logging;

namespace AVCue.App;

/// <summary>
/// Application entry point. Boots the shared audio output router, video display
/// discovery, registration, and update services; logs to a file per launch;
/// then loads the startup show.
/// </summary>
public partial class App : Application
{
    private AudioOutputRouter? _audioRouter;
    private VideoOutputRouter? _videoRouter;
    private ILoggerFactory? _logFactory;
    private HttpClient? _registrationHttp;
    private HttpClient? _updateHttp;
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // AV-Cue is single-instance: two of it driving the same outputs at once just fights
        // itself for the same hardware. A second launch gets a visible answer instead of silently
        // driving the outputs from two instances at once.
        var instanceMutex = new Mutex(initiallyOwned: true, @"Local\AVCue.SingleInstance", out var isFirstInstance);
        // Only the first process gets ownership. A later one only holds a handle, so it disposes
        // the handle without releasing it. The return is needed because Shutdown does not end
        // OnStartup.
        if (!isFirstInstance)
        {
            instanceMutex.Dispose();
            MessageBox.Show(
                "Another instance of AV-Cue is already running.\n\n" +
                "Only one instance can be run at a time. If you are trying to open a show file, " +
                "use the File -> Open dialog (CTRL + O) to open it in your already running instance.",
                "AV-Cue", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Kept in a field for the life of the process, so the named mutex stays held and is not
        // closed by garbage collection while the app runs.
        _singleInstance = instanceMutex;

        _logFactory = ShowLogging.Create(AVCuePaths.LogFileFor(DateTimeOffset.Now), LogLevel.Information);
        var log = _logFactory.CreateLogger<App>();
        log.LogInformation("AV-Cue starting");

        var catalog = new WasapiDeviceCatalog();
        catalog.Refresh();

        var displayCatalog = new Win32DisplayCatalog();
        displayCatalog.Refresh();

        var settingsStore = new AppSettingsStore(null);
        var settings = settingsStore.Load();

        _registrationHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var registration = new RegistrationService(
            settingsStore,
            settings,
            _registrationHttp,
            _logFactory.CreateLogger<RegistrationService>());

        // HttpClient.Timeout applies to the whole client, so updates get their own client with a
        // 30-minute limit instead of registration's 10 seconds.
        _updateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // A lambda is used so ApiBaseUrl is read at each call and not fixed at construction.
        var updates = new UpdateService(_updateHttp, () => registration.ApiBaseUrl, _logFactory.CreateLogger<UpdateService>());

        _audioRouter = new AudioOutputRouter();
        // GpuLuid is read once here. KeepEditorVisible is read through the lambda at each use, so
        // changing it later takes effect without rebuilding the router.
        _videoRouter = new VideoOutputRouter(displayCatalog, Dispatcher, settings.GpuLuid,
            keepEditorVisible: () => settings.KeepEditorVisible);
        var mediaSource = new CueMediaSource(_audioRouter, _videoRouter);

        ShowFileService showFiles = new();
        var options = StartupOptions.Parse(e.Args);

        Core.Show.Show initialShow;
        string? initialPath;
        bool recovered;

        // "--sample" takes precedence over "--show" when both are given.
        if (options.UseSample)
        {
            initialShow = CreateGeneratedSample();
            initialPath = null;
            recovered = false;
            log.LogInformation("Starting with the built-in sample show (--sample)");
        }
        else if (!string.IsNullOrWhiteSpace(options.ShowPath))
        {
            var path = Path.GetFullPath(options.ShowPath);
            try
            {
                initialShow = showFiles.Load(path);
                initialPath = path;
                recovered = false;
                log.LogInformation("Opened show from command line: {Path}", path);
            }
            catch (Exception ex)
            {
                // A failed command-line open falls back to the generated sample, not to the last
                // show. A null path means the show has no file of its own yet.
                log.LogError(ex, "Could not open show from command line: {Path}", path);
                initialShow = CreateGeneratedSample();
                initialPath = null;
                recovered = false;
            }
        }
        else
        {
            (initialShow, initialPath, recovered) = LoadStartupShow(showFiles, settings, settingsStore, log);
        }

        // Build the output windows early, before the operator window needs them.
        var displayTargets = AVCue.App.Video.ShowDisplayTargets.Collect(initialShow);

        // Warmed up before the main window is created, using the displays that the loaded show
        // targets.
        _videoRouter.WarmUp(displayTargets.AllSecondary, displayTargets.Specific);

        MainWindow window = new()
        {
            DataContext = new MainViewModel(
                initialShow,
                initialPath,
                recovered,
                mediaSource,
                catalog,
                displayCatalog,
                _videoRouter,
                showFiles,
                settingsStore,
                settings,
                registration,
                updates,
                _logFactory)
        };
        MainWindow = window;
        window.Show();

        // Background update check; see CheckForUpdatesOnStartupAsync.
        _ = CheckForUpdatesOnStartupAsync(window, updates, settings, settingsStore, _logFactory, log);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also runs after the second-instance Shutdown, when every field is still null and each
        // step does nothing.
        _audioRouter?.Dispose();
        _audioRouter = null;
        _videoRouter?.Dispose();
        _videoRouter = null;
        _registrationHttp?.Dispose();
        _registrationHttp = null;
        _updateHttp?.Dispose();
        _updateHttp = null;
        _logFactory?.Dispose();
        _logFactory = null;
        try
        {
            // ReleaseMutex throws if this thread does not own the mutex. The release comes last,
            // so a new instance cannot start before cleanup above has finished.
            _singleInstance?.ReleaseMutex();
        }
        catch (Exception)
        {
            // Don't let a bookkeeping miss crash the shutdown path; just release the handle below.
        }
        _singleInstance?.Dispose();
        _singleInstance = null;
        base.OnExit(e);
    }

    /// <summary>
    /// Reopen the last show file (recovering its autosave if that is newer); otherwise recover an
    /// unsaved untitled show; otherwise the bundled sample show if it has been laid out next to
    /// the app; only with none of those, or when none can be loaded, the generated sample show.
    /// </summary>
    private static (Core.Show.Show Show, string? Path, bool Recovered) LoadStartupShow(
        ShowFileService showFiles,
        AppSettings settings,
        AppSettingsStore settingsStore,
        ILogger log)
    {
        if (!string.IsNullOrWhiteSpace(settings.LastShowPath) && File.Exists(settings.LastShowPath))
        {
            var path = Path.GetFullPath(settings.LastShowPath);
            try
            {
                var autosave = AVCuePaths.AutosaveFileFor(path);
                if (File.Exists(autosave) && File.GetLastWriteTimeUtc(autosave) > File.GetLastWriteTimeUtc(path))
                {
                    log.LogWarning("Recovering unsaved changes from {Path}", autosave);
                    // Returns the real file's path with the autosave's content, so a later save
                    // writes back to the show file and not to the autosave.
                    return (showFiles.Load(autosave), path, true);
                }

                return (showFiles.Load(path), path, false);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Could not load last show {Path}; using the sample show", path);
                // A failure in either load goes straight to the generated sample. The untitled
                // autosave and the bundled sample are not tried.
                return (CreateGeneratedSample(), null, false);
            }
        }

        // Only reached when no last show is recorded or its file is gone.
        var unsavedPath = AVCuePaths.DefaultAutosaveFile;
        if (File.Exists(unsavedPath))
        {
            try
            {
                log.LogWarning("Recovering unsaved show from {Path}", unsavedPath);
                return (showFiles.Load(unsavedPath), null, true);
            }
            catch (Exception ex)
            {
                // An unreadable untitled autosave is skipped, and the bundled sample is tried
                // next.
                log.LogWarning(ex, "Ignoring unreadable autosave {Path}", unsavedPath);
            }
        }

        var sample = BundledSampleShow.EnsureAvailable(log);
        if (sample != null)
        {
            try
            {
                var show = showFiles.Load(sample);

                // Recording the sample as the last show means later launches take the first branch
                // instead of returning here. It is saved only after the load succeeded.
                settings.LastShowPath = sample;
                settingsStore.Save(settings);
                log.LogInformation("First run: opened the sample show from {Path}", sample);
                return (show, sample, false);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Could not open the sample show at {Path}", sample);
            }
        }

        log.LogInformation("No previous show; starting with the generated sample show");
        return (CreateGeneratedSample(), null, false);
    }

    private static Core.Show.Show CreateGeneratedSample()
    {
        var audio = SampleToneWriter.EnsureDemoTone(TimeSpan.FromSeconds(4));
        var video = SampleMovieWriter.EnsureDemoMovie();
        var image = SampleImageWriter.EnsureDemoImage();
        return SampleShow.Create(audio, video, image);
    }

    /// <summary>
    /// Silently checks for an app update after the window is up, showing the prompt only when one
    /// is available. A failed check is logged and otherwise ignored, so the app just starts as normal.
    /// </summary>
    private static async Task CheckForUpdatesOnStartupAsync(
        Window owner,
        UpdateService updates,
        AppSettings settings,
        AppSettingsStore settingsStore,
        ILoggerFactory loggerFactory,
        ILogger log)
    {
        if (!settings.CheckForUpdatesOnStartup)
        {
            return;
        }

        UpdateCheckResult result;
        try
        {
            // ConfigureAwait(false) lets the rest of this method run off the UI thread, so the
            // dialog below is marshalled back through the window's dispatcher.
            result = await updates.CheckAsync(AppVersion.Current).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Startup update check failed");
            return;
        }

        if (result.Status != UpdateCheckStatus.UpdateAvailable || result.Update is null)
        {
            return;
        }

        await owner.Dispatcher.InvokeAsync(() =>
        {
            // Checked again on the UI thread because the setting may have been turned off, or the
            // window closed, while the check was in flight.
            if (!settings.CheckForUpdatesOnStartup || !owner.IsLoaded)
            {
                return;
            }

            UpdateWindow dialog = new(updates, result.Update, settings, settingsStore, loggerFactory)
            {
                Owner = owner
            };
            dialog.ShowDialog();
        });
    }

    /// <summary>
    /// Command-line switches understood at launch:
    /// <list type="bullet">
    /// <item><description><c>--sample</c> opens the generated sample show, ignoring the previous
    /// session;</description></item>
    /// <item><description><c>--show &lt;path&gt;</c> (or <c>--show=&lt;path&gt;</c>) opens a specific
    /// show file.</description></item>
    /// </list>
    /// </summary>
    private sealed record StartupOptions(bool UseSample, string? ShowPath)
    {
        public static StartupOptions Parse(string[] args)
        {
            var useSample = false;
            string? showPath = null;
            // Switches are matched without regard to case. Unknown arguments are ignored, and a
            // later "--show" replaces an earlier one.
            for (var i = 0; i < args.Length; i++)
            {
                var a = args[i];
                if (string.Equals(a, "--sample", StringComparison.OrdinalIgnoreCase))
                {
                    useSample = true;
                }
                else if (string.Equals(a, "--show", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    showPath = args[++i];
                }
                else if (a.StartsWith("--show=", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty "--show=" leaves an empty path, which the startup code treats as no
                    // path and falls back to the usual startup show.
                    showPath = a["--show=".Length..];
                }
            }

            return new StartupOptions(useSample, showPath);
        }
    }
}

/// <summary>
/// The running app's version, read from version.txt next to the executable, with a fixed
/// default when the file is missing or unreadable.
/// </summary>
internal static class AppVersion
{
    private const string Fallback = "1.13";

    /// <summary>
    /// Read once, on first use, for the life of the process.
    /// </summary>
    public static string Current { get; } = Load();

    private static string Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "version.txt");
            if (!File.Exists(path))
            {
                return Fallback;
            }

            // The first non-blank line, trimmed, is the version. A file with only blank lines
            // gives the fallback.
            foreach (var line in File.ReadLines(path))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0)
                {
                    return trimmed;
                }
            }
        }
        catch (Exception)
        {
            // A missing/unreadable version file must not stop the app from starting — fall back
            // to the fixed default below.
        }

        return Fallback;
    }
}

/// <summary>
/// The bundled sample show, laid out in a folder next to the executable.
/// </summary>
internal static class BundledSampleShow
{
    /// <summary>The sample show's file name.</summary>
    public const string ShowFileName = "SampleShow.cue";

    /// <summary>
    /// Copies the bundled sample show into the user's sample show folder on first run.
    /// Returns the sample show's path (the bundled one if copying fails), or null when no
    /// bundle is present.
    /// </summary>
    public static string? EnsureAvailable(ILogger log)
    {
        var bundledDir = Path.Combine(AppContext.BaseDirectory, "SampleShow");
        var bundledShow = Path.Combine(bundledDir, ShowFileName);
        if (!File.Exists(bundledShow))
        {
            return null; // e.g. a development run, where the bundle isn't laid out yet
        }

        var library = AVCuePaths.SampleShowDirectory;
        var libraryShow = Path.Combine(library, ShowFileName);

        // Once a library copy exists it is used as it is and never recopied, so edits the user
        // made to it are kept.
        if (File.Exists(libraryShow))
        {
            return libraryShow;
        }

        try
        {
            Directory.CreateDirectory(library);
            // Only files at the top level of the bundle folder are copied; subfolders are not.
            foreach (var file in Directory.EnumerateFiles(bundledDir))
            {
                // Autosave files left in the bundle folder are not copied, so the library copy
                // starts without recovery data.
                if (!file.EndsWith(".autosave.json", StringComparison.OrdinalIgnoreCase))
                {
                    // Overwriting covers a folder that an earlier interrupted copy left without
                    // the show file.
                    File.Copy(file, Path.Combine(library, Path.GetFileName(file)), overwrite: true);
                }
            }

            log.LogInformation("Copied the sample show into {Path}", library);
            return libraryShow;
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Could not copy the sample show into {Path}", library);
            // On failure the bundled file itself is opened, and it becomes LastShowPath, so later
            // launches open it where it lies.
            return bundledShow;
        }
    }
}
