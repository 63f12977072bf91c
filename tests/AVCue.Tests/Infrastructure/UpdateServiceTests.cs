/*
 * Tests the update check and the installer download against a fake HTTP handler that records
 * requests. That handler is defined here and also used by the registration tests. The service gets
 * a function that supplies the server base address. A check fetches the latest-release JSON and
 * compares its version with the running one.
 */
using System.Net;
using AVCue.Infrastructure.Updates;

namespace AVCue.Tests.Infrastructure;

public class UpdateServiceTests
{
    /// <summary>
    /// Each call builds a fresh service around a new HttpClient that wraps the given handler.
    /// </summary>
    private static UpdateService Service(FakeHttpHandler handler)
        => new(new HttpClient(handler), () => "https://updates.example", null);

    [Theory]
    [InlineData("1.9", "1.13", UpdateCheckStatus.UpdateAvailable)]
    [InlineData("1.13", "1.13", UpdateCheckStatus.Current)]
    public async Task CheckOffersTheServersReleaseOnlyWhenNewer(string current, string latest, UpdateCheckStatus expected)
    {
        var handler = new FakeHttpHandler(_ => FakeHttpHandler.Json(
            $$"""{"version":"{{latest}}","url":"https://updates.example/AVCue-Setup-{{latest}}.exe","notes":"Fixes"}"""));

        var result = await Service(handler).CheckAsync(current);

        Assert.Equal("https://updates.example/api/updates/latest", handler.Requests.Single().RequestUri!.ToString());
        Assert.Equal(expected, result.Status);
        // Update is filled in only when the server's version is newer than the current one.
        Assert.Equal(expected == UpdateCheckStatus.UpdateAvailable ? latest : null, result.Update?.Version);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public async Task CheckReportsAServerErrorAsFailed()
    {
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError));

        var result = await Service(handler).CheckAsync("1.13");

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Null(result.Update);
        // The message is expected to carry the HTTP status code, 500 here.
        Assert.Contains("500", result.Message);
    }

    [Fact]
    public async Task DownloadWritesTheInstallerFile()
    {
        byte[] installer = [1, 2, 3, 4];
        // A fresh GUID in the name ensures the file read back came from this download and not from
        // an earlier run.
        var name = $"AVCue-Setup-{Guid.NewGuid():n}.exe";
        var handler = new FakeHttpHandler(_ => new HttpResponseMessage { Content = new ByteArrayContent(installer) });

        var path = await Service(handler).DownloadAsync(new UpdateRelease("1.14", "https://updates.example/" + name, ""));

        try
        {
            // The saved file takes its name from the last segment of the release URL.
            Assert.Equal(name, Path.GetFileName(path));
            Assert.Equal(installer, File.ReadAllBytes(path));
        }
        finally
        {
            // This class has no temp folder to clear, so the test deletes the installer itself.
            File.Delete(path);
        }
    }
}

/// <summary>Answers every request through the given function and records the requests.</summary>
internal sealed class FakeHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The request is recorded before responding, so it stays listed even when respond throws.
        Requests.Add(request);
        // A throw inside respond escapes SendAsync directly. This lets tests raise
        // HttpRequestException as if the server were unreachable.
        return Task.FromResult(respond(request));
    }
}
