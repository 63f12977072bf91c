using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AVCue.App.Updates;

internal static class UpdateLauncher
{
    // Starts a cmd that waits for THIS process (and any peers) to exit, then runs the installer silently and
    // restarts AV-Cue. Synchronous: a failed Process.Start throws to the caller.
    public static void Launch(string installerPath, ILogger log)
    {
        // Without the executable path the script could neither wait for this image nor restart it.
        string? appPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(appPath))
        {
            throw new InvalidOperationException("Could not determine the AV-Cue executable path.");
        }
        // tasklist matches the image name with its extension.
        string appImage = Path.GetFileName(appPath);
        // The script is written next to the installer, or to the temp folder when the installer
        // path has no directory part. For example, C:\dl\setup.exe gives C:\dl\install-update.cmd.
        string script = Path.Combine(Path.GetDirectoryName(installerPath) ?? Path.GetTempPath(), "install-update.cmd");

        string batchImage = EscapeForBatch(appImage);
        string batchInstaller = EscapeForBatch(installerPath);
        string batchApp = EscapeForBatch(appPath);

        // Poll tasklist until AV-Cue has exited before starting the installer.
        string source =
            "@echo off\r\n" +
            "rem The script is UTF-8, so paths with non-ASCII letters read as written.\r\n" +
            "chcp 65001 >nul\r\n" +
            "rem Wait for AV-Cue to exit so the installer can replace the executable.\r\n" +
            ":wait\r\n" +
            $"tasklist /fi \"imagename eq {batchImage}\" /nh | find /i \"{batchImage}\" >nul\r\n" +
            "if not errorlevel 1 (\r\n" +
            "  ping -n 2 127.0.0.1 >nul\r\n" +
            "  goto wait\r\n" +
            ")\r\n" +
            $"start /wait \"\" \"{batchInstaller}\"\r\n" +
            "rem Setup's finished page may already have started AV-Cue.\r\n" +
            "ping -n 4 127.0.0.1 >nul\r\n" +
            $"tasklist /fi \"imagename eq {batchImage}\" /nh | find /i \"{batchImage}\" >nul\r\n" +
            $"if errorlevel 1 start \"\" \"{batchApp}\"\r\n" +
            "del \"%~f0\"\r\n";
        // No byte-order mark: cmd would read one as part of the first command. The chcp line then
        // reads the rest as UTF-8.
        File.WriteAllText(script, source, new UTF8Encoding(false));

        // UseShellExecute runs the script with a hidden window.
        ProcessStartInfo start = new()
        {
            FileName = script,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // If Process.Start fails it throws before the log line, so the success message is written
        // only once the script has started.
        Process.Start(start);

        log.LogInformation("Update: installer {Installer} launched; AV-Cue will restart from {App}", installerPath, appPath);
    }

    // Percent signs in a path would otherwise be expanded as variables inside the batch file.
    private static string EscapeForBatch(string value) => value?.Replace("%", "%%")!;
}
