// Stand-in for the AV-Cue licence and update server (the one RegistrationService and UpdateService
// call at AVCUE_REGISTRATION_API / AppSettings.RegistrationApiBaseUrl), for machines without it.
// It licenses nothing: every activation is refused and every key is unknown, so the unlicensed
// limits stay in force. Updates come from the installers in a folder, versioned by file name.
//
//   dotnet run --project stubs/LicenceServer -- <port> <installer folder>

using System.Text.RegularExpressions;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LicenceServer <port> <installer folder>");
    return 1;
}
var folder = Path.GetFullPath(args[1]);

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/api/licences/activate", () => Results.Json(
    new { ok = false, message = "This licence server is a stand-in: it knows no licence keys and activates none." },
    statusCode: StatusCodes.Status404NotFound));

// RegistrationService takes a 404 on deactivate as "already released".
app.MapPost("/api/licences/deactivate", () => Results.Json(
    new { ok = false, message = "This licence key is not known to this server." },
    statusCode: StatusCodes.Status404NotFound));

app.MapGet("/api/updates/latest", (HttpRequest request) =>
{
    var newest = Installers().OrderByDescending(installer => installer.Version).FirstOrDefault();
    if (newest.Path is null)
    {
        return Results.Json(new { message = "No installer in " + folder }, statusCode: StatusCodes.Status404NotFound);
    }
    var name = Path.GetFileName(newest.Path);
    var notesFile = Path.ChangeExtension(newest.Path, ".txt");
    return Results.Json(new
    {
        version = newest.Version.ToString(),
        url = $"{request.Scheme}://{request.Host}/api/updates/download/{Uri.EscapeDataString(name)}",
        notes = File.Exists(notesFile) ? File.ReadAllText(notesFile) : string.Empty,
    });
});

app.MapGet("/api/updates/download/{name}", (string name) =>
{
    var installer = Installers().FirstOrDefault(installer => Path.GetFileName(installer.Path) == name);
    return installer.Path is null ? Results.NotFound() : Results.File(installer.Path, "application/octet-stream", name);
});

app.Run();
return 0;

// Installers are the .exe/.msi files whose names carry a version, e.g. AVCue-Setup-1.14.exe.
IEnumerable<(string Path, Version Version)> Installers() =>
    Directory.EnumerateFiles(folder)
        .Where(path => path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
        .Select(path => (path, match: Regex.Match(Path.GetFileNameWithoutExtension(path), @"\d+(\.\d+){1,3}$")))
        .Where(found => found.match.Success)
        .Select(found => (found.path, Version.Parse(found.match.Value)));
