using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AVCue.Core.Video;
using AVCue.Media.Video;

namespace AVCue.App.Video;

/// <summary>
/// A borderless, always-on-top window covering one physical display, with its own D3D11 swap chain.
/// </summary>
internal sealed class VideoOutputWindow : IVideoOutput
{
    /// <summary>
    /// Win32 SetWindowPos values: HWND_TOPMOST and the SWP_NOACTIVATE, SWP_FRAMECHANGED and
    /// SWP_SHOWWINDOW flags.
    /// </summary>
    private const int HwndTopmost = -1;
    private const int SwpNoActivate = 0x0010;
    private const int SwpFrameChanged = 0x0020;
    private const int SwpShowWindow = 0x0040;

    private readonly Window _window;
    private readonly VideoSurfaceHost _host;
    private readonly object _sync = new();

    // The newest switchable session is on the swap chain.
    // A manual override keeps the current context underneath it and suspends earlier override contexts.
    private Session? _current;
    private Session? _outgoing;
    private Session? _incoming;
    private Session? _held;
    // True while the outgoing picture is a one-shot snapshot of the visible blend rather than a live output.
    private bool _outgoingIsSnapshot;
    /// <summary>
    /// Pending means the fade is staged and waits for the incoming session's first frame. Active
    /// means the timer is blending.
    /// </summary>
    private bool _crossFadePending;
    private bool _crossFadeActive;
    private long _crossFadeStarted;
    private TimeSpan _crossFadeDuration;
    /// <summary>
    /// Bumped on every fade start, stop and finish, so a tick that blended outside the lock can
    /// tell that its fade is stale.
    /// </summary>
    private int _crossFadeGeneration;
    /// <summary>
    /// A session opened within this delay cancels the clear, so the last picture stays up instead
    /// of blinking to black.
    /// </summary>
    private const int DeferredClearDelayMs = 250;
    /// <summary>
    /// About 60 blend steps per second.
    /// </summary>
    private const int CrossFadeTickMs = 16;
    private int _deferredClearToken;
    private Timer? _crossFadeTimer;
    /// <summary>
    /// Layers of live outgoing sessions disposed mid-fade. The swap chain still uses them, so they
    /// are freed only after EndCrossFade.
    /// </summary>
    private readonly List<int> _pendingLayerRelease = [];
    private bool _disposed;

    private VideoOutputWindow(Window window, VideoSurfaceHost host, string displayId, DisplayInfo? display)
    {
        _window = window;
        _host = host;
        DisplayId = displayId;
        Display = display;
        _window.Closed += (_, _) => Closed = true;
    }

    /// <summary>Stable id of the display this window covers (or "preview").</summary>
    public string DisplayId { get; }

    /// <summary>Display bounds, or null for the preview window.</summary>
    public DisplayInfo? Display { get; }

    /// <summary>True once the underlying window no longer exists (closed by the user, or shut down).</summary>
    public bool Closed { get; private set; }

    /// <summary>Creates the borderless output window for one display and shows it.</summary>
    public static VideoOutputWindow CreateForDisplay(D3D11VideoDevice device, DisplayInfo display)
    {
        VideoSurfaceHost host = new(device, hideCursor: true);
        Window window = new()
        {
            Title = "AV-Cue output - " + display.Name,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            Cursor = System.Windows.Input.Cursors.None,
            Background = System.Windows.Media.Brushes.Black,
            Content = host,
        };

        // Position before the first paint so the window appears on the target display rather than flashing at
        // the primary monitor first.
        window.SourceInitialized += (_, _) => PositionOnDisplay(window, display);

        window.Show();
        host.EnsureReady();
        return new VideoOutputWindow(window, host, display.Id, display);
    }

    /// <summary>Creates the floating preview window and shows it.</summary>
    public static VideoOutputWindow CreatePreview(D3D11VideoDevice device)
    {
        VideoSurfaceHost host = new(device, hideCursor: false);
        Window window = new()
        {
            Title = "AV-Cue - video preview",
            Width = 640,
            Height = 400,
            MinWidth = 320,
            MinHeight = 200,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = true,
            Background = System.Windows.Media.Brushes.Black,
            Content = host,
        };

        window.Show();
        // Lay out first so the host has a size before its swap chain is built.
        window.UpdateLayout();
        host.EnsureReady();
        return new VideoOutputWindow(window, host, "preview", null);
    }

    /// <inheritdoc/>
    public IVideoOutputSession OpenSession() => OpenSession(TimeSpan.Zero);

