/*
 * Lists active render endpoints, each with its channel count, sample rate and whether it is the
 * system default. Refresh builds a new list and swaps it in under the lock, and readers get
 * whichever list was current. Failures while reading an endpoint, the default, or the enumeration
 * are caught, so a refresh ends with a shorter or empty list rather than an error. Dispose only
 * makes later Refresh calls do nothing.
 */
using AVCue.Core.Audio;
using NAudio.CoreAudioApi;

namespace AVCue.Media.Audio;

/// <summary>
/// Enumerates the WASAPI render endpoints that can play an output. Devices
/// come from MMDevice, not waveOut, so each one is reported with its own
/// channel count and mix format.
/// </summary>
public sealed class WasapiDeviceCatalog : IAudioDeviceCatalog
{
    private readonly object _sync = new();
    /// <summary>
    /// Replaced as a whole by Refresh and never changed in place, so a list a caller already holds
    /// stays the same.
    /// </summary>
    private List<AudioDeviceInfo> _devices = [];
    private string? _defaultDeviceId;
    private bool _disposed;

    public IReadOnlyList<AudioDeviceInfo> Devices
    {
        get
        {
            lock (_sync)
            {
                return _devices;
            }
        }
    }

    /// <summary>
    /// The operating-system default output. Null if WASAPI could not report it.
    /// </summary>
    public string? DefaultDeviceId
    {
        get
        {
            lock (_sync)
            {
                return _defaultDeviceId;
            }
        }
    }

    public void Refresh()
    {
        // After Dispose, the last snapshot stays available through Devices.
        if (_disposed)
        {
            return;
        }

        var devices = new List<AudioDeviceInfo>();
        string? defaultDeviceId = null;

        using var enumerator = new MMDeviceEnumerator();
        try
        {
            // If this lookup fails, the ID stays null, devices are still listed, and none is
            // flagged as default.
            using var defaultEndpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            defaultDeviceId = defaultEndpoint.ID;
        }
        catch (Exception)
        {
        }

        try
        {
            using var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in endpoints)
            {
                try
                {
                    int channels;
                    int sampleRate;
                    try
                    {
                        using var client = device.CreateAudioClient();
                        var mixFormat = client.MixFormat;
                        // A missing mix format counts as 2 channels, and a reported count is
                        // raised to at least 1.
                        channels = Math.Max(1, mixFormat?.Channels ?? 2);
                        sampleRate = mixFormat?.SampleRate ?? 48000;
                    }
                    catch (Exception)
                    {
                        // The mix format could not be read; the device still
                        // counts, as stereo at 48 kHz.
                        channels = 2;
                        sampleRate = 48000;
                    }

                    // The default flag is an ordinal match on the endpoint ID.
                    devices.Add(new AudioDeviceInfo(device.ID, SafeName(device), channels, sampleRate,
                        string.Equals(device.ID, defaultDeviceId, StringComparison.Ordinal)));
                }
                finally
                {
                    // Each endpoint is disposed once its details are read, so the list holds only
                    // plain values.
                    device.Dispose();
                }
            }
        }
        catch (Exception)
        {
        }

        lock (_sync)
        {
            // The new list and default replace the old ones together under one lock, so readers
            // never see one without the other.
            _devices = devices;
            _defaultDeviceId = defaultDeviceId ?? devices.FirstOrDefault(device => device.IsDefault)?.Id;
        }
    }

    private static string SafeName(MMDevice device)
    {
        try
        {
            // A blank name is replaced with a placeholder, and a name that throws when read gets a
            // different one.
            return string.IsNullOrWhiteSpace(device.FriendlyName) ? "Unnamed output" : device.FriendlyName;
        }
        catch (Exception)
        {
            return "Unknown output";
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
        }
    }
}
