namespace AVCue.Tests.Infrastructure;

/// <summary>Gives each test its own temp folder, so no test writes into the real user profile.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder.
    /// </summary>
    protected string Folder { get; } = Directory.CreateTempSubdirectory("avcue-tests-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Folder, recursive: true); }
        catch (IOException) { /* e.g. a log file its provider still holds open on Windows */ }
    }
}