    /// <inheritdoc/>
    public IVideoOutputSession OpenSession(TimeSpan crossFadeDuration) => OpenSession(crossFadeDuration, false);

    /// <inheritdoc/>
    public IVideoOutputSession OpenSession(TimeSpan crossFadeDuration, bool isOverride)
    {
        Session session;
        Session[] preempt;
        lock (_sync)
        {
            // Closed is checked too, because the user can close the window without Close being
            // called, which leaves _disposed false.
            if (Closed || _disposed)
            {
                throw new InvalidOperationException("The video output '" + DisplayId + "' was closed. Refresh displays and try again.");
            }

            // New work cancels any scheduled teardown; it must never erase a live display.
            _deferredClearToken++;
            session = new Session(this, _host.AcquireLayer(), isOverride);

            if (isOverride)
            {
                List<Session> suspended = new(2);

                // An unrelated pending fade may keep its already-known layers, but it must not become the
                // context behind the override. Suspend the transition rather than exposing an unowned layer.
                if (_outgoing is not null && !ReferenceEquals(_outgoing, _current))
                {
                    _outgoing.Detached = true;
                    suspended.Add(_outgoing);
                }
                StopCrossFadeLocked();

                // Preserve the base context once. If an override is already active, its predecessor stays on
                // hold; never replace the saved base context with that older override.
                Session? baseContext = _current;
                // Example: base A plays and override O1 opens, so A is held and O1 is current.
                // When O2 opens, O1 is suspended and A stays held.
                if (baseContext is { IsOverride: false })
                {
                    // Only one base context waits under an override. A different, older held
                    // context is suspended.
                    if (_held is not null && !ReferenceEquals(_held, baseContext))
                    {
                        _held.Detached = true;
                        suspended.Add(_held);
                    }

                    _held = baseContext;
                }
                else if (_current is { IsOverride: true })
                {
                    _current.Detached = true;
                    suspended.Add(_current);
                }

                _current = session;
                _outgoing = null;
                _incoming = null;
                _outgoingIsSnapshot = false;
                preempt = suspended.ToArray();
            }
            else if (_current is { IsOverride: true })
            {
                // A new timed cue targets the base context. The active override remains in charge until it
                // expires; the newest base target is promoted when the override disappears.
                if (_held is not null)
                {
                    _held.Detached = true;
                    preempt = [_held];
                }
                else
                {
                    preempt = [];
                }

                // The previously held base was detached above, so at most one base target waits.
                _held = session;
            }
            else if (crossFadeDuration <= TimeSpan.Zero || _current is null)
            {
                preempt = CollectActiveSessionsLocked();
                StopCrossFadeLocked();
                _current = session;
                _outgoing = null;
                _incoming = null;
                _outgoingIsSnapshot = false;
            }
            else
            {
                preempt = [];
                if (_incoming is not null || _outgoing is not null)
                {
                    // Rapid retargeting: freeze the visible blend into a one-shot snapshot, make the incoming
                    // context the sole live output, and fade that snapshot toward it.
                    int visibleLayer = _incoming?.Layer ?? _outgoing?.Layer ?? _current?.Layer ?? -1;
                    _host.Snapshot(visibleLayer);
                    // These are detached without a Preempted notice. From now on their Present,
                    // Clear and Opacity calls do nothing until they are disposed.
                    if (_outgoing is not null && !ReferenceEquals(_outgoing, _current))
                    {
                        _outgoing.Detached = true;
                    }
                    if (_current is not null)
                    {
                        _current.Detached = true;
                    }
                    _outgoing = null;
                    _incoming = session;
                    _current = session;
                    _outgoingIsSnapshot = true;
                }
                else
                {
                    // First fade: the previous context stays live as the outgoing layer while the new one is staged.
                    _outgoing = _current;
                    _incoming = session;
                    _current = session;
                    _outgoingIsSnapshot = false;
                }

                _crossFadeDuration = crossFadeDuration;
                // The fade is only staged here. It starts on the incoming session's first frame,
                // so the old picture stays fully visible until the new video has one.
                _crossFadePending = true;
                _crossFadeActive = false;
                _crossFadeStarted = 0;
            }
        }

        // Preempted sessions are notified after the output lock is released.
        foreach (Session displaced in preempt) displaced.RaisePreempted();
        return session;
    }

