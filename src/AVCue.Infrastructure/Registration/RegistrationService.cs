/*
 * Activates, refreshes and releases a licence key against a remote HTTP licence server, writing
 * each outcome into the shared AppSettings object and saving it through AppSettingsStore.
 * Activation and refresh share ActivateCoreAsync: it validates the key format, posts the key with
 * a per-installation machine id, and on success stores the edition and update expiry. A single
 * semaphore serialises activation, refresh and deactivation, so their settings writes never
 * overlap. Timeouts and connection failures keep the current licence and record a transient error.
 * A 404 or 409 for the stored key revokes it. Saves made after a server reply or a network failure
 * raise Changed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AVCue.Infrastructure.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AVCue.Infrastructure.Registration;

public sealed class RegistrationService
{
    // Default activation endpoint. Override via AppSettings.RegistrationApiBaseUrl or
    // the AVCUE_REGISTRATION_API environment variable.
    public const string DefaultApiBaseUrl = "https://www.licence-server.example";

    /// <summary>
    /// The same options serialise requests and parse responses. Case-insensitive matching only
    /// affects reading, since the wire shapes name every property explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Matched against the already normalised key, so exactly three groups of four upper-case
    /// letters or digits must follow the prefix, separated by hyphens.
    /// </summary>
    private static readonly Regex KeyPattern = new(
        "^AVCU-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly AppSettingsStore _store;
    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    private readonly ILogger<RegistrationService> _log;
    /// <summary>
    /// Holds one permit, so only one server call and its settings updates run at a time.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    public RegistrationService(
        AppSettingsStore store,
        AppSettings settings,
        HttpClient httpClient,
        ILogger<RegistrationService>? logger = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _log = logger ?? NullLogger<RegistrationService>.Instance;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Requires both the flag and a stored key. A revoked key keeps RegistrationKey but clears the
    /// flag, so this turns false while LicenceKey still returns the key.
    /// </summary>
    public bool IsLicenced => _settings.RegistrationIsLicenced && !string.IsNullOrWhiteSpace(_settings.RegistrationKey);
    public string? LicenceKey => _settings.RegistrationKey;
    public string? Edition => _settings.RegistrationEdition;
    public DateTime? UpdatesUntilUtc => _settings.RegistrationUpdatesUntilUtc;
    public DateTime? LastCheckedUtc => _settings.RegistrationLastCheckedUtc;
    public string? LastError => _settings.RegistrationLastError;
    public bool LastErrorIsTransient => _settings.RegistrationLastErrorIsTransient;

    /// <summary>
    /// The id is created on first read as a 32-character hex GUID without dashes and saved at once,
    /// so every later request from this installation sends the same id. This save does not raise
    /// Changed.
    /// </summary>
    public string MachineId
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_settings.RegistrationMachineId))
            {
                _settings.RegistrationMachineId = Guid.NewGuid().ToString("n");
                _store.Save(_settings);
            }
            return _settings.RegistrationMachineId!;
        }
    }

    /// <summary>
    /// The environment variable takes precedence over the stored setting, which takes precedence
    /// over the default. Trimming a trailing slash lets the endpoint paths below be appended with
    /// their leading slash without producing a double slash.
    /// </summary>
    public string ApiBaseUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("AVCUE_REGISTRATION_API");
            if (string.IsNullOrWhiteSpace(env)) env = _settings.RegistrationApiBaseUrl;
            if (string.IsNullOrWhiteSpace(env)) env = DefaultApiBaseUrl;
            return env.TrimEnd('/');
        }
    }

    /// <summary>
    /// Derived from ApiBaseUrl, so overriding the server also moves this link.
    /// </summary>
    public string StoreUrl => ApiBaseUrl + "/store";

    // ── Public API ───────────────────────────────────────────────────────────

    public Task<RegistrationResult> ActivateAsync(string licenceKey, CancellationToken cancellationToken = default)
        => ActivateCoreAsync(licenceKey, isRefresh: false, cancellationToken);

    /// <summary>
    /// Resends the stored key through the same path as activation, differing only in the success
    /// message. Without a stored key it fails without contacting the server.
    /// </summary>
    public Task<RegistrationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_settings.RegistrationKey))
        {
            return Task.FromResult(RegistrationResult.Failure(
                "No licence key is stored.", isTransient: false));
        }
        return ActivateCoreAsync(_settings.RegistrationKey!, isRefresh: true, cancellationToken);
    }

    public async Task<RegistrationResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        var key = _settings.RegistrationKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            // There is nothing to release, so this succeeds without any server call or settings
            // change.
            return RegistrationResult.Success("This computer is not activated.");
        }

        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var payload = new DeactivateRequest(key!, MachineId);
            using var response = await _http.PostAsJsonAsync(ApiBaseUrl + "/api/licences/deactivate", payload, JsonOptions, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The body is read only for an error message. A success or 404 clears the licence
            // whatever the body contains, even when it is not valid JSON.
            var parsed = Deserialize<ActivationResponse>(body);
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            {
                // 404 is acceptable; it means whatever record the server had is already gone.
                ClearLicence();
                return RegistrationResult.Success("This computer has been released.");
            }

            var message = parsed?.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"The licence server returned HTTP {(int)response.StatusCode}.";
            }
            // Any other status leaves the stored licence untouched.
            return RegistrationResult.Failure(message, isTransient: false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation not requested through the caller's token, such as an HttpClient
            // timeout, is treated as a transient network failure.
            return HandleTransient("The licence server did not respond in time.");
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Could not reach the licence server to deactivate");
            return HandleTransient("Could not reach the licence server. Check the internet connection and try again.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Licence deactivation failed");
            return RegistrationResult.Failure("Deactivation failed: " + ex.Message, isTransient: false);
        }
        finally
        {
            // Released in finally so that an exception cannot leave later calls waiting on the
            // semaphore.
            _sync.Release();
        }
    }

    // ── Internals ────────────────────────────────────────────────────────────

    private async Task<RegistrationResult> ActivateCoreAsync(
        string licenceKey,
        bool isRefresh,
        CancellationToken cancellationToken)
    {
        // Normalisation runs before the pattern check, so padded or lower-case input is accepted
        // and the upper-case form is what gets sent and stored.
        var key = NormalizeKey(licenceKey);
        if (!KeyPattern.IsMatch(key))
        {
            return RegistrationResult.Failure(
                "That does not look like an AV-Cue licence key. Use the AVCU-XXXX-XXXX-XXXX format.",
                isTransient: false);
        }

        // Acquired only after validation, so a malformed key is rejected without waiting behind a
        // call already in flight.
        await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // On a first activation this read may create and save a new machine id.
            var machineId = MachineId;
            var payload = new ActivateRequest(key, machineId, Environment.MachineName, BuildPlatform());

            using var response = await _http.PostAsJsonAsync(ApiBaseUrl + "/api/licences/activate", payload, JsonOptions, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var parsed = Deserialize<ActivationResponse>(body);
            // An empty or non-JSON body is a non-transient failure even under a success status,
            // and settings are left as they were.
            if (parsed is null)
            {
                return RegistrationResult.Failure("The licence server returned an unexpected response.", isTransient: false);
            }

            // Both a success status and ok set to true are required. A 200 reply with ok false
            // falls through to the failure handling below.
            if (response.IsSuccessStatusCode && parsed.Ok)
            {
                // Server authoritative: store the date it reports, default to nothing if it omits it.
                _settings.RegistrationKey = key;
                _settings.RegistrationIsLicenced = true;
                _settings.RegistrationEdition = string.IsNullOrWhiteSpace(parsed.Edition) ? "Perpetual" : parsed.Edition;
                // ParseUtc also returns null for text it cannot read, so an unreadable date clears
                // any previously stored one.
                _settings.RegistrationUpdatesUntilUtc = ParseUtc(parsed.UpdatesUntil);
                _settings.RegistrationLastCheckedUtc = DateTime.UtcNow;
                _settings.RegistrationLastError = null;
                _settings.RegistrationLastErrorIsTransient = false;
                _settings.RegistrationMachineId = machineId;
                _store.Save(_settings);
                // If Save throws, the event is skipped and the general catch reports a
                // non-transient failure, although the in-memory settings were already changed.
                RaiseChanged();

                // The machine counts come straight from the reply and are not persisted, so only
                // this result carries them.
                return RegistrationResult.Success(
                    isRefresh ? "Licence refreshed." : "Licence activated.",
                    edition: _settings.RegistrationEdition,
                    updatesUntilUtc: _settings.RegistrationUpdatesUntilUtc,
                    machinesUsed: parsed.MachinesUsed,
                    maxMachines: parsed.MaxMachines);
            }

            var message = parsed.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"The licence server returned HTTP {(int)response.StatusCode}.";
            }

            // Only a refusal for the key already stored can touch settings. A rejected new key
            // leaves the current licence in place.
            if (string.Equals(key, _settings.RegistrationKey, StringComparison.OrdinalIgnoreCase))
            {
                // Server is explicitly telling us this key is no longer valid here.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
                {
                    // Only 404 and 409 revoke. The key itself stays stored, so RefreshAsync can
                    // still resend it, and other error statuses leave the licensed flag set.
                    _settings.RegistrationIsLicenced = false;
                    _settings.RegistrationLastCheckedUtc = DateTime.UtcNow;
                    _settings.RegistrationLastError = message;
                    _settings.RegistrationLastErrorIsTransient = false;
                    _store.Save(_settings);
                    RaiseChanged();
                }
            }

            return RegistrationResult.Failure(message, isTransient: false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return HandleTransient("The licence server did not respond in time.");
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Could not reach the licence server");
            return HandleTransient("Could not reach the licence server. Check the internet connection and try again.");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Licence activation failed");
            return RegistrationResult.Failure("Activation failed: " + ex.Message, isTransient: false);
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Called from the catch blocks of both activation and deactivation, so the save runs while the
    /// semaphore is still held and before finally releases it.
    /// </summary>
    private RegistrationResult HandleTransient(string message)
    {
        // Keep the current licence unchanged. Just record when we last tried and
        // surface this as a transient failure.
        _settings.RegistrationLastCheckedUtc = DateTime.UtcNow;
        _settings.RegistrationLastError = message;
        _settings.RegistrationLastErrorIsTransient = true;
        _store.Save(_settings);
        RaiseChanged();
        return RegistrationResult.Failure(message, isTransient: true);
    }

    /// <summary>
    /// Keeps RegistrationMachineId, so a later activation sends the same machine id as before.
    /// </summary>
    private void ClearLicence()
    {
        _settings.RegistrationKey = null;
        _settings.RegistrationIsLicenced = false;
        _settings.RegistrationEdition = null;
        _settings.RegistrationUpdatesUntilUtc = null;
        _settings.RegistrationLastCheckedUtc = DateTime.UtcNow;
        _settings.RegistrationLastError = null;
        _settings.RegistrationLastErrorIsTransient = false;
        _store.Save(_settings);
        RaiseChanged();
    }

    /// <summary>
    /// Because the awaits use ConfigureAwait(false), handlers may run on a thread-pool thread
    /// rather than on the caller's synchronisation context.
    /// </summary>
    private void RaiseChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null key becomes empty and then fails the pattern check instead of throwing.
    /// </summary>
    private static string NormalizeKey(string key)
        => (key ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Produces the OS description followed by the process architecture in parentheses, for example
    /// ending in "(X64)" for a 64-bit x86 process.
    /// </summary>
    private static string BuildPlatform()
        => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.ProcessArchitecture})";

    /// <summary>
    /// General invariant parsing is tried before the exact "yyyy-MM-dd HH:mm:ss" form. Both treat
    /// text without an offset as UTC, so a date-only value yields midnight UTC, and text with an
    /// offset is converted to UTC.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var dt))
        {
            return dt;
        }
        if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out dt))
        {
            return dt;
        }
        return null;
    }

    /// <summary>
    /// Returns default, which is null for the response class, for an empty body or JSON that does
    /// not fit T. Callers can therefore treat both as an unreadable reply without catching
    /// JsonException.
    /// </summary>
    private static T? Deserialize<T>(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return default;
        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    // ── Wire shapes ──────────────────────────────────────────────────────────

    private sealed record ActivateRequest(
        [property: JsonPropertyName("licence_key")] string LicenceKey,
        [property: JsonPropertyName("machine_id")] string MachineId,
        [property: JsonPropertyName("machine_name")] string MachineName,
        [property: JsonPropertyName("platform")] string Platform);

    private sealed record DeactivateRequest(
        [property: JsonPropertyName("licence_key")] string LicenceKey,
        [property: JsonPropertyName("machine_id")] string MachineId);

    /// <summary>
    /// Parsed from both activate and deactivate replies. Absent fields keep their defaults: ok
    /// stays false and the counts stay 0, so a reply without ok counts as a failure.
    /// </summary>
    private sealed class ActivationResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("edition")]
        public string? Edition { get; set; }

        [JsonPropertyName("updates_until")]
        public string? UpdatesUntil { get; set; }

        [JsonPropertyName("machines_used")]
        public int MachinesUsed { get; set; }

        [JsonPropertyName("max_machines")]
        public int MaxMachines { get; set; }
    }
}
