using AVCue.Infrastructure.Settings;

namespace AVCue.App.ViewModels;

/// <summary>
/// Editor-window video policy. While <see cref="KeepEditorVisible"/> is set,
/// the primary display is not used for video so the editor remains usable.
/// </summary>
public sealed class VideoRoutingSettings : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _store;

    public VideoRoutingSettings(AppSettings settings, AppSettingsStore store)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool KeepEditorVisible
    {
        get => _settings.KeepEditorVisible;
        set
        {
            if (_settings.KeepEditorVisible == value) return;
            _settings.KeepEditorVisible = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A null display is never usable. The primary is usable only while KeepEditorVisible is off,
    /// mirroring the router's primary check.
    /// </summary>
    public bool CanUse(DisplayChoice display) =>
        display is not null && (!display.IsPrimary || !KeepEditorVisible);
}
