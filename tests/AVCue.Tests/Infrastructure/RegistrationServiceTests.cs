/*
 * Exercises licence activation and refresh against a fake HTTP handler, with settings persisted
 * through a store on a temp-folder file. The tests share one settings instance with the service.
 * Assertions read the service's changes straight from that instance, or reload the file to see
 * what was saved.
 */
using System.Net;
using AVCue.Infrastructure.Registration;
using AVCue.Infrastructure.Settings;

namespace AVCue.Tests.Infrastructure;

public class RegistrationServiceTests : TempFolderTest
{
    private readonly AppSettings _settings = new();

    private string SettingsFile => Path.Combine(Folder, "settings.json");

    private RegistrationService Service(FakeHttpHandler handler)
        => new(new AppSettingsStore(SettingsFile), _settings, new HttpClient(handler));

    [Fact]
    public async Task MalformedKeyIsRefusedWithoutAskingTheServer()
    {
        // The handler throws if it is called, and the empty request list proves the key was
        // refused locally.
        var handler = new FakeHttpHandler(_ => throw new InvalidOperationException("no request expected"));

        var result = await Service(handler).ActivateAsync("AVCU-1234");

        Assert.False(result.Succeeded);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task RefusedActivationLeavesTheAppUnlicensed()
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json("""{"ok":false,"message":"Unknown key."}""", HttpStatusCode.NotFound));
        var service = Service(handler);

        // Lower-case input still passes the local format check, because this request does reach
        // the server.
        var result = await service.ActivateAsync("avcu-abcd-1234-wxyz");

        Assert.EndsWith("/api/licences/activate", handler.Requests.Single().RequestUri!.AbsolutePath);
        // The server's message is passed through, and a refusal counts as permanent, not
        // transient.
        Assert.Equal(("Unknown key.", false, false), (result.Message, result.Succeeded, result.IsTransient));
        Assert.False(service.IsLicenced);
        Assert.Null(_settings.RegistrationKey);
    }

    [Fact]
    public async Task UnreachableServerIsTransientAndKeepsTheStoredLicence()
    {
        _settings.RegistrationKey = "AVCU-ABCD-1234-WXYZ";
        _settings.RegistrationIsLicenced = true;
        var service = Service(new FakeHttpHandler(_ => throw new HttpRequestException("unreachable")));

        var result = await service.RefreshAsync();

        Assert.True(result.IsTransient);
        Assert.False(result.Succeeded);
        Assert.True(service.IsLicenced);
        // Reloading from disk shows the transient flag was saved, not only set in memory.
        Assert.True(new AppSettingsStore(SettingsFile).Load().RegistrationLastErrorIsTransient);
    }
}
