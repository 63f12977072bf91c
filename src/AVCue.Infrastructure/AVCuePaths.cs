namespace AVCue.Infrastructure;

/// <summary>Where AV-Cue keeps its per-user files: settings, logs, autosaves and the sample show.</summary>
public static class AVCuePaths
{
    /// <summary>
    /// Resolved once, when the class is first used; every path below lives in this per-user folder.
    /// </summary>
    private static readonly string AppDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AV-Cue");

    /// <summary>The per-user settings file.</summary>
    public static string SettingsFile => Path.Combine(AppDataDirectory, "settings.json");

    public static string LogsDirectory => Path.Combine(AppDataDirectory, "Logs");

    /// <summary>The autosave of an untitled show.</summary>
    public static string DefaultAutosaveFile => Path.Combine(AppDataDirectory, "Untitled.autosave.json");

    /// <summary>The writable folder the bundled sample show is copied into.</summary>
    public static string SampleShowDirectory => Path.Combine(AppDataDirectory, "SampleShow");

    /// <summary>One log file per launch, named after the launch time.</summary>
    public static string LogFileFor(DateTimeOffset launchTime)
        => Path.Combine(LogsDirectory, $"AVCue-{launchTime:yyyyMMdd-HHmmss}.log");

    /// <summary>The autosave beside a saved show: its full path plus <c>.autosave.json</c>, so never the show itself.</summary>
    public static string AutosaveFileFor(string showPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(showPath);
        // The full path makes relative and absolute spellings of one show share a single autosave,
        // e.g. "Gala.json" becomes "<full path>/Gala.json.autosave.json".
        return Path.GetFullPath(showPath) + ".autosave.json";
    }
}
