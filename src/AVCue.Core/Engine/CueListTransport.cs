using AVCue.Core.Cues;
using AVCue.Core.Show;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AVCue.Core.Engine;

/// <summary>
/// Plays the cues of a cue list: turns a playhead (<see cref="NextCueIndex"/>) and Go into
/// sequential, path-exclusive playback of media cues.
/// </summary>
/// <remarks>
/// THREADING: all state is guarded by an internal lock. Cue playback runs on background
/// tasks; the events (<see cref="Changed"/>, <see cref="PlayheadMoved"/>) are raised from
/// those task threads, never under the lock — subscribers that need a UI thread must
/// marshal themselves.
/// TIMING: every wait in the chain goes through <see cref="TimeProvider"/>, so tests
/// substitute virtual time instead of sleeping.
/// </remarks>
public sealed class CueListTransport : IDisposable
{
    private readonly CueList _cueList;
    private readonly IMediaSource _media;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly object _sync = new();

    private readonly HashSet<IMediaSession> _sessions = [];

    /// <summary>
    /// Outgoing sessions of a cross-fade or fade-out/in transition, kept apart from
    /// <see cref="_sessions"/> while they fade.
    /// </summary>
    private readonly List<IMediaSession> _transitioning = [];
    private readonly Dictionary<Cue, IMediaSession> _sessionsByCue = new();

    /// <summary>
    /// Cues currently running, with their nesting depth. A GOTO jump can
    /// legitimately re-enter a cue whose previous visit has not finished (re-trigger
    /// without restart): the same cue then has two concurrent visits, each
    /// finishing on its own. The count keeps the cue listed while its sibling visit
    /// is still running, and drops it once every visit has finished.
    /// </summary>
    private readonly Dictionary<Cue, int> _active = new();

    private CancellationTokenSource? _cueCts;
    private CancellationTokenSource? _groupCts;
    private int _generation;
    private int _nextIndex;
    private int _pendingGotoIndex = -1;
    private Cue? _currentCue;
    private CueState _state = CueState.Idle;
    private bool _disposed;
    private Cue? _startCue;
    private GotoCue? _pendingGotoCue;
    private Cue? _pendingGotoTarget;
    private TaskCompletionSource? _groupResume;

    /// <param name="cueList">The list to play. Its <see cref="CueList.Cues"/> collection is
    /// read live, so cues added later are picked up by <see cref="NotifyCuesChanged"/>.</param>
    /// <param name="media">Factory for media sessions; the disposable seam to native media
    /// (see <see cref="IMediaSource"/>).</param>
    public CueListTransport(
        CueList cueList,
        IMediaSource media,
        TimeProvider? time = null,
        ILogger<CueListTransport>? logger = null)
    {
        _cueList = cueList ?? throw new ArgumentNullException(nameof(cueList));
        _media = media ?? throw new ArgumentNullException(nameof(media));
        _time = time ?? TimeProvider.System;
        _log = logger ?? NullLogger<CueListTransport>.Instance;
    }

    /// <summary>State changed (running, pausing between batches, done). Fires off the
    /// playback threads — see the class notes.</summary>
    public event EventHandler? Changed;

    /// <summary>The playhead (<see cref="NextCueIndex"/>) moved past a volume cue. The payload
    /// is the new next cue (null at the end of the list). Like <see cref="Changed"/>, fires
    /// off the playback threads.</summary>
    public event EventHandler<Cue?>? PlayheadMoved;

    /// <summary>
    /// A Stop cue with <see cref="StopCue.TargetCueListId"/> set asks the engine to stop a
    /// <i>different</i> list (a Master Stop alongside a playing cue). The transport cannot
    /// reach other lists itself, so it surfaces the request and leaves the resolution —
    /// which list id means which list, or a running show's stop-all — to whoever embeds
    /// the transport. Fires off the playback threads, like the other events.
    /// </summary>
    public event EventHandler<StopRequestedEventArgs>? StopRequested;

    /// <summary>The list being played (identity is stable; contents may change).</summary>
    public CueList CueList => _cueList;

    /// <summary>Transport's own state machine.</summary>
    public CueState State { get { lock (_sync) return _state; } }

    /// <summary>The cue being played or about to play, or null before the first Go.</summary>
    public Cue? CurrentCue { get { lock (_sync) return _currentCue; } }

    /// <summary>True when at least one active media session can pause and is not paused.</summary>
    /// <remarks>
    /// This is deliberately transport-wide (not per-cue): Pause/Resume is a global show
    /// action that holds every active media session in the entire transport (including
    /// cues nested inside groups) at once.
    /// </remarks>
    public bool CanPauseMedia
    {
        get { lock (_sync) return _sessions.Any(session => session.CanPause && !session.IsPaused); }
    }

    /// <summary>
    /// True while at least one active media session is paused. Together with
    /// <see cref="CanPauseMedia"/> this gives a Pause/Resume control its two modes from a
    /// single place — the transport is the only thing that knows which sessions are
    /// actually in flight.
    /// </summary>
    public bool IsMediaPaused { get { lock (_sync) return _sessions.Any(session => session.IsPaused); } }

    /// <summary>
    /// Pauses every active media session that can pause (see <see cref="CanPauseMedia"/> for
    /// why the whole transport rather than a single cue). Raises <see cref="Changed"/> so a
    /// bound UI refreshes even when nothing else about the transport changed.
    /// </summary>
    public void PauseMedia()
    {
        IMediaSession[] sessions;
        // Sessions are called outside the lock on a snapshot. One session throwing does not keep
        // the others from pausing.
        lock (_sync)
            sessions = _sessions.Where(session => session.CanPause).ToArray();
        foreach (var session in sessions)
        {
            try { session.Pause(); }
            catch (Exception) { }
        }
        RaiseChanged();
    }

    /// <summary>Resumes every paused active media session (see <see cref="PauseMedia"/>).</summary>
    public void ResumeMedia()
    {
        IMediaSession[] sessions;
        lock (_sync)
            sessions = _sessions.Where(session => session.IsPaused).ToArray();
        foreach (var session in sessions)
        {
            try { session.Resume(); }
            catch (Exception) { }
        }
        RaiseChanged();
    }

    /// <summary>Snapshot of the cues currently running — every group/simultaneous/
    /// GOTO branch, not just the single <see cref="CueState"/>-driving control
    /// chain. A simultaneous group's sibling or a GOTO re-entrance can leave several at once.</summary>
    public IReadOnlyList<Cue> ActiveCues { get { lock (_sync) return _active.Keys.ToArray(); } }

    /// <summary>Index in <see cref="CueList.Cues"/> of the next top-level cue to run.</summary>
    public int NextCueIndex { get { lock (_sync) return _nextIndex; } }

    /// <summary>
    /// Counts every cue start and every Panic, so a surface that renders playback state (e.g. a
    /// remote's Transport line) can tell "a new run was just triggered" apart from the prior run's
    /// terminal state — even when that prior run ended in the same <see cref="CueState"/> the
    /// new run starts in.
    /// </summary>
    public int Generation { get { lock (_sync) return _generation; } }

    /// <summary>
    /// Playback position of the media session currently playing <paramref name="cue"/>, read
    /// live from the session. Null when <paramref name="cue"/> isn't currently playing.
    /// </summary>
    public TimeSpan? GetPosition(Cue cue)
    {
        IMediaSession? session;
        lock (_sync) { _sessionsByCue.TryGetValue(cue, out session); }
        return session?.Position;
    }

