/*
 * Exposes the OSC settings for binding: each setter normalizes its input, writes it into the
 * shared AppSettings, saves the whole settings object and raises change notification, skipping all
 * three when the normalized value is unchanged. Status is held only in memory.
 */
using AVCue.Infrastructure.Settings;

namespace AVCue.App.ViewModels;

public sealed class OscSettings : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _store;
    private string _status = "OSC is off.";

    public OscSettings(AppSettings settings, AppSettingsStore store)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool IsEnabled
    {
        get => _settings.OscEnabled;
        set
        {
            if (_settings.OscEnabled == value) return;
            _settings.OscEnabled = value;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    public string? AdapterId
    {
        get => _settings.OscAdapterId;
        set
        {
            // Blank or whitespace clears the adapter to null, and other input is trimmed, e.g. "
            // x " becomes "x".
            string? normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (_settings.OscAdapterId == normalized) return;
            _settings.OscAdapterId = normalized;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    public int FeedbackPort
    {
        get => _settings.OscFeedbackPort;
        set
        {
            // Out-of-range ports become 0, e.g. 70000 or -1; the check runs on the normalized
            // value, so setting 70000 over 0 saves nothing.
            int normalized = value is >= 0 and <= 65535 ? value : 0;
            if (_settings.OscFeedbackPort == normalized) return;
            _settings.OscFeedbackPort = normalized;
            _store.Save(_settings);
            OnPropertyChanged();
        }
    }

    public string Status => _status;

    internal void SetStatus(string status)
    {
        if (_status == status) return;
        _status = status;
        OnPropertyChanged(nameof(Status));
    }
}
