/*
 * Checks for a newer release and downloads its installer. CheckAsync reads the base URL through
 * the delegate on each call, fetches the latest release under its own ten-second limit, compares
 * versions with System.Version and turns each expected failure into a Failed result with an
 * operator-facing message, logged through Failed, instead of throwing. DownloadAsync streams the
 * installer to a temp folder and lets its errors reach the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using AVCue.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AVCue.Infrastructure.Updates;

public enum UpdateCheckStatus
{
    Current,
    UpdateAvailable,
    Failed,
}

/// <summary>A release offered by the update server: its version, installer URL and release notes.</summary>
public sealed record UpdateRelease(string Version, string Url, string Notes);

/// <summary>The outcome of an update check; <see cref="Message"/> is a sentence fit to show the operator.</summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateRelease? Update, string Message);

/// <summary>
/// Asks the update server (beside the licence API) for its newest release with
/// <c>GET {base}/api/updates/latest</c>, answered as <c>{"version": "...", "url": "...", "notes": "..."}</c>,
/// and downloads the release's installer.
/// </summary>
public sealed class UpdateService
{
    // The check gets a short timeout of its own; the HttpClient's long timeout is for the download.
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly Func<string> _apiBaseUrl;
    private readonly ILogger<UpdateService> _log;

    public UpdateService(HttpClient http, Func<string> apiBaseUrl, ILogger<UpdateService>? logger = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _apiBaseUrl = apiBaseUrl ?? throw new ArgumentNullException(nameof(apiBaseUrl));
        _log = logger ?? NullLogger<UpdateService>.Instance;
    }

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion)
    {
        // One token covers both the request and reading the body; its expiry, or the HttpClient's
        // own timeout, surfaces as OperationCanceledException.
        using var timeout = new CancellationTokenSource(CheckTimeout);
        try
        {
            using var response = await _http.GetAsync(_apiBaseUrl() + "/api/updates/latest", timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Failed($"The update server returned HTTP {(int)response.StatusCode}.");
            }

            var latest = await response.Content.ReadFromJsonAsync<JsonNode>(timeout.Token).ConfigureAwait(false);
            // A missing key or non-object body yields null; a non-string value makes the cast
            // throw InvalidOperationException, caught below.
            var version = (string?)latest?["version"];
            var url = (string?)latest?["url"];
            // Version.TryParse needs two to four numeric parts: "2.1" passes, while "v2.1" or
            // "2.1-beta" is reported as an unexpected response.
            if (!Version.TryParse(version, out var newest) || string.IsNullOrWhiteSpace(url))
            {
                return Failed("The update server returned an unexpected response.");
            }
            if (!Version.TryParse(currentVersion, out var current))
            {
                return Failed($"The current version \"{currentVersion}\" cannot be compared.");
            }

            // Parts compare numerically, so 1.10 is newer than 1.9; a missing part counts as
            // lower, so a server "1.4.0" counts as an update over a current "1.4".
            if (newest <= current)
            {
                return new UpdateCheckResult(UpdateCheckStatus.Current, null, $"AV-Cue {currentVersion} is up to date.");
            }

            // Notes are optional and default to empty; the server's version string is kept as
            // sent.
            var release = new UpdateRelease(version!, url!, (string?)latest!["notes"] ?? string.Empty);
            _log.LogInformation("Update: AV-Cue {Version} is available (running {Current})", version, currentVersion);
            return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, release, $"AV-Cue {version} is available.");
        }
        catch (OperationCanceledException)
        {
            return Failed("The update server did not respond in time.");
        }
        catch (HttpRequestException ex)
        {
            return Failed("Could not reach the update server. Check the internet connection and try again.", ex);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return Failed("The update server returned an unexpected response.", ex);
        }
    }

    /// <summary>
    /// Downloads the release's installer into a temp folder, reporting progress from 0 to 1 when the
    /// server gives the size, and returns the installer's path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateRelease release, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // One fixed folder is reused, and File.Create below overwrites an earlier installer of the
        // same name.
        var folder = Path.Combine(Path.GetTempPath(), "AVCue-Update");
        Directory.CreateDirectory(folder);
        // The name is the last segment of the URL's path, without any query: a path ending in
        // /files/setup.msi saves setup.msi.
        var path = Path.Combine(folder, Path.GetFileName(new Uri(release.Url).LocalPath));

        // Reading headers only lets the body stream without buffering; a non-success status throws
        // HttpRequestException to the caller.
        using var response = await _http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;

        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                received += read;
                // No progress is reported when the size is unknown or zero; 40 MB received of 80
                // MB reports 0.5.
                if (length > 0)
                {
                    progress?.Report((double)received / length.Value);
                }
            }
        }

        _log.LogInformation("Update: downloaded AV-Cue {Version} to {Path}", release.Version, path);
        return path;
    }

    /// <summary>
    /// The exception may be null, as for HTTP status and parse failures; the warning is logged
    /// either way.
    /// </summary>
    private UpdateCheckResult Failed(string message, Exception? ex = null)
    {
        _log.LogWarning(ex, "Update check failed: {Message}", message);
        return new UpdateCheckResult(UpdateCheckStatus.Failed, null, message);
    }
}