    /// <summary>Closes the output window. Ends any session bound to it.</summary>
    public void Close()
    {
        // Closed is set by the window's Closed event, so a window the user already closed is not
        // closed again.
        if (Closed) return;
        lock (_sync)
        {
            _disposed = true;
            _deferredClearToken++;
            _crossFadeTimer?.Dispose();
            _crossFadeTimer = null;
            _crossFadeActive = false;
            _crossFadePending = false;
            _host.EndCrossFade();
            _host.Clear();
        }
        // Close may be called from any thread, but the window must be closed on its dispatcher
        // thread.
        if (_window.Dispatcher.CheckAccess()) _window.Close();
        else _window.Dispatcher.BeginInvoke(_window.Close);
    }

    private void Present(Session session, VideoFrame frame)
    {
        lock (_sync)
        {
            if (session.Detached) return;
            // A context under cover must not light the output: remember the newest frame for the return.
            if (ReferenceEquals(session, _held))
            {
                session.LastFrame = frame;
                return;
            }
            // Sessions that are neither current nor outgoing drop their frames.
            if (!ReferenceEquals(session, _current) && !ReferenceEquals(session, _outgoing)) return;
            // The incoming session's first frame starts the staged fade.
            if (ReferenceEquals(session, _incoming) && _crossFadePending && !_crossFadeActive) BeginCrossFadeLocked();
            if (_crossFadeActive && !ReferenceEquals(session, _incoming) && !ReferenceEquals(session, _outgoing)) return;

            _host.Present(session.Layer, frame);
        }
    }

    private void Refresh(Session session)
    {
        lock (_sync)
        {
            if (session.Detached) return;
            // During a fade each tick refreshes the composite, so single-layer refreshes are
            // skipped.
            if (_crossFadeActive) return;
            if (ReferenceEquals(session, _current)) _host.Refresh(session.Layer);
        }
    }

    private void SetScalingMode(Session session, VideoScalingMode mode)
    {
        lock (_sync)
        {
            if (!session.Detached && session.Layer >= 0) _host.SetScalingMode(session.Layer, mode);
        }
    }

    private void SetOpacity(Session session, float opacity)
    {
        lock (_sync)
        {
            if (session.Detached) return;
            // During a fade the mix drives visibility. The stored Opacity is applied when the fade
            // finishes.
            if (!_crossFadeActive && session.Layer >= 0) _host.SetLayerOpacity(session.Layer, opacity);
        }
    }

    private void ClearSession(Session session)
    {
        lock (_sync)
        {
            if (session.Detached) return;
            if (!_crossFadeActive && ReferenceEquals(session, _current))
            {
                // An override with a base held underneath leaves the output as it is rather than
                // blanking it.
                if (session.IsOverride && _held != null) return;
                _host.Clear();
            }
        }
    }

    /// <summary>
    /// clearIfEmpty false comes from DisposeDeferred and delays the clear by DeferredClearDelayMs.
    /// </summary>
    private void DisposeSession(Session session, bool clearIfEmpty = true)
    {
        bool releaseLayer = false;
        Session? restored = null;
        lock (_sync)
        {
            // Detached first, so no frame from this session lands while the state below is
            // unwound.
            session.Detached = true;
            bool wasHeld = ReferenceEquals(_held, session);
            bool wasIncoming = ReferenceEquals(_incoming, session);
            bool wasOutgoing = ReferenceEquals(_outgoing, session);

            if (wasHeld)
            {
                _held = null;
            }

            if (wasIncoming)
            {
                _incoming = null;
                if (_crossFadeActive)
                {
                    // Abandon the running fade and clear the output.
                    _crossFadeTimer?.Dispose();
                    _crossFadeTimer = null;
                    _crossFadeActive = false;
                    _crossFadePending = false;
                    _crossFadeGeneration++;
                    _outgoing = null;
                    _outgoingIsSnapshot = false;
                    _host.EndCrossFade();
                    // An abandoned running fade always clears at once, whatever clearIfEmpty says.
                    ClearOrDeferLocked(true);
                    ReleasePendingLayersLocked();
                }
                else
                {
                    _crossFadePending = false;
                    _host.EndCrossFade();
                    // The fade was staged but never started. A live outgoing simply becomes
                    // current again; a snapshot has nothing to fall back to, so the output is
                    // cleared.
                    if (_outgoing != null && !_outgoingIsSnapshot)
                    {
                        _current = _outgoing;
                        _outgoing = null;
                    }
                    else
                    {
                        _outgoing = null;
                        _outgoingIsSnapshot = false;
                        ClearOrDeferLocked(clearIfEmpty);
                    }
                }
            }

            // While a fade runs, the outgoing context remains owned by the swap chain until EndCrossFade.
            if (wasOutgoing && _crossFadeActive && !_outgoingIsSnapshot)
            {
                _pendingLayerRelease.Add(session.Layer);
            }
            else
            {
                releaseLayer = session.Layer >= 0;
            }

            if (ReferenceEquals(_current, session))
            {
                // An override ending with a base held underneath promotes that base back to
                // current.
                if (session.IsOverride && _held is not null)
                {
                    restored = _held;
                    _held = null;
                    _current = restored;
                }
                else
                {
                    _current = null;
                }
            }
            if (ReferenceEquals(_outgoing, session)) _outgoing = null;
            if (ReferenceEquals(_incoming, session)) _incoming = null;

            if (!_crossFadeActive && _current is null && _outgoing is null && _incoming is null)
            {
                ClearOrDeferLocked(clearIfEmpty);
            }
        }
        // Layer release and the restored picture happen after the lock is released.
        if (releaseLayer) _host.ReleaseLayer(session.Layer);
        if (restored is not null)
        {
            try
            {
                // The restored context shows the newest frame it sent while covered, or a refresh
                // of its layer if none arrived.
                if (restored.LastFrame is not null) _host.Present(restored.Layer, restored.LastFrame);
                else _host.Refresh(restored.Layer);
            }
            catch (Exception)
            {
                // A stale captured frame presentation failure must not abort session teardown.
            }
        }
    }

