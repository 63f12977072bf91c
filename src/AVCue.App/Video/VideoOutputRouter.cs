/*
 * Maps a cue's display ids to video outputs, creating one window per display on a shared D3D11
 * device, and falls back to a preview window when nothing can be routed. Public entry points
 * re-invoke themselves on the dispatcher when called from another thread, so the window table and
 * device are only touched there. WarmUp remembers its request so ChangeGpu can rebuild the same
 * windows on a new device. Refresh drops stale windows, and Dispose closes everything.
 */
using AVCue.Core.Cues;
using AVCue.Core.Video;
using AVCue.Media.Video;
using System.Windows.Threading;

namespace AVCue.App.Video;

/// <summary>
/// Owns the shared D3D11 device and one output window per display.
/// All work is marshalled onto the WPF dispatcher.
/// </summary>
public sealed class VideoOutputRouter : IVideoOutputRouter, IDisposable
{
    private readonly IDisplayCatalog _displays;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Read at each resolve and warm-up rather than cached, so a policy change takes effect on the
    /// next call; the default of true keeps the primary display out of explicit routes.
    /// </summary>
    private readonly Func<bool> _keepEditorVisible;
    /// <summary>
    /// Holds at most one window per display id; a closed entry stays until it is replaced on next
    /// use.
    /// </summary>
    private readonly Dictionary<string, VideoOutputWindow> _windows = new(StringComparer.Ordinal);
    private D3D11VideoDevice _device;
    private VideoOutputWindow? _preview;
    private bool _previewOverlay;
    private bool _warmAllSecondary;
    /// <summary>
    /// The last warm-up request, replayed by ChangeGpu to rebuild the same windows on the new
    /// device.
    /// </summary>
    private HashSet<string> _warmDisplayIds = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>Whether the preview window is added alongside display outputs.</summary>
    public bool PreviewOverlayEnabled => _previewOverlay;

    public VideoOutputRouter(
        IDisplayCatalog displays,
        Dispatcher dispatcher,
        long? gpuLuid = null,
        Func<bool>? keepEditorVisible = null)
    {
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _keepEditorVisible = keepEditorVisible ?? (() => true);
        _device = new D3D11VideoDevice(gpuLuid);
    }

    public IReadOnlyList<IVideoOutput> Resolve(IReadOnlyList<string> displayIds)
    {
        ArgumentNullException.ThrowIfNull(displayIds);
        // Invoke blocks until the dispatcher has run ResolveCore, so callers on other threads get
        // the finished list.
        if (_dispatcher.CheckAccess()) return ResolveCore(displayIds);
        return _dispatcher.Invoke(() => ResolveCore(displayIds));
    }

    public void Refresh()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(Refresh);
            return;
        }

        var displays = _displays.Displays;
        // Iterates a snapshot because entries are removed inside the loop; a removed window is
        // recreated by the next Resolve or warm-up that targets it.
        foreach (var (id, window) in _windows.ToArray())
        {
            var display = displays.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
            // Drops windows whose display is gone, which were closed, or whose catalog entry no
            // longer equals the one they were made for.
            if (display is null || window.Closed || !window.Display.Equals(display))
            {
                window.Close();
                _windows.Remove(id);
            }
        }
    }

    public void WarmUp(bool allSecondary, IReadOnlyCollection<string> displayIds)
    {
        ArgumentNullException.ThrowIfNull(displayIds);
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => WarmUp(allSecondary, displayIds));
            return;
        }

        _warmAllSecondary = allSecondary;
        // Copied so later changes to the caller's collection don't alter what ChangeGpu replays.
        _warmDisplayIds = new HashSet<string>(displayIds, StringComparer.OrdinalIgnoreCase);

        // Eager warm-up enumerates from _displays directly, never through
        // ResolveCore — resolution falls back to the preview window when no
        // secondary exists.
        var displays = _displays.Displays;
        // Default routing warms every non-primary display; explicit routing warms the listed
        // displays, and the primary only when the editor need not stay visible, matching
        // ResolveCore's choice.
        var targets = allSecondary
            ? displays.Where(display => !display.IsPrimary)
            : displays.Where(display =>
                displayIds.Contains(display.Id)
                && (!display.IsPrimary || !_keepEditorVisible()));
        foreach (var display in targets) GetDisplayWindow(display);
    }

    /// <summary>Recreate every output window on a new adapter.</summary>
    public void ChangeGpu(long? gpuLuid)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => ChangeGpu(gpuLuid));
            return;
        }

        if (_disposed) return;
        foreach (var window in _windows.Values)
        {
            // Close failures are ignored so one bad window doesn't stop the rest from closing.
            try { window.Close(); } catch { /* best effort */ }
        }

        _windows.Clear();
        try { _preview?.Close(); } catch { /* best effort */ }
        _preview = null;
        // The old device is disposed only after every window made on it is closed; the new device
        // then gets the remembered warm-up set, and other windows appear lazily on the next
        // Resolve.
        _device.Dispose();
        _device = new D3D11VideoDevice(gpuLuid);
        WarmUp(_warmAllSecondary, _warmDisplayIds);
    }

    /// <summary>Toggles the editor preview surface.</summary>
    public void TogglePreviewOverlay()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(TogglePreviewOverlay);
            return;
        }

        // Only later Resolve calls see the change; lists already returned keep their outputs.
        _previewOverlay = !_previewOverlay;
    }

    private IReadOnlyList<IVideoOutput> ResolveCore(IReadOnlyList<string> displayIds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var displays = _displays.Displays;
        var targets = new List<DisplayInfo>();
        // An empty id list means default routing: all non-primary displays, whatever the
        // keep-editor-visible policy.
        if (displayIds.Count == 0)
        {
            targets.AddRange(displays.Where(static d => !d.IsPrimary));
        }
        else
        {
            foreach (var id in displayIds)
            {
                var display = displays.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
                // Unknown ids are skipped and repeats collapse, e.g. ids "B" and "b" both match
                // display B, which is added once.
                if (display is null || targets.Any(t => t.Id == display.Id)) continue;
                if (display.IsPrimary && _keepEditorVisible()) continue;
                targets.Add(display);
            }
        }

        // With nothing routable, such as a lone primary display under default routing, output goes
        // to the preview window.
        if (targets.Count == 0) return [GetPreview()];

        var outputs = new List<IVideoOutput>(targets.Count);
        foreach (var display in targets) outputs.Add(GetDisplayWindow(display));
        if (_previewOverlay && targets.Count > 0)
        {
            var preview = GetPreview();
            if (!outputs.Contains(preview)) outputs.Add(preview);
        }

        return outputs;
    }

    private VideoOutputWindow GetDisplayWindow(DisplayInfo display)
    {
        if (_windows.TryGetValue(display.Id, out var existing) && !existing.Closed) return existing;
        existing?.Close();
        var window = VideoOutputWindow.CreateForDisplay(_device, display);
        _windows[display.Id] = window;
        return window;
    }

    private VideoOutputWindow GetPreview()
    {
        if (_preview is { Closed: false }) return _preview;
        _preview?.Close();
        _preview = VideoOutputWindow.CreatePreview(_device);
        return _preview;
    }

    public void Dispose()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(Dispose);
            return;
        }

        if (_disposed) return;
        // Set first so later Resolve calls throw and ChangeGpu returns without building a new
        // device.
        _disposed = true;
        foreach (var window in _windows.Values)
        {
            try { window.Close(); } catch { /* best effort */ }
        }

        _windows.Clear();
        try { _preview?.Close(); } catch { /* best effort */ }
        _preview = null;
        _device.Dispose();
    }
}