    /// <summary>
    /// Seeks <paramref name="cue"/>'s currently-playing media session to
    /// <paramref name="position"/> from the start of its media. Returns true when the
    /// session accepted the seek (the <see cref="IMediaSession.CanSeek"/> capability check
    /// asked first); false when the cue isn't currently playing, the session can't seek, or
    /// the seek threw — a failure gets logged, not propagated.
    /// </summary>
    public bool TrySeek(Cue cue, TimeSpan position)
    {
        IMediaSession? session;
        lock (_sync) { _sessionsByCue.TryGetValue(cue, out session); }
        if (session is null) return false;
        if (!session.CanSeek) return false;
        try
        {
            session.Seek(position);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Seek failed for cue {Number} ({Name})", cue.Number, cue.Name);
            return false;
        }
    }

    /// <summary>True while Go can do something (there is a next cue, or a group is waiting).</summary>
    public bool CanGo { get { lock (_sync) return !_disposed && (_groupResume is not null || NextPlayableIndex(_nextIndex) < _cueList.Cues.Count); } }

    /// <summary>
    /// Go (QLab: spacebar): if a group is waiting, resumes it; otherwise runs the next cue
    /// from its own pre-wait.
    /// </summary>
    public void Go() => Go(resumeGroup: true);

    private void Go(bool resumeGroup, bool restart = false)
    {
        TaskCompletionSource? resume;
        lock (_sync)
        {
            var index = _nextIndex;
            while (index >= 0 && index < _cueList.Cues.Count && _cueList.Cues[index] is SectionCue)
                index++;
            // When the next runnable cue is a volume cue, the waiting group keeps its resume
            // handle. That Go runs the volume cue, and the group stays paused until a later Go.
            if (index >= 0 && index < _cueList.Cues.Count && _cueList.Cues[index] is VolumeCue)
                resume = null;
            else
            {
                resume = _groupResume;
                _groupResume = null;
            }
        }
        // GoTo and GoToNext pass resumeGroup false. Any waiting group has already been taken out
        // of _groupResume above, so a new chain starts instead of the group continuing.
        if (resumeGroup && resume is not null)
        {
            resume.TrySetResult();
            RaiseChanged();
            return;
        }

        StartCue(restart: restart);
    }

    /// <summary>
    /// Starts the chain at the playhead — or, when <paramref name="forcedIndex"/> is given,
    /// at that index instead (a GOTO jump). <paramref name="expectedGeneration"/> guards the
    /// goto path: the target resolution can span awaits, and if a Panic (or another goto)
    /// bumped the generation meanwhile, the jump must not resurrect playback that was just
    /// stopped — the jump is dropped instead.
    /// </summary>
    private void StartCue(
        int? forcedIndex = null,
        int? expectedGeneration = null,
        bool restart = false)
    {
        int index;
        List<Cue> chain;
        Cue firstCue;
        Cue? loadStartCue;
        int generation;
        CancellationToken ct;
        CueStartGate gate;
        (IMediaSession Session, bool IsAudioCue)[] previousSessions;
        CancellationTokenSource? previousCts;
        bool alreadyAtPlayhead;
        bool startedTransparentSkip = false;
        GotoCue? transparentGoto = null;
        Cue? transparentSkipCue = null;
        StopCue? targetedStop = null;

        lock (_sync)
        {
            if (_disposed) return;

            if (expectedGeneration is { } expected && _generation != expected) return;
            if (forcedIndex is { } forced) _nextIndex = forced;
            if (_nextIndex < 0 || _nextIndex >= _cueList.Cues.Count) return;
            while (_nextIndex >= 0 && _nextIndex < _cueList.Cues.Count && _cueList.Cues[_nextIndex] is SectionCue)
                _nextIndex++;
            if (_nextIndex >= _cueList.Cues.Count) return;
            index = _nextIndex;
            // Go on the cue already at the playhead does nothing while it is pre-waiting, running
            // or paused, because the playhead only moves on when the chain finishes. Only restart
            // gets past this. Because the current cue is the chain's last cue, the check matches
            // only when that cue also sits at the playhead.
            alreadyAtPlayhead = !restart && _currentCue is not null && ReferenceEquals(_cueList.Cues[index], _currentCue) &&
                                _state is CueState.Running or CueState.PreWait or CueState.Paused;
            if (alreadyAtPlayhead)
                return;

            chain = BuildChain(index);
            firstCue = chain[0];

            // A volume cue adjusts the already-playing target without becoming the current
            // cue: the playhead moves past it and its pre-wait, change and post-wait run on
            // their own.
            if (chain.Count == 1 && firstCue is VolumeCue volume)
            {
                _nextIndex = NextPlayableIndex(index + 1);
                _startCue = null;
                var volumeToken = _cueCts?.Token ?? CancellationToken.None;
                _ = ApplyVolumeCueAsync(volume, volumeToken);
                startedTransparentSkip = true;

                transparentSkipCue = _nextIndex < _cueList.Cues.Count ? _cueList.Cues[_nextIndex] : null;
                generation = _generation;
                gate = new CueStartGate(0, _time);
                ct = volumeToken;
                loadStartCue = null;
                previousSessions = [];
                previousCts = null;
            }
            else
            {
                if (chain.Count == 1 && firstCue is GotoCue gotoCue)
                    transparentGoto = gotoCue;

                if (chain.Count == 1 && firstCue is StopCue stopCue && !string.IsNullOrEmpty(stopCue.TargetCueNumber))
                    targetedStop = stopCue;
                loadStartCue = _startCue;
                _startCue = null;

                // A goto recorded by the previous chain must not redirect the end of this one.
                _pendingGotoIndex = -1;
                _pendingGotoCue = null;
                _pendingGotoTarget = null;
                // Bumping the generation makes every task of the earlier chain stale. Those tasks
                // compare their captured generation and stop without touching state.
                _generation++;
                generation = _generation;
                // The group token is what the previous chain's group fade-outs run under.
                // Cancelling it ends them when a new chain takes over.
                _groupCts?.Cancel();
                _groupCts?.Dispose();
                _groupCts = new CancellationTokenSource();
                gate = new CueStartGate(chain.Sum(item => CueTree.CountMediaCues(item, loadStartCue)), _time);
                // The previous token is not cancelled here. The transition code below decides when
                // the outgoing sessions are released.
                previousCts = _cueCts;
                _cueCts = new CancellationTokenSource();
                ct = _cueCts.Token;
                // A GOTO or targeted Stop takes no previous sessions, so whatever is playing
                // carries on through it.
                previousSessions = transparentGoto is not null || targetedStop is not null ? [] : TakePreviousSessions();
                // The displayed cue is the GOTO or Stop itself, otherwise the chain's last cue,
                // which is the one that reports state.
                _currentCue = transparentGoto ?? targetedStop ?? chain[^1];
                _state = CueState.PreWait;
            }
        }

        if (startedTransparentSkip)
        {
            PlayheadMoved?.Invoke(this, transparentSkipCue);
            RaiseChanged();
            return;
        }
        if (targetedStop is not null)
        {
            _ = RunCueChainAsync(index, chain, generation, gate, ct, startCue: loadStartCue);
            return;
        }

        if (transparentGoto is not null)
        {
            _ = RunTransparentGotoAsync(transparentGoto, generation, ct);
            return;
        }

        // Transition settings come from the nested start cue when one is set, otherwise from the
        // first playable cue inside a starting group.
        var transitionCue = loadStartCue ?? firstCue;
        if (loadStartCue is null && transitionCue is GroupCue startGroup)
            transitionCue = FirstPlayableCue(startGroup) ?? firstCue;
        var fade = transitionCue.TransitionDuration;
        var transition = transitionCue.Transition;
        var soundTransition = ResolveSoundTransition(transitionCue);

        var plainPrevious = new List<IMediaSession>();
        var crossPrevious = new List<IMediaSession>();
        var fadeOutPrevious = new List<IMediaSession>();
        var leavePrevious = new List<IMediaSession>();
        TimeSpan? leavePlayingEnd = null;
        foreach (var entry in previousSessions)
        {
            var isAudioCue = entry.IsAudioCue;
            // A picture cue whose picture is set to LeavePlaying stays on screen, but its audio
            // follows the sound transition. HardCut silences it at once. A fade takes the full
            // transition length, and the incoming cue fades in over the same length.
            if (!isAudioCue && transition == CueTransition.LeavePlaying && entry.Session.HasAudio)
            {
                leavePrevious.Add(entry.Session);
                if (soundTransition is { } leaveSound)
                {
                    switch (leaveSound)
                    {
                        case CueTransition.HardCut:
                            entry.Session.FadeOutAudio(TimeSpan.Zero);
                            break;
                        case CueTransition.CrossFade:
                        case CueTransition.FadeOutIn:
                            entry.Session.FadeOutAudio(fade);
                            leavePlayingEnd = fade;
                            break;
                    }
                }
                continue;
            }

            var itemTransition = isAudioCue ? soundTransition : transition;
            // A null sound transition means the audio transition is LeavePlaying, so an outgoing
            // audio cue keeps playing untouched.
            if (isAudioCue && soundTransition is null)
            {
                leavePrevious.Add(entry.Session);
                continue;
            }

            switch (itemTransition)
            {
                case CueTransition.FadeOutIn:
                    fadeOutPrevious.Add(entry.Session);
                    break;
                case CueTransition.CrossFade:
                    crossPrevious.Add(entry.Session);
                    break;
                case CueTransition.LeavePlaying:
                    leavePrevious.Add(entry.Session);
                    break;
                default:
                    plainPrevious.Add(entry.Session);
                    break;
            }
        }
        if (leavePrevious.Count > 0)
        {
            // Kept sessions return to the live set, so Pause, Panic and the next cue's transition
            // still reach them.
            lock (_sync) foreach (var session in leavePrevious) _sessions.Add(session);
        }

        var immediatePrevious = crossPrevious.Concat(fadeOutPrevious).ToArray();
        if (immediatePrevious.Length == 0)
        {
            // Left-playing sessions still run under the previous chain's token, so that token is
            // cancelled and disposed only when none of them stay. A hard cut waits for the gate,
            // meaning the incoming media are primed, before it stops the outgoing sessions.
            if (plainPrevious.Count > 0)
                _ = StopPreviousAfterGateAsync([.. plainPrevious], previousCts, gate, ct, releasePreviousToken: leavePrevious.Count == 0);
            else if (leavePrevious.Count == 0)
            {
                previousCts?.Cancel();
                previousCts?.Dispose();
            }
            RaiseChanged();
            _ = RunCueChainAsync(index, chain, generation, gate, ct, transitionFadeIn: leavePlayingEnd, startCue: loadStartCue);
            return;
        }

        if (plainPrevious.Count > 0) StopSessions(plainPrevious, "Cue transition");
        // When some sessions are left playing, the fades get a fresh source. The fade code cancels
        // its source when it ends, and that must not cancel the token the left sessions still run
        // under.
        CancellationTokenSource? transitionCts =
            leavePrevious.Count > 0 ? new CancellationTokenSource() : previousCts;
        // Fading sessions sit in _transitioning rather than _sessions. Panic and the next StartCue
        // still drain them, but pause and the queries ignore them.
        lock (_sync) _transitioning.AddRange(immediatePrevious);
        RaiseChanged();
        // FadeOutIn starts the incoming chain only after the fade-out ends. CrossFade runs the
        // fade-out and the incoming chain together.
        if (fadeOutPrevious.Count > 0)
            _ = RunFadeOutInAsync(immediatePrevious, transitionCts, fade, index, chain, generation, gate, ct,
                transitionFadeIn: fade, startCue: loadStartCue);
        else
        {
            _ = FadeOutPreviousAsync(immediatePrevious, transitionCts, fade, gate, ct);
            _ = RunCueChainAsync(index, chain, generation, gate, ct,
                transitionFadeIn: fade, displayCrossFade: fade, startCue: loadStartCue);
        }
    }