    private void ClearOrDeferLocked(bool clearIfEmpty)
    {
        if (clearIfEmpty)
        {
            _host.Clear();
            return;
        }
        // Any later open, Close or deferred clear bumps the token, which cancels this clear.
        int token = ++_deferredClearToken;
        _ = Task.Run(async () =>
        {
            await Task.Delay(DeferredClearDelayMs).ConfigureAwait(false);
            try
            {
                lock (_sync)
                {
                    // The clear is skipped if the output was closed, a newer token was issued, a
                    // fade is running, or any session became live again.
                    if (_disposed || token != _deferredClearToken) return;
                    if (_crossFadeActive) return;
                    if (_current is not null || _outgoing is not null || _incoming is not null) return;
                    _host.Clear();
                }
            }
            catch (Exception)
            {
                // A dispatcher or HWND failure during delayed teardown must not become an AppDomain exception.
            }
        }, CancellationToken.None);
    }

    private void BeginCrossFadeLocked()
    {
        if (_incoming is null) return;
        _crossFadePending = false;
        _crossFadeActive = true;
        _crossFadeStarted = Stopwatch.GetTimestamp();
        _crossFadeGeneration++;

        // A snapshot outgoing has no layer of its own; a live outgoing passes its layer.
        if (_outgoingIsSnapshot) _host.BeginCrossFade(-1, _incoming.Layer, outgoingIsSnapshot: true);
        else _host.BeginCrossFade(_outgoing?.Layer ?? -1, _incoming.Layer, outgoingIsSnapshot: false);

        // A one-shot timer, rescheduled at the end of each tick, so ticks never overlap.
        _crossFadeTimer = new Timer(OnCrossFadeTick, null, CrossFadeTickMs, Timeout.Infinite);
    }

    private void OnCrossFadeTick(object? state)
    {
        long tickStarted = Stopwatch.GetTimestamp();
        int generation;
        float mix;
        lock (_sync)
        {
            if (_disposed || !_crossFadeActive || _incoming is null)
            {
                _crossFadeTimer?.Dispose();
                _crossFadeTimer = null;
                return;
            }

            generation = _crossFadeGeneration;
            TimeSpan elapsed = Stopwatch.GetElapsedTime(_crossFadeStarted);
            // Example: 300 ms into a 1 s fade gives a mix of 0.3. A zero duration jumps straight
            // to 1.
            mix = _crossFadeDuration <= TimeSpan.Zero ? 1f : (float)Math.Clamp(elapsed.TotalSeconds / _crossFadeDuration.TotalSeconds, 0, 1);
        }

        // Blend outside the lock, then re-check the generation before advancing or ending the fade.
        _host.SetMix(mix);
        _host.RefreshComposite();

        lock (_sync)
        {
            // A stale tick returns without rescheduling. The newer fade runs its own timer.
            if (_disposed || !_crossFadeActive || _crossFadeGeneration != generation) return;
            if (mix >= 1f)
            {
                FinishCrossFadeLocked();
                return;
            }

            int elapsedMs = (int)Stopwatch.GetElapsedTime(tickStarted).TotalMilliseconds;
            // Example: a tick that took 5 ms schedules the next one in 11 ms. A tick of 16 ms or
            // longer still waits 1 ms.
            int delay = Math.Max(1, CrossFadeTickMs - elapsedMs);
            _crossFadeTimer?.Change(delay, Timeout.Infinite);
        }
    }

