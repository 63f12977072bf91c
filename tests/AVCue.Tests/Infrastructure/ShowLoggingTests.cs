using AVCue.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace AVCue.Tests.Infrastructure;

public class ShowLoggingTests : TempFolderTest
{
    [Fact]
    public void CreateWritesALineWithItsExceptionToTheFile()
    {
        var path = Path.Combine(Folder, "Logs", "launch.log");

        // As the app does: only the factory is disposed, so each entry must already be on disk.
        using (var factory = ShowLogging.Create(path))
        {
            factory.CreateLogger("AVCue.Show").LogError(new InvalidOperationException("deck jammed"), "Cue {Number} failed", "3");
        }

        using StreamReader reader = new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var text = reader.ReadToEnd();
        // The placeholder must be filled in, not left as the template.
        Assert.Contains("[Error] AVCue.Show: Cue 3 failed", text);
        Assert.Contains("System.InvalidOperationException: deck jammed", text);
    }
}
