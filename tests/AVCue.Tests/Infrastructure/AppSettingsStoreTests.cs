/*
 * Checks that the settings store writes settings to a JSON file and reads them back unchanged, and
 * that a missing, unparsable or empty-object file loads as default settings. Each check builds a
 * fresh store on the same path, so loaded values can only come from the file.
 */
using AVCue.Infrastructure.Settings;

namespace AVCue.Tests.Infrastructure;

public class AppSettingsStoreTests : TempFolderTest
{
    [Fact]
    public void SavedSettingsLoadBackWithEveryValue()
    {
        // The "new folder" directory does not exist yet, so saving must create the parent folder
        // before writing.
        var path = Path.Combine(Folder, "new folder", "settings.json");
        AppSettings settings = new()
        {
            LastShowPath = Path.Combine(Folder, "gala.avcue"),
            CheckForUpdatesOnStartup = false,
            GpuLuid = 42,
            KeepEditorVisible = false,
            OscEnabled = true,
            OscAdapterId = "eth0",
            OscFeedbackPort = 53001,
            RegistrationKey = "test-key",
            RegistrationIsLicenced = true,
            RegistrationEdition = "Pro",
            RegistrationUpdatesUntilUtc = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            RegistrationLastCheckedUtc = new DateTime(2025, 6, 1, 12, 30, 0, DateTimeKind.Utc),
            RegistrationLastError = "offline",
            RegistrationLastErrorIsTransient = true,
            RegistrationMachineId = "machine",
            RegistrationApiBaseUrl = "https://licences.invalid",
        };

        new AppSettingsStore(path).Save(settings);

        // Strict equivalence fails on any property that differs or appears on only one side, so
        // every value set above, both UTC timestamps included, must survive the round trip.
        Assert.Equivalent(settings, new AppSettingsStore(path).Load(), strict: true);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("{}")]
    public void MissingCorruptOrKeylessFileLoadsDefaults(string? content)
    {
        var path = Path.Combine(Folder, "settings.json");
        // The null case writes no file, which covers the missing-file path.
        if (content != null) File.WriteAllText(path, content);

        var loaded = new AppSettingsStore(path).Load();

        Assert.Equivalent(new AppSettings(), loaded, strict: true);
        // An empty object must not switch off the two options whose defaults are true.
        Assert.True(loaded.CheckForUpdatesOnStartup && loaded.KeepEditorVisible);
    }
}
