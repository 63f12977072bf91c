using System.Threading;
using System.Windows;
using AVCue.Infrastructure.Settings;
using AVCue.Infrastructure.Updates;
using Microsoft.Extensions.Logging;

namespace AVCue.App.Updates;

/// <summary>
/// Offers a newer release: shows the current and new versions and the release notes. Install
/// downloads the installer, hands it to <see cref="UpdateLauncher"/> and shuts AV-Cue down, since the
/// launcher waits for this process to exit; Later closes the window.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateService _updates;
    private readonly UpdateRelease _release;
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _store;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _closing = new();

    public UpdateWindow(
        UpdateService updates,
        UpdateRelease release,
        AppSettings settings,
        AppSettingsStore store,
        ILoggerFactory loggerFactory)
    {
        InitializeComponent();
        _updates = updates ?? throw new System.ArgumentNullException(nameof(updates));
        _release = release ?? throw new System.ArgumentNullException(nameof(release));
        _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
        _log = (loggerFactory ?? throw new System.ArgumentNullException(nameof(loggerFactory))).CreateLogger<UpdateWindow>();

        NewVersionText.Text = "AV-Cue " + _release.Version + " is available.";
        CurrentVersionText.Text = "Current version: AV-Cue " + AppVersion.Current;
        NotesText.Text = _release.Notes;
        // The startup box binds to the settings' CheckForUpdatesOnStartup.
        DataContext = _settings;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Closing mid-download abandons the update.
        _closing.Cancel();
        base.OnClosed(e);
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Install stays disabled while the download runs, so a second click cannot start a second
        // download. Only the failure path enables it again.
        InstallButton.IsEnabled = false;
        DownloadProgress.Value = 0;
        DownloadProgress.Visibility = Visibility.Visible;
        StatusText.Text = "Downloading AV-Cue " + _release.Version + "...";
        try
        {
            var path = await _updates.DownloadAsync(
                _release,
                new System.Progress<double>(fraction => DownloadProgress.Value = fraction),
                _closing.Token);
            UpdateLauncher.Launch(path, _log);
            // The launcher's script waits for this process to exit before running the installer,
            // so AV-Cue must shut down here.
            Application.Current.Shutdown();
        }
        catch (System.OperationCanceledException) when (_closing.IsCancellationRequested)
        {
            _log.LogInformation("Update: download of AV-Cue {Version} abandoned", _release.Version);
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Update: could not install AV-Cue {Version}", _release.Version);
            DownloadProgress.Visibility = Visibility.Collapsed;
            StatusText.Text = "The update could not be installed: " + ex.Message;
            InstallButton.IsEnabled = true;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each click saves the whole settings object, not just the startup flag.
    /// </summary>
    private void OnCheckOnStartupClick(object sender, RoutedEventArgs e) => _store.Save(_settings);
}