    private static CueTransition? ResolveSoundTransition(Cue cue) =>
        cue.AudioTransition switch
        {
            AudioTransition.FollowPicture => cue.Transition,
            AudioTransition.CrossFade => CueTransition.CrossFade,
            AudioTransition.HardCut => CueTransition.HardCut,
            AudioTransition.LeavePlaying => null,
            _ => cue.Transition,
        };

    /// <summary>
    /// Jumps the playhead to a cue and runs it. A cue nested in a group is reached through its
    /// top-level ancestor and started from there. <paramref name="restart"/> runs the cue again
    /// even when it is already the current one. A no-op for a cue not in this list.
    /// </summary>
    public void GoTo(Cue cue, bool restart = false)
    {
        ArgumentNullException.ThrowIfNull(cue);

        // The index is that of the cue itself or of the top-level group containing it, and -1 when
        // the cue is not in the list.
        var index = FindTopLevelIndex(cue);
        if (index < 0) return;

        bool isTopLevel;
        lock (_sync)
        {
            if (_disposed) return;
            _nextIndex = index;
            isTopLevel = _cueList.Cues.Any(top => ReferenceEquals(top, cue));
            // A nested cue becomes the start cue inside its ancestor.
            _startCue = isTopLevel ? null : cue;
        }
        Go(resumeGroup: false, restart);
    }

    /// <summary>
    /// Moves the playhead past the current cue and runs the next runnable one.
    /// </summary>
    public void GoToNext()
    {
        lock (_sync)
        {
            if (_currentCue is not null)
            {
                var currentIndex = _cueList.Cues.IndexOf(_currentCue);
                // IndexOf searches only the top level, so a nested current cue leaves the playhead
                // unchanged.
                if (currentIndex >= 0) _nextIndex = NextPlayableIndex(currentIndex + 1);
            }
        }
        Go(resumeGroup: false);
    }

    private List<Cue> BuildChain(int index)
    {
        var chain = new List<Cue>();
        while (index < _cueList.Cues.Count)
        {
            var cue = _cueList.Cues[index];
            chain.Add(cue);
            // The chain runs through Simultaneous cues and includes the first cue that is not
            // Simultaneous.
            if (cue.ContinueMode != ContinueMode.Simultaneous) break;
            index++;
        }
        return chain;
    }

