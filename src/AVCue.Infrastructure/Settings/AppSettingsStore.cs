using System.Text;
using System.Text.Json;
using AVCue.Infrastructure.Persistence;

namespace AVCue.Infrastructure.Settings;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as JSON. Writes are atomic (a sibling temporary file
/// replaced over the target) and serialized, since saves come from the UI thread and from
/// registration continuations.
/// </summary>
public sealed class AppSettingsStore
{
    /// <summary>
    /// Indented so the file stays readable when opened by hand. Reading does not depend on the
    /// indentation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _sync = new();
    private readonly string _path;

    /// <param name="path">The settings file; null means the per-user default, <see cref="AVCuePaths.SettingsFile"/>.</param>
    public AppSettingsStore(string? path)
    {
        // Resolved once to a full path, so a later change of the current directory never moves the
        // file.
        _path = Path.GetFullPath(path ?? AVCuePaths.SettingsFile);
    }

    /// <summary>Reads the settings. Never throws: a missing or unreadable file gives defaults.</summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file that holds only JSON null deserializes to null, and that case also falls
                // back to defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path, Encoding.UTF8), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception)
        {
            // A corrupt or locked settings file must not stop the app from starting.
        }
        return new AppSettings();
    }

    /// <summary>Saves the settings atomically. The temp file is removed if anything fails midway.</summary>
    /// <exception cref="IOException">The file could not be written.</exception>
    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Saves are ordered through this instance only.
        lock (_sync)
        {
            // Creates the settings folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