    private void FinishCrossFadeLocked()
    {
        _crossFadeTimer?.Dispose();
        _crossFadeTimer = null;
        _crossFadeActive = false;
        _crossFadeGeneration++;
        _outgoing = null;
        _outgoingIsSnapshot = false;
        _host.EndCrossFade();

        // Reapplies the opacity the incoming session asked for while the mix was in charge.
        if (_incoming is not null) _host.SetLayerOpacity(_incoming.Layer, _incoming.Opacity);
        _incoming = null;
        // Frees the layers of outgoing sessions that were disposed while the fade ran.
        ReleasePendingLayersLocked();
    }

    private void StopCrossFadeLocked()
    {
        _crossFadeTimer?.Dispose();
        _crossFadeTimer = null;
        _crossFadeActive = false;
        _crossFadePending = false;
        _crossFadeGeneration++;
        _outgoing = null;
        _outgoingIsSnapshot = false;
        _host.EndCrossFade();
        ReleasePendingLayersLocked();
    }

    private Session[] CollectActiveSessionsLocked()
    {
        List<Session> sessions = new(3);

        AddSession(_current, sessions);
        AddSession(_outgoing, sessions);
        AddSession(_incoming, sessions);

        // Detached before the lock is released, so none of them can present after the cut.
        foreach (Session session in sessions) session.Detached = true;
        return [.. sessions];
    }

    private void ReleasePendingLayersLocked()
    {
        if (_pendingLayerRelease.Count == 0) return;
        foreach (var layer in _pendingLayerRelease)
        {
            _host.ReleaseLayer(layer);
        }
        _pendingLayerRelease.Clear();
    }

    private static void AddSession(Session? session, List<Session> sessions)
    {
        // Duplicates are dropped because _current is usually also _incoming.
        if (session is not null && !sessions.Contains(session)) sessions.Add(session);
    }

    private static void PositionOnDisplay(Window window, DisplayInfo display)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        // No window handle yet means there is nothing to position.
        if (handle == IntPtr.Zero) return;

        // Device pixels straight from Windows: no DPI guessing on scaled monitors.
        SetWindowPos(handle, new IntPtr(HwndTopmost), display.BoundsX, display.BoundsY,
            display.Width, display.Height,
            SwpNoActivate | SwpFrameChanged | SwpShowWindow);
    }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr window,
        IntPtr insertAfter,
        int x,
        int y,
        int width,
        int height,
        int flags);

    /// <summary>One run's handle on an output. Implements Core's seam; owned by one player cue.</summary>
    private sealed class Session : IVideoOutputSession
    {
        /// <summary>
        /// Nulled on dispose, so every later call on this session does nothing.
        /// </summary>
        private VideoOutputWindow? _owner;
        private VideoScalingMode _scalingMode;
        private float _opacity = 1f;

        public Session(VideoOutputWindow owner, int layer, bool isOverride)
        {
            _owner = owner;
            Layer = layer;
            IsOverride = isOverride;
        }

        public int Layer { get; }
        public bool IsOverride { get; }
        public VideoFrame? LastFrame { get; set; }
        public bool Detached { get; set; }

        public event EventHandler? Preempted;

        public void Present(VideoFrame frame) => _owner?.Present(this, frame);
        public void Refresh() => _owner?.Refresh(this);

        public VideoScalingMode ScalingMode
        {
            get => _scalingMode;
            set
            {
                // The value is kept even when the session is detached or disposed.
                _scalingMode = value;
                _owner?.SetScalingMode(this, value);
            }
        }

        public float Opacity
        {
            get => _opacity;
            set
            {
                // Example: 1.5 is stored as 1, and -0.2 as 0.
                _opacity = Math.Clamp(value, 0f, 1f);
                _owner?.SetOpacity(this, _opacity);
            }
        }

        public void Clear() => _owner?.ClearSession(this);

        public void DisposeDeferred()
        {
            // Whichever dispose runs first takes the owner, so the layer is never freed twice.
            VideoOutputWindow? owner = Interlocked.Exchange(ref _owner, null);
            owner?.DisposeSession(this, clearIfEmpty: false);
        }

        internal void RaisePreempted() => Preempted?.Invoke(this, EventArgs.Empty);

        public void Dispose()
        {
            VideoOutputWindow? owner = Interlocked.Exchange(ref _owner, null);
            owner?.DisposeSession(this);
        }
    }
}