    private int FindTopLevelIndexByNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return -1;
        var wanted = number.Trim();
        var match = CueTreeEditor.Flatten(_cueList.Cues)
            .FirstOrDefault(cue => string.Equals(cue.Number.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        return match is null ? -1 : FindTopLevelIndex(match);
    }

    private int FindTopLevelIndex(Cue cue)
    {
        for (var index = 0; index < _cueList.Cues.Count; index++)
        {
            var top = _cueList.Cues[index];
            if (!ReferenceEquals(top, cue) && (top is not GroupCue group || !CueTreeEditor.IsDescendant(group, cue)))
                continue;
            return index;
        }
        return -1;
    }

    /// <summary>
    /// Emergency stop: cancels everything, releases any group wait, and stops all active
    /// media at once.
    /// Raises <see cref="Changed"/> synchronously with the drained session list already
    /// empty, so an immediate query sees playback stop.
    /// </summary>
    public void Panic()
    {
        IMediaSession[] sessions;
        lock (_sync)
        {
            if (_disposed) return;
            // The generation is bumped before cancelling, so tasks that wake on cancellation see
            // they are stale.
            _generation++;
            _cueCts?.Cancel();
            _groupCts?.Cancel();
            _groupResume = null;
            // Running visits whose finally blocks run later find their entry gone and leave
            // _active untouched.
            _active.Clear();
            sessions = TakeLiveSessions();
            _state = CueState.Idle;
            _currentCue = null;
        }
        StopSessions(sessions, "Panic");
        RaiseChanged();
    }

    private void StopAllSessions()
    {
        IMediaSession[] snapshot;
        lock (_sync)
            snapshot = TakeLiveSessions();
        StopSessions(snapshot, "Stop cue");
    }

    private IMediaSession[] TakeLiveSessions()
    {
        var snapshot = _sessions.Concat(_transitioning).ToArray();
        _sessions.Clear();
        _transitioning.Clear();
        return snapshot;
    }

    private (IMediaSession Session, bool IsAudioCue)[] TakePreviousSessions()
    {
        var snapshot = _sessions.Concat(_transitioning).ToArray();
        _sessions.Clear();
        _transitioning.Clear();
        var tagged = new List<(IMediaSession Session, bool IsAudioCue)>(snapshot.Length);
        foreach (var session in snapshot)
        {
            Cue? cue = null;
            // Reverse lookup by reference. A session without a cue entry counts as not an audio
            // cue.
            foreach (var pair in _sessionsByCue)
            {
                if (ReferenceEquals(pair.Value, session))
                {
                    cue = pair.Key;
                    break;
                }
            }

            tagged.Add((session, cue is AudioCue));
        }
        return tagged.ToArray();
    }

    private void RemoveTransitioning(IEnumerable<IMediaSession> sessions)
    {
        lock (_sync)
            foreach (var session in sessions)
                _transitioning.Remove(session);
    }

    /// <summary>
    /// Each session is stopped on its own, so one failure is logged and the rest still stop.
    /// </summary>
    private void StopSessions(IEnumerable<IMediaSession> sessions, string reason)
    {
        foreach (var session in sessions)
        {
            try { session.PanicStop(); }
            catch (Exception ex) { _log.LogWarning(ex, "{Reason}: could not stop a media session", reason); }
        }
    }

    /// <summary>
    /// Clamps <see cref="NextCueIndex"/> into the current <see cref="CueList.Cues"/>. The
    /// list is externally mutable, so a caller that removes cues must call this or Go may
    /// read out of range.
    /// </summary>
    public void NotifyCuesChanged()
    {
        lock (_sync)
        {
            // The playhead is kept within 0 to Count, where Count means the end of the list, and
            // sections are skipped.
            if (_nextIndex < 0) _nextIndex = 0;
            if (_nextIndex > _cueList.Cues.Count) _nextIndex = _cueList.Cues.Count;
            _nextIndex = NextPlayableIndex(_nextIndex);
        }
        RaiseChanged();
    }

    /// <summary>Stops everything and returns the playhead to the first cue.</summary>
    public void Reset()
    {
        Panic();
        lock (_sync)
        {
            // The playhead returns to the first cue that is not a section.
            _nextIndex = NextPlayableIndex(0);
            _currentCue = null;
            _state = CueState.Idle;
        }
        RaiseChanged();
    }

    /// <summary>
    /// Panics and releases the cancellation sources.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
        }
        // Panic takes the lock itself and raises Changed, so it runs outside the lock.
        Panic();
        lock (_sync)
        {
            // The disposed flag is set only after Panic, because Panic returns early once the
            // transport is disposed.
            _disposed = true;
            _cueCts?.Dispose();
            _cueCts = null;
            _groupCts?.Dispose();
            _groupCts = null;
        }
    }

    private async Task RunFadeOutInAsync(
    IMediaSession[] previous,
    CancellationTokenSource? previousCts,
    TimeSpan duration,
    int index,
    List<Cue> chain,
    int generation,
    CueStartGate gate,
    CancellationToken token,
    TimeSpan transitionFadeIn,
    Cue? startCue = null)
    {
        try
        {
            // With nothing to fade, the fade length still passes as a gap before the incoming cue.
            if (previous.Length == 0)
                await Task.Delay(duration, token).ConfigureAwait(false);
            else
                await Task.WhenAll(previous.Select(session => session.FadeOutAsync(duration, token))).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Cue transition fade-out failed");
        }
        finally
        {
            previousCts?.Cancel();
            previousCts?.Dispose();
            RemoveTransitioning(previous);
        }

        // A failed fade-out still starts the incoming cue unless the chain was cancelled.
        if (token.IsCancellationRequested) return;
        _ = RunCueChainAsync(index, chain, generation, gate, token, transitionFadeIn: transitionFadeIn, startCue: startCue);
    }

    private async Task StopPreviousAfterGateAsync(
        IMediaSession[] previous,
        CancellationTokenSource? previousCts,
        CueStartGate gate,
        CancellationToken ct,
        bool releasePreviousToken)
    {
        try { await gate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Incoming cue failed before a hard cut; stopping the outgoing cue");
        }

        // The token is cancelled before the stop and disposed after it.
        if (releasePreviousToken) previousCts?.Cancel();
        StopSessions(previous, "Cue transition");
        if (releasePreviousToken) previousCts?.Dispose();
    }

    private async Task FadeOutPreviousAsync(
        IMediaSession[] previous,
        CancellationTokenSource? previousCts,
        TimeSpan duration,
        CueStartGate gate,
        CancellationToken transitionToken)
    {
        var token = previousCts?.Token ?? CancellationToken.None;
        try
        {
            // The cross-fade waits until the incoming media are primed. A failure falls back to
            // stopping the outgoing sessions at once.
            await gate.WaitAsync(transitionToken).ConfigureAwait(false);
            token = previousCts?.Token ?? CancellationToken.None;
            await Task.WhenAll(previous.Select(session => session.FadeOutAsync(duration, token))).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Cue transition cross-fade failed");
            StopSessions(previous, "Transition failed");
        }
        finally
        {
            previousCts?.Cancel();
            previousCts?.Dispose();
            RemoveTransitioning(previous);
        }
    }

    private async Task RunCueChainAsync(
        int startIndex,
        List<Cue> chain,
        int generation,
        CueStartGate gate,
        CancellationToken ct,
        TimeSpan? transitionFadeIn = null,
        TimeSpan? displayCrossFade = null,
        Cue? startCue = null)
    {
        if (chain.Count == 0) return;
        var control = chain[^1];
        try
        {
            // Every cue of the chain starts together. Only the last one reports state, and only
            // the first one receives the start cue.
            var tasks = chain.Select((cue, index) => RunCueCoreAsync(
                cue, generation, gate, reportState: index == chain.Count - 1, ct,
                transitionFadeIn: transitionFadeIn, displayCrossFade: displayCrossFade,
                startCue: index == 0 ? startCue : null)).ToArray();
            var controlTask = tasks[^1];
            // Siblings are watched only for errors. The chain moves on when the control cue alone
            // ends.
            if (tasks.Length > 1)
                ObserveBackground(tasks[..^1], control);
            await controlTask.ConfigureAwait(false);

            int? gotoIndex = null;
            GotoCue? gotoCue;
            Cue? gotoTargetCue;
            lock (_sync)
            {
                gotoCue = _pendingGotoCue;
                gotoTargetCue = _pendingGotoTarget;
                if (_pendingGotoIndex >= 0) gotoIndex = _pendingGotoIndex;
                _pendingGotoIndex = -1;
                _pendingGotoCue = null;
                _pendingGotoTarget = null;
            }
            if (gotoCue is not null)
            {
                if (gotoIndex < 0)
                    throw new InvalidOperationException(
                        $"GOTO cue {gotoCue.Number} targets unknown cue '{gotoCue.TargetCueNumber}'.");
                if (gotoTargetCue is not null && ReferenceEquals(gotoTargetCue, gotoCue))
                    throw new InvalidOperationException($"GOTO cue {gotoCue.Number} targets itself.");
            }
            bool advance;
            lock (_sync)
            {
                // A stale chain must leave the playhead and state alone.
                if (generation != _generation) return;
                // The playhead moves to the goto target or past the chain, skipping sections.
                var next = NextPlayableIndex(gotoIndex ?? startIndex + chain.Count);
                _nextIndex = next;
                _currentCue = null;
                _state = CueState.Idle;
                // A nested goto target is reached through its top-level ancestor, with the nested
                // cue set as the start cue.
                if (gotoTargetCue is not null &&
                    !_cueList.Cues.Any(top => ReferenceEquals(top, gotoTargetCue)))
                    _startCue = gotoTargetCue;
                advance = gotoIndex is not null ||
                          (chain[^1].ContinueMode == ContinueMode.Auto && next < _cueList.Cues.Count);
            }
            RaiseChanged();
            // This re-enters Go, so a group waiting for Go would be resumed here.
            if (advance) Go();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "Cue {Number} ({Name}) failed", control.Number, control.Name);
            lock (_sync)
            {
                // Only the current chain may set Failed; a stale failure is logged only.
                if (generation != _generation) return;
                _state = CueState.Failed;
                _currentCue = control;
            }
            RaiseChanged();
        }
    }

    private async Task RunCueCoreAsync(Cue cue, int generation, CueStartGate gate, bool reportState, CancellationToken ct,
        TimeSpan? transitionFadeIn = null, TimeSpan? displayCrossFade = null, Cue? startCue = null) {
        // The visit count lets GOTO re-entry of a running cue keep it listed until every visit
        // ends.
        lock (_sync) _active[cue] = _active.TryGetValue(cue, out var n) ? n + 1 : 1;
        try { await RunCueCoreBodyAsync(cue, generation, gate, reportState, ct, transitionFadeIn, displayCrossFade, startCue).ConfigureAwait(false); }
        finally
        {
            lock (_sync)
                if (_active.TryGetValue(cue, out var n)) { if (n <= 1) _active.Remove(cue); else _active[cue] = n - 1; }
        }
    }

    private async Task RunCueCoreBodyAsync(Cue cue, int generation, CueStartGate gate, bool reportState, CancellationToken ct,
        TimeSpan? transitionFadeIn = null, TimeSpan? displayCrossFade = null, Cue? startCue = null) {
        // State must describe the cue that is about to wait, and must be visible to
        // anything which can trigger Panic while that wait is in progress.
        if (reportState) SetState(generation, CueState.PreWait, cue);
        await DelayAsync(cue.PreWait, ct).ConfigureAwait(false);
        // A cue that waited gets its own gate over its immediate media.
        var localGate = cue.PreWait > TimeSpan.Zero
            ? new CueStartGate(CueTree.CountImmediateMedia(cue, startCue), _time)
            : gate;
        // A Panic or newer chain during the pre-wait ends this cue before it does anything.
        if (generation != _generation) return;

        if (reportState) SetState(generation, CueState.Running, cue);
        switch (cue)
        {
            case WaitCue wait:
                // A wait cue can start the next cue's cross-fade before its own duration runs out.
                ScheduleAutoTransition(cue, wait.Duration, generation, ct);
                await DelayAsync(wait.Duration, ct).ConfigureAwait(false);
                break;

            case GotoCue gotoCue:
                // A GOTO only records the jump; the chain carries it out when its control cue
                // ends.
                RecordGoto(gotoCue);
                break;

            case SectionCue:
                break;

            case VolumeCue volume:
                await ChangeTargetVolumeAsync(volume, ct).ConfigureAwait(false);
                break;

            case StopCue targetedStop when !string.IsNullOrWhiteSpace(targetedStop.TargetCueNumber):
                await StopTargetCueAsync(targetedStop.TargetCueNumber!, ct).ConfigureAwait(false);
                break;

            case StopCue stopCue:
                // StopRequested fires for every untargeted Stop. The cue stops this list's
                // sessions only when it names no list or names this one.
                StopRequested?.Invoke(this, new StopRequestedEventArgs(stopCue.TargetCueListId, _cueList.Id));
                if (stopCue.TargetCueListId is null || stopCue.TargetCueListId == _cueList.Id)
                    StopAllSessions();
                break;

            case GroupCue group:
                CancellationToken groupFadeToken;
                // The group's fade-outs use the group token, so the next chain's StartCue cancels
                // them.
                lock (_sync) groupFadeToken = _groupCts?.Token ?? ct;
                await RunCueBatchesAsync(
                    group.Children, generation, ct, groupFadeToken, transitionFadeIn, displayCrossFade, localGate, group, startCue).ConfigureAwait(false);
                break;

            default:
                await RunMediaAsync(cue, generation, localGate, ct, transitionFadeIn, displayCrossFade).ConfigureAwait(false);
                break;
        }

        // A pending goto skips the post-wait so the jump happens straight away.
        if (HasPendingGoto() || generation != _generation) return;
        if (reportState) SetState(generation, CueState.PostWait, cue);
        await DelayAsync(cue.PostWait, ct).ConfigureAwait(false);
    }

    private async Task RunCueBatchesAsync(
        IReadOnlyList<Cue> cues,
        int generation,
        CancellationToken ct,
        CancellationToken groupFadeToken,
        TimeSpan? transitionFadeIn,
        TimeSpan? firstDisplayCrossFade,
        CueStartGate? firstGate,
        GroupCue? owner = null,
        Cue? startCue = null)
    {
        Cue ownerNextCue = null!;
        TimeSpan ownerNextLead = default;
        var index = 0;
        CueStartGate? gate = firstGate;
        var startIndex = -1;
        if (startCue is not null)
        {
            // The group resumes at the start cue itself or at the child group that contains it.
            // Earlier children are skipped.
            for (var candidate = 0; candidate < cues.Count; candidate++)
            {
                if (ReferenceEquals(cues[candidate], startCue) ||
                    (cues[candidate] is GroupCue group && CueTreeEditor.IsDescendant(group, startCue)))
                {
                    startIndex = candidate;
                    break;
                }
            }
        }
        if (startIndex >= 0) index = startIndex;
        var background = new List<Task>();
        var batchFadeIn = transitionFadeIn;
        var batchDisplayCrossFade = firstDisplayCrossFade;
        while (index < cues.Count)
        {
            if (generation != _generation) return;
            while (index < cues.Count && cues[index] is SectionCue) index++;
            if (index >= cues.Count) break;

            var batch = new List<Cue>();
            do
            {
                batch.Add(cues[index]);
                index++;
                if (index >= cues.Count) break;
            }
            while (batch[^1].ContinueMode == ContinueMode.Simultaneous);

            // The first batch shares the gate handed in by the chain. Each later batch counts its
            // own media.
            gate ??= new CueStartGate(batch.Sum(cue => CueTree.CountMediaCues(cue, startCue)), _time);

            var tasks = batch.Select(cue => RunCueCoreAsync(
                cue, generation, gate, reportState: false, ct,
                transitionFadeIn: batchFadeIn, displayCrossFade: batchDisplayCrossFade, startCue: startCue)).ToArray();
            var batchTask = Task.WhenAll(tasks);
            var nextTransition = CueTransition.HardCut;
            var nextFade = TimeSpan.Zero;
            var nextLead = TimeSpan.Zero;
            var nextIsGoto = false;
            Cue? nextTransitionCue = null;
            int? topLevelNextIndex = null;
            if (index < cues.Count && batch[^1].ContinueMode == ContinueMode.Auto)
            {
                nextIsGoto = cues[index] is GotoCue;
                if (TryResolveNextTransition(cues[index], out var resolvedCue, out var resolvedLead) &&
                    resolvedCue.Transition is CueTransition.CrossFade or CueTransition.FadeOutIn &&
                    resolvedCue.TransitionDuration > TimeSpan.Zero)
                {
                    nextTransition = resolvedCue.Transition;
                    nextFade = resolvedCue.TransitionDuration;
                    nextTransitionCue = resolvedCue;
                    // The cross-fade must begin early enough to cover the fade, the pre-waits met
                    // on the way and a 50 ms gap for FadeOutIn. Example: a 2 s CrossFade whose
                    // target has a 0.5 s pre-wait gives a lead of 2.5 s.
                    nextLead = nextFade
                        + (resolvedCue.Transition == CueTransition.FadeOutIn
                            ? TimeSpan.FromMilliseconds(50)
                            : TimeSpan.Zero)
                        + resolvedLead;
                }
            }
            else if (index >= cues.Count && owner is not null && owner.ContinueMode == ContinueMode.Auto)
            {
                var ownerIndex = _cueList.Cues.IndexOf(owner);
                var next = ownerIndex >= 0 ? NextPlayableIndex(ownerIndex + 1) : -1;
                if (next >= 0 && next < _cueList.Cues.Count && TryResolveNextTransition(_cueList.Cues[next], out ownerNextCue, out ownerNextLead) &&
                    ownerNextCue.Transition is CueTransition.CrossFade or CueTransition.FadeOutIn &&
                    ownerNextCue.TransitionDuration > TimeSpan.Zero)
                {
                    nextTransition = ownerNextCue.Transition;
                    nextFade = ownerNextCue.TransitionDuration;
                    nextLead = nextFade
                        + (ownerNextCue.Transition == CueTransition.FadeOutIn
                            ? TimeSpan.FromMilliseconds(50)
                            : TimeSpan.Zero)
                        + ownerNextLead;
                    topLevelNextIndex = next;
                }
            }

            if (nextLead > TimeSpan.Zero)
            {
                using var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var monitor = MonitorGroupCrossFadeAsync(batch[^1], nextLead, generation, monitorCts.Token);
                // The monitor counts only if it finished first, the batch is still running and the
                // lead point was actually reached; a false result means it was cancelled or went
                // stale.
                if (ReferenceEquals(await Task.WhenAny(batchTask, monitor).ConfigureAwait(false), monitor) &&
                    !batchTask.IsCompleted && await monitor.ConfigureAwait(false))
                {
                    // The group's Auto successor is a top-level cue. It is started here ahead of
                    // time while this batch finishes in the background. StartCue bumps the
                    // generation, so when this group's chain ends it sees a stale generation and
                    // does not advance a second time.
                    if (topLevelNextIndex is { } nextIndex)
                    {
                        var drained = background.Count > 0
                            ? background.Append(batchTask).ToArray()
                            : [batchTask];
                        ObserveBackground(drained, batch[^1]);
                        StartCue(forcedIndex: nextIndex, expectedGeneration: generation);
                        return;
                    }
                    // A GOTO next is not faded. The batch carries on in the background and the
                    // goto runs with no fade-in.
                    if (nextIsGoto)
                    {
                        ObserveBackground([batchTask], batch[^1]);
                        batchFadeIn = null;
                        batchDisplayCrossFade = null;
                    }
                    else
                    {
                        if (nextTransitionCue is not null) StartGroupFadeOut(batch, nextTransitionCue, nextFade, groupFadeToken, background);
                        // CrossFade starts the next batch at once with a fade-in and keeps this
                        // batch in the background. FadeOutIn lets this batch finish first.
                        if (nextTransition == CueTransition.CrossFade)
                        {
                            background.Add(batchTask);
                            batchFadeIn = nextFade;
                            batchDisplayCrossFade = nextFade;
                        }
                        else
                        {
                            await batchTask.ConfigureAwait(false);
                            batchFadeIn = nextFade;
                            batchDisplayCrossFade = null;
                        }
                    }
                }
                else
                {
                    // The batch ended before the lead point, so the monitor is stopped and
                    // drained, and the next batch starts without a fade.
                    monitorCts.Cancel();
                    try { await monitor.ConfigureAwait(false); } catch (OperationCanceledException) { }
                    await batchTask.ConfigureAwait(false);
                    batchFadeIn = null;
                    batchDisplayCrossFade = null;
                }
            }
            else
            {
                await batchTask.ConfigureAwait(false);
                batchFadeIn = null;
                batchDisplayCrossFade = null;
            }
            if (generation != _generation) return;
            if (HasPendingGoto()) break;
            // A Manual child waits for Go, but only when more children follow.
            if (index < cues.Count && batch[^1].ContinueMode == ContinueMode.Manual)
            {
                await PauseGroupAsync(generation, ct).ConfigureAwait(false);
                if (generation != _generation) break;
            }
            // Later batches each build their own gate, and the start cue applies only to the first
            // batch.
            gate = null;
            startCue = null;
            nextTransitionCue = null;
        }

        if (background.Count > 0)
        {
            // Once a goto is pending the group returns at once. Its background fades are only
            // watched for errors.
            if (HasPendingGoto())
            {
                ObserveBackground([.. background], cues[^1]);
                return;
            }
            await Task.WhenAll(background).ConfigureAwait(false);
        }
    }

    private async Task<bool> MonitorGroupCrossFadeAsync(
        Cue control,
        TimeSpan lead,
        int generation,
        CancellationToken ct)
    {
        long? startTimestamp = null;
        TimeSpan? startPosition = null;
        while (!ct.IsCancellationRequested)
        {
            if (generation != _generation) return false;
            lock (_sync)
            {
                if (_sessionsByCue.TryGetValue(control, out var session) &&
                    session.Duration is { } duration)
                {
                    // Time is measured from the first poll that finds the session with a known
                    // duration. Example: for a 10 s duration and a 2.5 s lead, this returns true
                    // once 7.5 s have played since then.
                    startTimestamp ??= _time.GetTimestamp();
                    startPosition ??= session.Position;
                    // Media that can pause keeps its own clock, so a pause or seek moves the cross-fade with it.
                    var played = session.CanPause
                        ? session.Position - startPosition.Value
                        : _time.GetElapsedTime(startTimestamp.Value);
                    if (duration - played <= lead)
                        return true;
                }
            }
            try
            {
                // Polls every 25 ms on the transport's clock, so tests can advance it virtually.
                await Task.Delay(TimeSpan.FromMilliseconds(25), _time, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return false;
    }

    private void StartGroupFadeOut(IReadOnlyList<Cue> batch, Cue nextCue, TimeSpan fade, CancellationToken ct, List<Task> background)
    {
        if (ct.IsCancellationRequested) return;
        var transitionCue = nextCue is GroupCue group ? FirstPlayableCue(group) ?? nextCue : nextCue;
        var soundTransition = ResolveSoundTransition(transitionCue);
        foreach (var cue in batch)
        {
            IMediaSession? session;
            lock (_sync) _sessionsByCue.TryGetValue(cue, out session);
            if (session is not null)
            {
                if (cue is AudioCue && (soundTransition is null || soundTransition == CueTransition.HardCut))
                {
                    if (soundTransition == CueTransition.HardCut)
                        StopSessions([session], "Group transition");
                    continue;
                }
                background.Add(session.FadeOutAsync(fade, ct));
            }
        }
    }

    private async Task PauseGroupAsync(int generation, CancellationToken ct)
    {
        TaskCompletionSource resume;
        lock (_sync)
        {
            if (generation != _generation) return;
            // Continuations run asynchronously so that Go's TrySetResult does not run the group's
            // next batch inline.
            resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _groupResume = resume;
            _state = CueState.Paused;
        }
        RaiseChanged();
        try
        {
            // The chain token makes a Panic release the wait. On cancellation the handle is
            // cleared only if it is still this one.
            await resume.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_sync)
                if (ReferenceEquals(_groupResume, resume)) _groupResume = null;
            throw;
        }

        lock (_sync)
        {
            if (ReferenceEquals(_groupResume, resume)) _groupResume = null;
            if (generation != _generation) return;
            _state = CueState.Running;
        }
        RaiseChanged();
    }

    private async Task RunMediaAsync(
    Cue cue, int generation, CueStartGate gate, CancellationToken ct,
    TimeSpan? transitionFadeIn = null, TimeSpan? displayCrossFade = null)
    {
        if (generation != _generation) return;

        IMediaSession session;
        try
        {
            // During a cross-fade the session is opened with the fade length so it can
            // enter the output in step with the outgoing cue.
            session = displayCrossFade is { } crossFade
                ? await _media.OpenAsync(cue, crossFade, ct).ConfigureAwait(false)
                : await _media.OpenAsync(cue, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The gate is shared with sibling media, so a failed open is reported to it before
            // rethrowing.
            gate.Fail(ex);
            throw;
        }
        if (transitionFadeIn is { } crossFadeIn) session.SetTransitionFadeIn(crossFadeIn);
        var tracked = false;
        try
        {
            lock (_sync)
            {
                // A session opened after a Panic or a newer chain is never tracked or played, only
                // disposed.
                if (generation == _generation)
                {
                    _sessions.Add(session);
                    _sessionsByCue[cue] = session;
                    tracked = true;
                }
            }
            if (tracked)
            {
                RaiseChanged();
                await session.PrimeAsync(gate, ct).ConfigureAwait(false);
                // The auto transition can be scheduled only once priming has made the duration
                // known.
                if (session.Duration is { } duration)
                    ScheduleAutoTransition(cue, duration, generation, ct);
                await session.PlayAsync(ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            gate.Fail(ex);
            throw;
        }
        finally
        {
            // A re-triggered cue may already map to a newer session, so the mapping is removed
            // only while it still points to this one.
            if (tracked) { lock (_sync) { _sessions.Remove(session); if (ReferenceEquals(_sessionsByCue.GetValueOrDefault(cue), session)) _sessionsByCue.Remove(cue); } }
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void RecordGoto(GotoCue gotoCue)
    {
        var target = ResolveGotoTarget(gotoCue);
        var index = FindTopLevelIndex(target);
        if (index < 0)
            throw new InvalidOperationException(
                $"GOTO cue {gotoCue.Number} targets unknown cue '{gotoCue.TargetCueNumber}'.");
        // The first goto recorded since the last chain start wins; later ones are ignored while
        // one is pending.
        lock (_sync)
            if (_pendingGotoIndex < 0)
            {
                _pendingGotoIndex = index;
                _pendingGotoCue = gotoCue;
                _pendingGotoTarget = target;
            }
    }

    // Runs a GOTO that is its own single-cue chain: waits its pre-wait, moves the playhead to
    // the target (a nested target starts through its top-level ancestor) and starts it.
    private async Task RunTransparentGotoAsync(GotoCue gotoCue, int generation, CancellationToken ct)
    {
        try
        {
            await DelayAsync(gotoCue.PreWait, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            var target = ResolveGotoTarget(gotoCue);
            var index = FindTopLevelIndex(target);
            if (index < 0)
                throw new InvalidOperationException(
                    $"GOTO cue {gotoCue.Number} targets unknown cue '{gotoCue.TargetCueNumber}'.");

            lock (_sync)
            {
                if (generation != _generation) return;
                _nextIndex = index;
                _startCue = IsTopLevel(target) ? null : target;
            }
            RaiseChanged();
            // The expected generation drops the jump if a Panic happened after the playhead was
            // set.
            StartCue(forcedIndex: index, expectedGeneration: generation);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogError(ex, "GOTO cue {Number} ({Name}) failed", gotoCue.Number, gotoCue.Name);
            lock (_sync)
            {
                if (generation != _generation) return;
                _state = CueState.Failed;
                _currentCue = gotoCue;
            }
            RaiseChanged();
        }
    }

    /// <summary>
    /// Throws for a missing target number, an unknown number or a goto that targets itself.
    /// </summary>
    private Cue ResolveGotoTarget(GotoCue gotoCue)
    {
        if (string.IsNullOrWhiteSpace(gotoCue.TargetCueNumber))
            throw new InvalidOperationException($"GOTO cue {gotoCue.Number} has no target cue number.");
        var target = FindCueByNumber(gotoCue.TargetCueNumber!) ??
            throw new InvalidOperationException($"GOTO cue {gotoCue.Number} targets unknown cue '{gotoCue.TargetCueNumber}'.");
        if (ReferenceEquals(target, gotoCue))
            throw new InvalidOperationException($"GOTO cue {gotoCue.Number} targets itself.");
        return target;
    }

    private Cue? FindCueByNumber(string number)
    {
        if (string.IsNullOrWhiteSpace(number)) return null;
        var wanted = number.Trim();
        // The match is trimmed and case-insensitive, and the first cue in Flatten order wins.
        return CueTreeEditor.Flatten(_cueList.Cues)
            .FirstOrDefault(cue => string.Equals(cue.Number.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fades out only the active session(s) of the cue a <see cref="StopCue"/> targets by
    /// number — unlike <see cref="StopAllSessions"/>, which stops everything. For a group,
    /// the sessions of its descendants are stopped too. The fade length comes from
    /// <see cref="FadeOutFor"/>; without a fade the sessions are stopped at once. An unknown
    /// cue number or a target with nothing playing is a silent no-op.
    /// </summary>
    private async Task StopTargetCueAsync(string number, CancellationToken ct)
    {
        var target = FindCueByNumber(number);
        if (target is null) return;

        IMediaSession[] sessions;
        lock (_sync)
            sessions = _sessionsByCue
                .Where(pair => ReferenceEquals(pair.Key, target) ||
                               (target is GroupCue group && CueTreeEditor.IsDescendant(group, pair.Key)))
                .Select(pair => pair.Value)
                .Distinct()
                .ToArray();
        if (sessions.Length == 0) return;

        // FadeOutFor takes the longest child fade for a group. Example: children fading over 1 s
        // and 3 s fade the group over 3 s.
        var fade = FadeOutFor(target);
        if (fade <= TimeSpan.Zero)
        {
            StopSessions(sessions, "Stop cue");
            return;
        }

        try
        {
            await Task.WhenAll(sessions.Select(session => session.FadeOutAsync(fade, ct))).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Targeted stop failed for cue {Number}", target.Number);
            // A failed fade falls back to a hard stop of the same sessions.
            StopSessions(sessions, "Stop cue fallback");
        }
    }

    /// <summary>
    /// A single cue's/group's fade-out length when stopped via a targeted
    /// <see cref="StopCue"/> — cues without media contribute nothing; a group takes the
    /// longest fade among its own children.
    /// </summary>
    private static TimeSpan FadeOutFor(Cue cue) => cue switch
    {
        AudioCue audio => audio.FadeOut,
        VideoCue video => video.FadeOut,
        ImageCue image => image.FadeOut,
        GroupCue group when group.Children.Count > 0 => group.Children.Max(FadeOutFor),
        _ => TimeSpan.Zero,
    };

    private async Task ApplyVolumeCueAsync(VolumeCue volume, CancellationToken ct)
    {
        try
        {
            await DelayAsync(volume.PreWait, ct).ConfigureAwait(false);
            await ChangeTargetVolumeAsync(volume, ct).ConfigureAwait(false);
            await DelayAsync(volume.PostWait, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed volume cue is only logged and never sets the Failed state.
            _log.LogWarning(ex, "Volume cue {Number} failed", volume.Number);
        }
    }

    private async Task ChangeTargetVolumeAsync(VolumeCue volume, CancellationToken ct)
    {
        var target = FindCueByNumber(volume.TargetCueNumber);
        if (target is null) return;

        IMediaSession[] sessions;
        lock (_sync)
            sessions = _sessionsByCue
                .Where(pair => ReferenceEquals(pair.Key, target) ||
                               (target is GroupCue group && CueTreeEditor.IsDescendant(group, pair.Key)))
                .Select(pair => pair.Value)
                .Where(session => session.CanChangeVolume)
                .Distinct()
                .ToArray();
        if (sessions.Length == 0) return;

        // The level is clamped into 0 to 1; for example, 1.4 becomes 1.0.
        var level = Math.Clamp(volume.Volume, 0.0, 1.0);
        var fade = volume.FadeDuration;
        foreach (var session in sessions)
        {
            try { session.ChangeVolume(level, fade); }
            catch (Exception ex) { _log.LogWarning(ex, "Volume change failed for cue {Number}", target.Number); }
        }
        // Waiting out the fade makes the volume cue's post-wait count from the end of the change.
        if (fade > TimeSpan.Zero)
            await DelayAsync(fade, ct).ConfigureAwait(false);
    }

    private static Cue? FirstPlayableCue(GroupCue group)
    {
        foreach (var cue in group.Children)
        {
            if (cue is SectionCue) continue;
            if (cue is GroupCue nested)
            {
                // Search is depth first, skipping sections and any group with nothing playable.
                if (FirstPlayableCue(nested) is { } found) return found;
                continue;
            }
            return cue;
        }
        return null;
    }

    private bool IsTopLevel(Cue cue) => _cueList.Cues.Any(top => ReferenceEquals(top, cue));

    private int NextPlayableIndex(int index)
    {
        while (index < _cueList.Cues.Count && _cueList.Cues[index] is SectionCue) index++;
        return index;
    }

    private bool TryResolveNextTransition(Cue next, out Cue transitionCue, out TimeSpan lead)
    {
        transitionCue = next;
        lead = TimeSpan.Zero;

        // Add up the pre-waits while looking through a GOTO chain, up to the same guard the
        // fire-time goto resolution uses — a self-targeted or unknown goto makes the
        // auto-transition skip (quietly) rather than throw.
        for (var i = 0; i < 8 && transitionCue is GotoCue chainGoto; i++)
        {
            lead += chainGoto.PreWait;
            try { transitionCue = ResolveGotoTarget(chainGoto); }
            catch (Exception) { return false; }
        }
        // A section target is replaced by the next runnable top-level cue, and false is returned
        // when none follows.
        if (transitionCue is SectionCue)
        {
            var index = NextPlayableIndex(_cueList.Cues.IndexOf(transitionCue));
            if (index >= _cueList.Cues.Count) return false;
            transitionCue = _cueList.Cues[index];
        }

        lead += transitionCue.PreWait;
        return true;
    }

    private bool HasPendingGoto() { lock (_sync) return _pendingGotoIndex >= 0; }

    private void ScheduleAutoTransition(Cue cue, TimeSpan duration, int generation, CancellationToken ct)
    {
        if (duration <= TimeSpan.Zero) return;
        if (cue.ContinueMode != ContinueMode.Auto) return;

        int nextIndex;
        Cue next;
        lock (_sync)
        {
            // Only top-level cues schedule an auto transition; nested cues are not found by this
            // lookup.
            var cueIndex = _cueList.Cues.IndexOf(cue);
            if (cueIndex < 0) return;
            nextIndex = NextPlayableIndex(cueIndex + 1);
            if (nextIndex >= _cueList.Cues.Count) return;
            next = _cueList.Cues[nextIndex];
        }

        var transitionDelay = TimeSpan.Zero;
        // Follows at most 8 goto hops, adding each pre-wait. An unresolvable goto cancels the
        // early start.
        for (var i = 0; i < 8 && next is GotoCue gotoCue; i++)
        {
            transitionDelay += gotoCue.PreWait;
            try { next = ResolveGotoTarget(gotoCue); }
            catch (Exception) { return; }
        }

        if (next.Transition is not (CueTransition.CrossFade or CueTransition.FadeOutIn)) return;
        var fade = next.TransitionDuration;
        if (fade <= TimeSpan.Zero) return;
        transitionDelay += next.PreWait;
        var overlap = next.Transition == CueTransition.FadeOutIn
            ? TimeSpan.FromMilliseconds(50)
            : TimeSpan.Zero;
        // Example: a 30 s cue followed by a FadeOutIn of 3 s, reached through a goto with a 0.5 s
        // pre-wait onto a target with a 1 s pre-wait, starts the next cue after 30 − 3 − 0.05 −
        // 0.5 − 1 = 25.45 s. A negative result starts it at once.
        var delay = duration - fade - overlap - transitionDelay;
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;

        _ = StartCueAfterDelayAsync(delay, nextIndex, generation, ct);
    }

    private async Task StartCueAfterDelayAsync(TimeSpan delay, int nextIndex, int generation, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, _time, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The captured generation drops the start if a Panic or another chain ran during the
        // delay.
        StartCue(forcedIndex: nextIndex, expectedGeneration: generation);
    }

    private void ObserveBackground(Task[] tasks, Cue control)
    {
        if (tasks.Length == 0) return;
        // Only faults are logged; completion and cancellation pass silently.
        _ = Task.WhenAll(tasks).ContinueWith(task =>
                _log.LogWarning(task.Exception, "A background sibling of cue {Number} ({Name}) ended with an error",
                    control.Number, control.Name),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    // Task.Delay throws for negative intervals, and a zero wait needs no Task.
    private Task DelayAsync(TimeSpan delay, CancellationToken ct) =>
        delay > TimeSpan.Zero ? Task.Delay(delay, _time, ct) : Task.CompletedTask;

    private void SetState(int generation, CueState state, Cue? cue)
    {
        lock (_sync)
        {
            // A stale task's state change is ignored.
            if (generation != _generation) return;
            _state = state;
            _currentCue = cue;
        }
        RaiseChanged();
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
