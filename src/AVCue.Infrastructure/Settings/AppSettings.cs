namespace AVCue.Infrastructure.Settings;

/// <summary>
/// Per-user application settings, saved as JSON by <see cref="AppSettingsStore"/>.
/// A key missing from the file keeps the default given here.
/// </summary>
public sealed class AppSettings
{
    public string? LastShowPath { get; set; }

    /// <summary>
    /// This and KeepEditorVisible default to true. The other flags default to false because they
    /// have no initializer.
    /// </summary>
    public bool CheckForUpdatesOnStartup { get; set; } = true;

    /// <summary>The adapter LUID video outputs render on; null means Automatic.</summary>
    public long? GpuLuid { get; set; }

    public bool KeepEditorVisible { get; set; } = true;

    /// <summary>
    /// OSC stays off until the file turns it on.
    /// </summary>
    public bool OscEnabled { get; set; }
    public string? OscAdapterId { get; set; }

    /// <summary>The port OSC feedback is sent to; 0 means reply to the sender.</summary>
    public int OscFeedbackPort { get; set; }

    /// <summary>
    /// The registration values are written as plain JSON, in the same file as the other settings.
    /// </summary>
    public string? RegistrationKey { get; set; }
    public bool RegistrationIsLicenced { get; set; }
    public string? RegistrationEdition { get; set; }
    public DateTime? RegistrationUpdatesUntilUtc { get; set; }
    public DateTime? RegistrationLastCheckedUtc { get; set; }
    public string? RegistrationLastError { get; set; }
    public bool RegistrationLastErrorIsTransient { get; set; }
    public string? RegistrationMachineId { get; set; }
    public string? RegistrationApiBaseUrl { get; set; }
}
