/*
 * Adapts one cue model of any kind for a WPF editor row and inspector, reading and writing the
 * concrete subclass through type patterns so each property works on every kind and returns a
 * neutral default where it does not apply. Each setter follows one pattern. It returns early when
 * the value is unchanged (seconds within 0.0001), writes the model, raises PropertyChanged for
 * itself and the labels derived from it, then raises Edited through MarkEdited. Countdown lengths
 * come from BeginDurationLoad, which the constructor and the FilePath setter start. The transport
 * timeline comes from BeginWaveformLoad, which callers start separately. Preview and waveform
 * loads each own a CancellationTokenSource, and a newer request cancels the older one before it
 * can publish. Audio route rows are kept index-parallel to the model's route list.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using AVCue.Core.Cues;
using AVCue.Core.Video;
using AVCue.Media.Audio;
using AVCue.Media.Video;
using Microsoft.Win32;

namespace AVCue.App.ViewModels;

/// <summary>
/// Display-and-edit adapter for one cue of any kind. It wraps the concrete
/// model subclass, notifies the editor when anything changes, and exposes
/// whichever commands the item's kind supports; the view shows what applies.
/// </summary>
public sealed class CueRowViewModel : ObservableObject
{
    /// <summary>
    /// Throws ArgumentNullException for any null argument. Commands are created first. Existing
    /// routes are then attached in model order, so that index i in Routes matches index i in the
    /// model list, which RemoveRoute relies on. Display options are built from the given displays,
    /// and the duration load starts last. For audio and video cues that load finishes later through
    /// an await, so TotalDurationSeconds can still be null right after construction.
    /// </summary>
    public CueRowViewModel(
        Cue model,
        IReadOnlyList<AudioDeviceChoice> audioDevices,
        IReadOnlyList<DisplayChoice> displays,
        VideoRoutingSettings routing,
        OscSettings osc)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        AudioDevices = audioDevices ?? throw new ArgumentNullException(nameof(audioDevices));
        _displays = displays ?? throw new ArgumentNullException(nameof(displays));
        _routing = routing ?? throw new ArgumentNullException(nameof(routing));
        _osc = osc ?? throw new ArgumentNullException(nameof(osc));

        AddRouteCommand = new RelayCommand(AddRoute);
        BrowseFileCommand = new RelayCommand(BrowseFile);
        ToggleExpandedCommand = new RelayCommand(ToggleExpanded);

        // Cues with no route list give null here, so the empty fallback leaves Routes empty.
        foreach (var route in RoutesFor(Model) ?? [])
        {
            AttachRoute(route);
        }

        RebuildDisplayOptions();

        // Comes after every field is assigned, because it may call ApplyContentDuration
        // immediately, and that raises property changes.
        BeginDurationLoad();
    }

    /// <summary>
    /// The wrapped cue. Every edit below writes straight into this instance, and the reference
    /// never changes for the life of the row.
    /// </summary>
    public Cue Model { get; }

    /// <summary>
    /// Raised only through MarkEdited, after a change to the model or to one of its audio routes.
    /// State that lives only on this row or in the shared routing settings does not raise it:
    /// expansion, the override flag, transport position, run markers and KeepEditorVisible.
    /// </summary>
    public event EventHandler? Edited;

    /// <summary>
    /// Raised only by ToggleExpanded. Assigning IsExpanded directly changes the glyph but does not
    /// fire this event.
    /// </summary>
    public event EventHandler? ExpansionChanged;

    // -- Identity ------------------------------------------------------------

    private bool _isExpanded = true;
    /// <summary>
    /// Not readonly because RefreshDisplays swaps in a new list after a rescan.
    /// </summary>
    private IReadOnlyList<DisplayChoice> _displays;
    /// <summary>
    /// The same routing settings object is handed to every VideoDisplayOption, and
    /// KeepEditorVisible reads and writes it directly.
    /// </summary>
    private readonly VideoRoutingSettings _routing;
    private readonly OscSettings _osc;
    /// <summary>
    /// View-only flag. It only switches the OSC label text and is never written to the model.
    /// </summary>
    private bool _isOverride;

    public IReadOnlyList<AudioDeviceChoice> AudioDevices { get; }
    /// <summary>
    /// Rebuilt from scratch by RebuildDisplayOptions. It stays empty for cues that are not
    /// IDisplayCue.
    /// </summary>
    public ObservableCollection<VideoDisplayOption> DisplayOptions { get; } = [];

    /// <summary>
    /// One row per AudioRoute in the model's list, in the same order. AddRoute and RemoveRoute
    /// change both collections at the same index.
    /// </summary>
    public ObservableCollection<AudioRouteViewModel> Routes { get; } = [];

    /// <summary>
    /// The number appears in TransportCueLabel, so that label is re-raised too. Unlike the
    /// target-number setters further down, the value is stored exactly as typed, with no trimming.
    /// </summary>
    public string Number
    {
        get => Model.Number;
        // Equal strings return before MarkEdited, so retyping the same number does not raise
        // Edited.
        set
        {
            if (Model.Number == value)
                return;
            Model.Number = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TransportCueLabel));
            MarkEdited();
        }
    }

    /// <summary>
    /// Beyond Name itself, the labels shown in the list and the transport are re-raised so bound
    /// views refresh. A write of the same string returns early and leaves the cue unedited.
    /// </summary>
    public string Name
    {
        get => Model.Name;
        set
        {
            if (Model.Name == value)
                return;
            Model.Name = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(Details));
            OnPropertyChanged(nameof(TransportCueLabel));
            MarkEdited();
        }
    }

    /// <summary>
    /// Re-reads every label that is derived from the name, for when the model
    /// was changed without going through <see cref="Name"/>.
    /// </summary>
    internal void RefreshNameFromModel()
    {
        // Raises notifications only. It neither writes the model nor calls MarkEdited, because the
        // caller has already changed the model itself.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(TransportCueLabel));
    }

    public string TypeLabel => Model.TypeLabel;

    public bool IsSection => Model is SectionCue;

    /// <summary>
    /// How the cue is shown in the editor and the cue stack: a section in
    /// capitals, everything else as typed. Shown only — never stored.
    /// </summary>
    public string DisplayName =>
        IsSection ? Model.Name.ToUpperInvariant() : Model.Name;

    /// <summary>
    /// Both branches give a left margin of Depth × 16 px, so a row at depth 2 starts 32 px in.
    /// </summary>
    public Thickness NameMargin =>
        IsSection ? new Thickness(Depth * 16, 0, 0, 0) : IndentMargin;

    // -- Transition and volume (any cue that carries them) -------------------

    public bool IsStop => Model is StopCue;

    /// <summary>
    /// Only the three media kinds carry picture transition settings.
    /// </summary>
    public bool ShowsTransition => Model is AudioCue or VideoCue or ImageCue;

    /// <summary>
    /// Audio and video both store a 0–1 volume fraction, which the percent properties below
    /// translate.
    /// </summary>
    public bool ShowsVolume => IsAudio || IsVideo;

    /// <summary>
    /// Only audio and video have StartAt/EndAt in and out points, which the transport section
    /// edits.
    /// </summary>
    public bool ShowsRange => IsAudio || IsVideo;

    // -- Transitions & ending ------------------------------------------------

    public bool ShowsRouting => HasDisplay || IsAudio || IsVideo;

    private bool _isInGroupBox;

    private bool _isGroupStart;

    private bool _isGroupEnd;

    /// <summary>
    /// Stored in InspectorExpansionState rather than on this row or its model. Changing it raises
    /// only this property and never marks the cue edited.
    /// </summary>
    public bool TransitionsExpanded
    {
        get => InspectorExpansionState.TransitionsExpanded;
        set
        {
            if (InspectorExpansionState.TransitionsExpanded == value)
                return;
            InspectorExpansionState.TransitionsExpanded = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Same storage and notification rules as TransitionsExpanded.
    /// </summary>
    public bool RoutingExpanded
    {
        get => InspectorExpansionState.RoutingExpanded;
        set
        {
            if (InspectorExpansionState.RoutingExpanded == value)
                return;
            InspectorExpansionState.RoutingExpanded = value;
            OnPropertyChanged();
        }
    }

    // -- Timing (not meaningful inside a section) ----------------------------

    public bool ShowsTiming => Model is not SectionCue;

    // -- Type-specific bindings ----------------------------------------------

    /// <summary>The number of the cue a Stop cue stops.</summary>
    public string StopTargetCueNumber
    {
        // Non-stop cues read as empty, so a binding never sees null.
        get => (Model as StopCue)?.TargetCueNumber ?? string.Empty;
        set
        {
            if (Model is not StopCue stop)
                return;
            // Null becomes empty and surrounding spaces are trimmed, so " 12 " is stored as "12".
            // Typing "12 " after "12" is therefore seen as no change.
            var normalized = value?.Trim() ?? string.Empty;
            if (stop.TargetCueNumber == normalized)
                return;
            stop.TargetCueNumber = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            MarkEdited();
        }
    }

    /// <summary>
    /// Same contract as StopTargetCueNumber, applied to a volume cue's target.
    /// </summary>
    public string VolumeCueTargetCueNumber
    {
        get => (Model as VolumeCue)?.TargetCueNumber ?? string.Empty;
        set
        {
            if (Model is not VolumeCue volume)
                return;
            var normalized = value?.Trim() ?? string.Empty;
            if (volume.TargetCueNumber == normalized)
                return;
            volume.TargetCueNumber = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            MarkEdited();
        }
    }

    /// <summary>
    /// The target's level, in the editor's 0–100% units.
    /// </summary>
    public double VolumeCuePercent
    {
        // Non-volume cues read as 100, which is full level.
        get => Model is VolumeCue volume ? volume.Volume * 100d : 100d;
        set
        {
            if (Model is not VolumeCue volume)
                return;
            // Converts editor percent into the model's 0–1 fraction after clamping. For example,
            // 150 becomes 100 and then 1.0, −5 becomes 0, and 42.5 becomes 0.425. The 0.0001
            // tolerance below is therefore in fraction units, about 0.01 %.
            var fraction = Math.Clamp(value, 0d, 100d) / 100d;
            if (Math.Abs(volume.Volume - fraction) < 0.0001)
                return;
            volume.Volume = fraction;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            MarkEdited();
        }
    }

    public double VolumeCueFadeSeconds
    {
        // Non-volume cues read as zero seconds.
        get => Model is VolumeCue volume ? volume.FadeDuration.TotalSeconds : 0d;
        set
        {
            if (Model is not VolumeCue volume)
                return;
            // Negative input becomes zero, and a zero fade shows as "(cut)" in Details.
            var seconds = Math.Max(0d, value);
            if (Math.Abs(volume.FadeDuration.TotalSeconds - seconds) < 0.0001)
                return;
            volume.FadeDuration = TimeSpan.FromSeconds(seconds);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            // The fade is the cue's content, so the countdown counts it.
            ApplyContentDuration(volume.FadeDuration);
            MarkEdited();
        }
    }

    /// <summary>
    /// Nesting depth. A group child's own number is local to its group, so
    /// the indent is what places it in the flat list.
    /// </summary>
    public int Depth
    {
        // Set from outside when the flat list is laid out. Every geometry property computed from
        // Depth is re-raised so indent and alignment follow.
        get => _depth;
        set
        {
            if (_depth == value)
                return;
            _depth = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsGroupChild));
            OnPropertyChanged(nameof(IndentMargin));
            OnPropertyChanged(nameof(NameMargin));
            OnPropertyChanged(nameof(ChildAlignment));
        }
    }

    private int _depth;

    /// <summary>
    /// Any depth above zero counts as nested, whatever group the row belongs to.
    /// </summary>
    public bool IsGroupChild => Depth > 0;

    /// <summary>
    /// 16 px per nesting level, so depth 3 gives a left margin of 48.
    /// </summary>
    public Thickness IndentMargin => new(Depth * 16, 0, 0, 0);

    /// <summary>
    /// A group's children read as *after* it, not at its level.
    /// </summary>
    public TextAlignment ChildAlignment => IsGroupChild ? TextAlignment.Right : TextAlignment.Left;

    /// <summary>
    /// These three flags are set from outside the row and only shape the border drawn around a
    /// group's consecutive rows.
    /// </summary>
    public bool IsInGroupBox
    {
        get => _isInGroupBox;
        set
        {
            if (_isInGroupBox == value)
                return;
            _isInGroupBox = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GroupBorderThickness));
        }
    }
    public bool IsGroupStart
    {
        get => _isGroupStart;
        set
        {
            if (_isGroupStart == value)
                return;
            _isGroupStart = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GroupBorderThickness));
        }
    }

    public bool IsGroupEnd
    {
        get => _isGroupEnd;
        set
        {
            if (_isGroupEnd == value)
                return;
            _isGroupEnd = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GroupBorderThickness));
        }
    }

    /// <summary>
    /// Inside a box, the left and right edges are always 1. Only the first row gets a top edge and
    /// only the last row gets a bottom edge, so a stack of rows reads as one rectangle. A
    /// single-row group with both flags set gets all four edges. Rows outside a box get no border.
    /// </summary>
    public Thickness GroupBorderThickness =>
        IsInGroupBox
            ? new Thickness(1, IsGroupStart ? 1 : 0, 1, IsGroupEnd ? 1 : 0)
            : new Thickness(0);

    // -- Expansion (groups and sections) -------------------------------------

    public bool IsGroup => Model is GroupCue;

    /// <summary>
    /// Starts as true, so groups and sections open expanded. The setter refreshes glyph and
    /// accessibility text but does not raise ExpansionChanged.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;
            _isExpanded = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ExpandGlyph));
            OnPropertyChanged(nameof(ExpandAutomationName));
        }
    }

    /// <summary>
    /// Only groups and sections can collapse. ToggleExpanded checks this before acting.
    /// </summary>
    public bool CanExpand => IsGroup || IsSection;

    public string ExpandGlyph => IsExpanded ? "▾" : "▸";

    /// <summary>
    /// Accessible name for the toggle, chosen by cue kind and the current state.
    /// </summary>
    public string ExpandAutomationName => IsSection
        ? IsExpanded ? "Collapse section" : "Expand section"
        : IsExpanded ? "Collapse group" : "Expand group";

    public RelayCommand ToggleExpandedCommand { get; }

    // -- Waits and countdown -------------------------------------------------

    public double PreWaitSeconds
    {
        // Negative input becomes zero. The countdown totals include pre-wait, so they are
        // re-raised along with this property.
        get => Model.PreWait.TotalSeconds;
        set
        {
            var clamped = Math.Max(0d, value);
            if (Math.Abs(Model.PreWait.TotalSeconds - clamped) < 0.0001)
                return;
            Model.PreWait = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            RaiseRemainingChanged();
            MarkEdited();
        }
    }

    public double PostWaitSeconds
    {
        // Same clamping and countdown refresh as PreWaitSeconds.
        get => Model.PostWait.TotalSeconds;
        set
        {
            var clamped = Math.Max(0d, value);
            if (Math.Abs(Model.PostWait.TotalSeconds - clamped) < 0.0001)
                return;
            Model.PostWait = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            RaiseRemainingChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Length of the cue's own content between its waits. Null means unknown or unbounded: still
    /// probing, looping, holding an image, or a group or section, which BeginDurationLoad never
    /// sets.
    /// </summary>
    private TimeSpan? _contentDuration;
    /// <summary>
    /// Probed length of the whole media file. It is written only by LoadMediaDurationAsync, and
    /// RecalculateContentDuration waits for it.
    /// </summary>
    private TimeSpan? _fileDuration;
    /// <summary>
    /// Live countdown pushed in from outside by SetRemainingSeconds. It is never computed here.
    /// </summary>
    private double? _remainingSeconds;

    /// <summary>
    /// Pre-wait, content and post-wait together, or null while the content
    /// has no known length (still loading, looping, or holding).
    /// </summary>
    public double? TotalDurationSeconds =>
        _contentDuration is { } content
            ? (Model.PreWait + content + Model.PostWait).TotalSeconds
            : null;

    /// <summary>
    /// A live countdown takes priority, floored at zero and rounded to hundredths. Otherwise the
    /// full planned length is shown, and if neither exists the text is empty. For example, with no
    /// live value, a 2 s pre-wait, 10 s of content and a 1 s post-wait show "0:13.00".
    /// </summary>
    public string RemainingText
    {
        get
        {
            if (RemainingSeconds is { } remaining)
                return FormatTime(Math.Round(Math.Max(0d, remaining), 2));

            return CountdownTotalSeconds is { } total
                ? FormatTime(total)
                : string.Empty;
        }
    }

    /// <summary>
    /// Only audio and video cues can loop.
    /// </summary>
    public bool IsLooping => Model is AudioCue { Loop: true } or VideoCue { Loop: true };

    /// <summary>Length of one pass through the played range of a looping cue.</summary>
    public double? LoopPassSeconds
    {
        // Null unless the cue loops and the file length is known. The out point falls back to the
        // file's end. A 60 s file with StartAt 5 and no EndAt gives 55. StartAt 5 with EndAt 4
        // gives −1, which is reported as null.
        get
        {
            if (!IsLooping || _fileDuration is not { } file)
                return null;

            var start = Model switch
            {
                AudioCue audio => audio.StartAt,
                VideoCue video => video.StartAt,
                _ => TimeSpan.Zero
            };
            var end = Model switch
            {
                AudioCue audio => audio.EndAt ?? file,
                VideoCue video => video.EndAt ?? file,
                _ => file
            };

            var seconds = (end - start).TotalSeconds;
            return seconds > 0d ? seconds : null;
        }
    }

    /// <summary>
    /// A looping cue has no content duration, because RecalculateContentDuration sets it to null,
    /// so TotalDurationSeconds is null. The countdown then falls back to the length of one loop
    /// pass.
    /// </summary>
    public double? CountdownTotalSeconds => TotalDurationSeconds ?? LoopPassSeconds;

    public double? RemainingSeconds => _remainingSeconds;

    /// <summary>
    /// Null clears the live countdown and negative values become zero. An identical value raises
    /// nothing. The method never marks the cue edited, since it is run state.
    /// </summary>
    public void SetRemainingSeconds(double? seconds)
    {
        double? clamped = seconds.HasValue ? Math.Max(0d, seconds.Value) : null;
        if (Nullable.Equals(_remainingSeconds, clamped))
            return;

        _remainingSeconds = clamped;
        OnPropertyChanged(nameof(RemainingSeconds));
        OnPropertyChanged(nameof(RemainingText));
    }

    /// <summary>
    /// Re-raises every countdown property, because all of them read _contentDuration, the waits or
    /// the loop range.
    /// </summary>
    private void RaiseRemainingChanged()
    {
        OnPropertyChanged(nameof(TotalDurationSeconds));
        OnPropertyChanged(nameof(LoopPassSeconds));
        OnPropertyChanged(nameof(CountdownTotalSeconds));
        OnPropertyChanged(nameof(RemainingText));
    }

    /// <summary>
    /// Picks the content length by cue kind. Waits use their duration and volume cues use their
    /// fade. Images use their duration unless they hold for the next GO. Goto and stop are
    /// instantaneous. Audio and video are probed asynchronously. Kinds with no case, such as groups
    /// and sections, keep their current content duration.
    /// </summary>
    private void BeginDurationLoad()
    {
        switch (Model)
        {
            case WaitCue wait:
                ApplyContentDuration(wait.Duration);
                break;
            case VolumeCue volume:
                ApplyContentDuration(volume.FadeDuration);
                break;
            case ImageCue image:
                ApplyContentDuration(image.HoldUntilNextGo ? null : image.Duration);
                break;
            case AudioCue audio:
                // The probe task is deliberately not awaited. Its result arrives later through
                // RecalculateContentDuration.
                _ = LoadMediaDurationAsync(audio.FilePath);
                break;
            case VideoCue video:
                _ = LoadMediaDurationAsync(video.FilePath);
                break;
            case GotoCue or StopCue:
                ApplyContentDuration(TimeSpan.Zero);
                break;
        }
    }

    /// <summary>
    /// A blank path returns at once. The probe runs on the thread pool, and ConfigureAwait(true)
    /// resumes on the captured context, so the field write and the notifications that follow happen
    /// on the caller's thread. A failed probe returns null and leaves the earlier lengths in place.
    /// </summary>
    private async Task LoadMediaDurationAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            var duration = await Task.Run(() =>
            {
                if (MediaProbe.TryGetDuration(path, out var d))
                    return (TimeSpan?)d;
                return null;
            }).ConfigureAwait(true);

            if (duration is null)
                return;

            // Stored before recalculating, because RecalculateContentDuration does nothing until a
            // file length exists.
            _fileDuration = duration;
            RecalculateContentDuration();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The single place that sets the content length. Every path that changes it goes through here
    /// so the countdown properties are always re-raised.
    /// </summary>
    private void ApplyContentDuration(TimeSpan? content)
    {
        _contentDuration = content;
        RaiseRemainingChanged();
    }

    /// <summary>
    /// The played range of the file: out point (or the file's end) minus the
    /// in point. A looping cue has no end, so it has no content length.
    /// </summary>
    private void RecalculateContentDuration()
    {
        // Until the probe has finished, range and loop edits leave the countdown unchanged. When
        // the probe completes, the length is recomputed from the range as it stands at that
        // moment.
        if (_fileDuration is not { } file)
            return;

        if (IsLooping)
        {
            ApplyContentDuration(null);
            return;
        }

        // For example, in a 120 s file with StartAt 10, EndAt 90 gives 80 s and no EndAt gives 110
        // s. Other kinds use the whole file.
        var content = Model switch
        {
            AudioCue audio => (audio.EndAt ?? file) - audio.StartAt,
            VideoCue video => (video.EndAt ?? file) - video.StartAt,
            _ => file
        };
        // An out point before the in point would give a negative span, so it counts as zero
        // content instead.
        if (content < TimeSpan.Zero)
            content = TimeSpan.Zero;

        ApplyContentDuration(content);
    }

    // -- Continue, notes and transition --------------------------------------

    public ContinueMode ContinueMode
    {
        // The ending label depends on the continue mode, so it is re-raised too.
        get => Model.ContinueMode;
        set
        {
            if (Model.ContinueMode == value)
                return;
            Model.ContinueMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EndingText));
            MarkEdited();
        }
    }

    public string Notes
    {
        get => Model.Notes;
        set
        {
            if (Model.Notes == value)
                return;
            Model.Notes = value;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    public CueTransition Transition
    {
        get => Model.Transition;
        set
        {
            if (Model.Transition == value)
                return;
            Model.Transition = value;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// The getter uses First over PictureTransitions, so the model's current transition must appear
    /// in the list offered for this cue kind, or First throws. The setter also raises Transition,
    /// so controls bound to the raw enum stay in step.
    /// </summary>
    public TransitionChoice TransitionChoice
    {
        get => PictureTransitions.First(choice => choice.Value == Model.Transition);
        set
        {
            if (Model.Transition == value.Value)
                return;
            Model.Transition = value.Value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Transition));
            MarkEdited();
        }
    }

    /// <summary>
    /// Audio cues get the extra Leave playing entry. Every other kind gets the three-entry list.
    /// </summary>
    public IReadOnlyList<TransitionChoice> PictureTransitions =>
        IsAudio ? AllAudioPictureTransitions : AllTransitions;

    public AudioTransition AudioTransition
    {
        get => Model.AudioTransition;
        set
        {
            if (Model.AudioTransition == value)
                return;
            Model.AudioTransition = value;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Same pattern as TransitionChoice, against the four-entry audio list.
    /// </summary>
    public AudioTransitionChoice AudioTransitionChoice
    {
        get => AllAudioTransitions.First(choice => choice.Value == Model.AudioTransition);
        set
        {
            if (Model.AudioTransition == value.Value)
                return;
            Model.AudioTransition = value.Value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(AudioTransition));
            MarkEdited();
        }
    }

    /// <summary>
    /// Only clamps negatives to zero. Transition length is not part of the countdown, so no
    /// countdown property is re-raised.
    /// </summary>
    public double TransitionDurationSeconds
    {
        get => Model.TransitionDuration.TotalSeconds;
        set
        {
            var clamped = Math.Max(0d, value);
            if (Math.Abs(Model.TransitionDuration.TotalSeconds - clamped) < 0.0001)
                return;
            Model.TransitionDuration = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    // -- Kind ----------------------------------------------------------------

    public bool HasFile => Model is AudioCue or VideoCue or ImageCue;

    public bool IsAudio => Model is AudioCue;

    public bool ShowsRoutes => Model is AudioCue or VideoCue;

    // -- OSC -----------------------------------------------------------------

    public bool ShowsOsc => _osc.IsEnabled;

    /// <summary>
    /// Set from outside. It changes only which label is shown next to the OSC id and is neither
    /// stored nor marked edited.
    /// </summary>
    public bool IsOverride
    {
        get => _isOverride;
        set
        {
            if (_isOverride == value)
                return;
            _isOverride = value;
            OnPropertyChanged(nameof(OscIdLabel));
        }
    }

    public string OscIdLabel => IsOverride ? "OSC override id" : "OSC cue id";

    /// <summary>
    /// Null is stored as empty, and no trimming is done.
    /// </summary>
    public string OscId
    {
        get => Model.OscId;
        set
        {
            var normalized = value ?? string.Empty;
            if (Model.OscId == normalized)
                return;
            Model.OscId = normalized;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// ShowsOsc reads the shared settings live and has no notification of its own, so the owner
    /// calls this after OSC is turned on or off.
    /// </summary>
    internal void NotifyOscVisibilityChanged() => OnPropertyChanged(nameof(ShowsOsc));

    public bool IsVideo => Model is VideoCue;

    public bool IsImage => Model is ImageCue;

    public bool IsWait => Model is WaitCue;

    public bool IsVolume => Model is VolumeCue;

    public bool IsGoto => Model is GotoCue;

    public string TargetCueNumber
    {
        // Non-goto cues read as empty.
        get => (Model as GotoCue)?.TargetCueNumber ?? string.Empty;
        set
        {
            if (Model is not GotoCue go)
                return;
            if (go.TargetCueNumber == value)
                return;
            go.TargetCueNumber = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            MarkEdited();
        }
    }

    public bool HasDisplay => Model is IDisplayCue;

    public IReadOnlyList<DisplayChoice> Displays => _displays;

    /// <summary>
    /// Called when the displays are rescanned. Selections are reconciled against
    /// the new arrangement so a newly identified display stops showing as
    /// disconnected while an unplugged one does the opposite.
    /// </summary>
    public void RefreshDisplays(IReadOnlyList<DisplayChoice> displays)
    {
        // Options are rebuilt before any notification is raised, so listeners see the new list.
        // KeepEditorVisible is raised as well because its view sits alongside the display list.
        _displays = displays;
        RebuildDisplayOptions();
        OnPropertyChanged(nameof(Displays));
        OnPropertyChanged(nameof(KeepEditorVisible));
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(VideoTargetsSummary));
    }

    /// <summary>
    /// Lists the connected displays first, in the given order. It then adds one Missing option for
    /// each stored id that matches none of them, compared case-insensitively and deduplicated. With
    /// displays A and B and stored ids b, C and c, the result is A, B and one Missing(C). Only the
    /// missing options get a remove callback, which drops that option from DisplayOptions.
    /// </summary>
    private void RebuildDisplayOptions()
    {
        DisplayOptions.Clear();
        if (Model is not IDisplayCue displayCue)
            return;

        foreach (var choice in Displays)
            DisplayOptions.Add(new VideoDisplayOption(
                displayCue,
                choice,
                _routing,
                OnVideoTargetsChanged));

        var known = Displays
            .Select(display => display.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in displayCue.DisplayIds.Where(id => !known.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            DisplayOptions.Add(new VideoDisplayOption(
                displayCue,
                DisplayChoice.Missing(id),
                _routing,
                OnVideoTargetsChanged,
                option => DisplayOptions.Remove(option)));
    }

    /// <summary>
    /// Stored in the shared routing settings, not in the cue, so changing it never raises Edited.
    /// </summary>
    public bool KeepEditorVisible
    {
        get => _routing.KeepEditorVisible;
        set
        {
            if (_routing.KeepEditorVisible == value)
                return;

            _routing.KeepEditorVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Passed into every VideoDisplayOption as its change callback, so selecting or clearing a
    /// display refreshes the summaries and marks the cue edited.
    /// </summary>
    private void OnVideoTargetsChanged()
    {
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(VideoTargetsSummary));
        MarkEdited();
    }

    /// <summary>
    /// Same effect as the option callback, for callers that change the selection outside an option
    /// row.
    /// </summary>
    internal void NotifyDisplaySelectionChanged()
    {
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(VideoTargetsSummary));
        MarkEdited();
    }

    /// <summary>Empty selects all connected secondary displays at runtime.</summary>
    public string VideoTargetsSummary =>
        Model is IDisplayCue display && display.DisplayIds.Count > 0
            ? $"{display.DisplayIds.Count} display{(display.DisplayIds.Count == 1 ? "" : "s")} selected"
            : "All secondary displays";

    public string FilePath
    {
        // Reads the path from whichever media kind the cue is. Other kinds read as empty.
        get => Model switch
        {
            AudioCue audio => audio.FilePath,
            VideoCue video => video.FilePath,
            ImageCue image => image.FilePath,
            _ => string.Empty
        };
        // Writes only when the kind matches and the path differs. The default branch returns
        // silently, both for unchanged paths and for kinds without a file. After a change, the
        // duration probe restarts. The waveform and preview are not reloaded by this setter.
        set
        {
            switch (Model)
            {
                case AudioCue audio when audio.FilePath != value:
                    audio.FilePath = value;
                    break;
                case VideoCue video when video.FilePath != value:
                    video.FilePath = value;
                    break;
                case ImageCue image when image.FilePath != value:
                    image.FilePath = value;
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            BeginDurationLoad();
            MarkEdited();
        }
    }

    public RelayCommand BrowseFileCommand { get; }

    /// <summary>
    /// Audio only. Non-audio cues read as 0, unlike VolumeCuePercent, which reads 100.
    /// </summary>
    public double VolumePercent
    {
        get => Model is AudioCue audio ? audio.Volume * 100d : 0d;
        set
        {
            if (Model is not AudioCue audio)
                return;

            var clamped = Math.Clamp(value, 0d, 100d) / 100d;
            if (Math.Abs(audio.Volume - clamped) < 0.0001)
                return;

            audio.Volume = clamped;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Covers audio and video together. In each type's pair of cases, the guarded "unchanged" case
    /// must come before the unguarded write, or the early return would never be reached.
    /// </summary>
    public double MediaVolumePercent
    {
        get => Model switch
        {
            AudioCue audio => audio.Volume * 100d,
            VideoCue video => video.Volume * 100d,
            _ => 0d
        };
        set
        {
            var clamped = Math.Clamp(value, 0d, 100d) / 100d;
            switch (Model)
            {
                case AudioCue audio when Math.Abs(audio.Volume - clamped) < 0.0001:
                    return;
                case AudioCue audio:
                    audio.Volume = clamped;
                    break;
                case VideoCue video when Math.Abs(video.Volume - clamped) < 0.0001:
                    return;
                case VideoCue video:
                    video.Volume = clamped;
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Maps to Muted on audio cues and to MuteAudio on video cues.
    /// </summary>
    public bool MediaMuted
    {
        get => Model switch
        {
            AudioCue audio => audio.Muted,
            VideoCue video => video.MuteAudio,
            _ => false
        };
        set
        {
            switch (Model)
            {
                case AudioCue audio when audio.Muted == value:
                    return;
                case AudioCue audio:
                    audio.Muted = value;
                    break;
                case VideoCue video when video.MuteAudio == value:
                    return;
                case VideoCue video:
                    video.MuteAudio = value;
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Writes the same model field as FadeInSeconds, VideoFadeInSeconds and ImageFadeInSeconds, but
    /// raises only its own name.
    /// </summary>
    public double TransitionFadeInSeconds
    {
        get => Model switch
        {
            AudioCue audio => audio.FadeIn.TotalSeconds,
            VideoCue video => video.FadeIn.TotalSeconds,
            ImageCue image => image.FadeIn.TotalSeconds,
            _ => 0d
        };
        set
        {
            var clamped = Math.Max(0d, value);
            switch (Model)
            {
                case AudioCue audio when Math.Abs(audio.FadeIn.TotalSeconds - clamped) < 0.0001:
                    return;
                case AudioCue audio:
                    audio.FadeIn = TimeSpan.FromSeconds(clamped);
                    break;
                case VideoCue video when Math.Abs(video.FadeIn.TotalSeconds - clamped) < 0.0001:
                    return;
                case VideoCue video:
                    video.FadeIn = TimeSpan.FromSeconds(clamped);
                    break;
                case ImageCue image when Math.Abs(image.FadeIn.TotalSeconds - clamped) < 0.0001:
                    return;
                case ImageCue image:
                    image.FadeIn = TimeSpan.FromSeconds(clamped);
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Same rules as TransitionFadeInSeconds, applied to the fade-out field.
    /// </summary>
    public double TransitionFadeOutSeconds
    {
        get => Model switch
        {
            AudioCue audio => audio.FadeOut.TotalSeconds,
            VideoCue video => video.FadeOut.TotalSeconds,
            ImageCue image => image.FadeOut.TotalSeconds,
            _ => 0d
        };
        set
        {
            var clamped = Math.Max(0d, value);
            switch (Model)
            {
                case AudioCue audio when Math.Abs(audio.FadeOut.TotalSeconds - clamped) < 0.0001:
                    return;
                case AudioCue audio:
                    audio.FadeOut = TimeSpan.FromSeconds(clamped);
                    break;
                case VideoCue video when Math.Abs(video.FadeOut.TotalSeconds - clamped) < 0.0001:
                    return;
                case VideoCue video:
                    video.FadeOut = TimeSpan.FromSeconds(clamped);
                    break;
                case ImageCue image when Math.Abs(image.FadeOut.TotalSeconds - clamped) < 0.0001:
                    return;
                case ImageCue image:
                    image.FadeOut = TimeSpan.FromSeconds(clamped);
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            MarkEdited();
        }
    }

    // -- Audio ---------------------------------------------------------------

    public double FadeInSeconds
    {
        // Audio-only view of the fade-in. Other kinds read as zero and ignore writes.
        get => Model is AudioCue audio ? audio.FadeIn.TotalSeconds : 0d;
        set
        {
            if (Model is not AudioCue audio)
                return;

            var clamped = Math.Max(0d, value);
            if (Math.Abs(audio.FadeIn.TotalSeconds - clamped) < 0.0001)
                return;

            audio.FadeIn = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    public double FadeOutSeconds
    {
        // Audio-only view of the fade-out, with the same clamping.
        get => Model is AudioCue audio ? audio.FadeOut.TotalSeconds : 0d;
        set
        {
            if (Model is not AudioCue audio)
                return;

            var clamped = Math.Max(0d, value);
            if (Math.Abs(audio.FadeOut.TotalSeconds - clamped) < 0.0001)
                return;

            audio.FadeOut = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Turning loop on for a video clears HoldLastFrame. Turning it off leaves hold off. Content
    /// duration is recomputed afterwards, because a looping cue has no content length.
    /// </summary>
    public bool Loop
    {
        get => Model switch
        {
            AudioCue audio => audio.Loop,
            VideoCue video => video.Loop,
            _ => false
        };
        set
        {
            switch (Model)
            {
                case AudioCue audio when audio.Loop == value:
                    return;
                case AudioCue audio:
                    audio.Loop = value;
                    break;
                case VideoCue video when video.Loop == value:
                    return;
                case VideoCue video:
                    video.Loop = value;
                    // A video either holds its last frame or loops — never both,
                    // so choosing to loop releases any earlier hold.
                    if (value)
                        video.HoldLastFrame = false;
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            // Only video exposes the end-mode and hold properties, so they are re-raised only for
            // video cues.
            if (Model is VideoCue)
            {
                OnPropertyChanged(nameof(VideoEndMode));
                OnPropertyChanged(nameof(VideoHoldLastFrame));
            }
            OnPropertyChanged(nameof(EndingText));
            RecalculateContentDuration();
            MarkEdited();
        }
    }

    /// <summary>
    /// What the cue does once it has played its length: follow, black, loop,
    /// or hold.
    /// </summary>
    public string EndingText => Model switch
    {
        // A looping cue repeats until something stops it, whatever its
        // continue mode says — showing "Next" or "Black" here would be untrue.
        AudioCue { Loop: true } or VideoCue { Loop: true } => "Loop",

        // Holding keeps the picture up, so there is no ending to speak of.
        VideoCue { HoldLastFrame: true } or ImageCue { HoldUntilNextGo: true } => "Holding",

        AudioCue or VideoCue or ImageCue =>
            Model.ContinueMode == ContinueMode.Auto ? "Next" : "Black",

        WaitCue or GroupCue or VolumeCue =>
            Model.ContinueMode == ContinueMode.Auto ? "Next" : string.Empty,

        _ => string.Empty
    };

    // -- Media playback range -------------------------------------------------

    /// <summary>Seconds of slack at the file's end within which an out point counts as "to the end".</summary>
    private const double TransportMarkerDeadZone = 0.005;

    /// <summary>Smallest IN/OUT span, and the step both points snap to.</summary>
    private const double TransportMinimumRangeSeconds = 0.01;

    /// <summary>Seconds into the file at which playback of this cue begins.</summary>
    public double StartAtSeconds
    {
        // Reads the in point as seconds into the file. Cues without an in point read as zero.
        get => Model switch
        {
            AudioCue audio => audio.StartAt.TotalSeconds,
            VideoCue video => video.StartAt.TotalSeconds,
            _ => 0d
        };
        // Clamps only negatives. It does not keep the in point below the out point;
        // TransportInPointSeconds does that before writing here.
        set
        {
            var clamped = Math.Max(0d, value);
            switch (Model)
            {
                case AudioCue audio when Math.Abs(audio.StartAt.TotalSeconds - clamped) < 0.0001:
                    return;
                case AudioCue audio:
                    audio.StartAt = TimeSpan.FromSeconds(clamped);
                    break;
                case VideoCue video when Math.Abs(video.StartAt.TotalSeconds - clamped) < 0.0001:
                    return;
                case VideoCue video:
                    video.StartAt = TimeSpan.FromSeconds(clamped);
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            RaiseTransportTimeProperties();
            RecalculateContentDuration();
            MarkEdited();
        }
    }

    /// <summary>
    /// Seconds into the file at which playback of this cue ends. Zero is "to the end",
    /// and is also what an out point sitting at the far end snaps to (see below).
    /// </summary>
    public double EndAtSeconds
    {
        // Zero stands for "to the end", the state in which the model has no EndAt.
        get => Model switch
        {
            AudioCue audio when audio.EndAt is { } e => e.TotalSeconds,
            VideoCue video when video.EndAt is { } e => e.TotalSeconds,
            _ => 0d
        };
        set
        {
            var clamped = Math.Max(0d, value);
            // Zero until a waveform or probe has supplied a length, and in that case no snapping
            // to the end happens below.
            var mediaDuration = TransportDurationSeconds;

            // An out point that sits at the far end of the file *is* "to the
            // end" — store it as to-the-end rather than as that exact time.
            // Measured against the file rather than compared with `== 0`: the
            // value can arrive a hair short of the end.
            if (mediaDuration > 0 && clamped >= mediaDuration - TransportMarkerDeadZone)
                clamped = 0d;

            // "To the end" is stored as no time at all, so only a stored out
            // point can match the new value.
            var current = Model switch
            {
                AudioCue audio => audio.EndAt?.TotalSeconds,
                VideoCue video => video.EndAt?.TotalSeconds,
                _ => null
            };
            // For example, with a 30 s file an input of 29.997 passes 30 − 0.005 = 29.995, so it
            // becomes 0 and is stored as no EndAt.
            if (current is { } c && Math.Abs(c - clamped) < 0.0001)
                return;

            // Any positive value is kept as an explicit out point. Zero becomes null.
            TimeSpan? endAt = clamped > 0 ? TimeSpan.FromSeconds(clamped) : null;
            switch (Model)
            {
                case AudioCue audio:
                    audio.EndAt = endAt;
                    break;
                case VideoCue video:
                    video.EndAt = endAt;
                    break;
                default:
                    return;
            }

            OnPropertyChanged();
            RaiseTransportTimeProperties();
            RecalculateContentDuration();
            MarkEdited();
        }
    }

    /// <summary>
    /// Latest decoded waveform. BeginWaveformLoad resets it to the empty waveform before loading.
    /// </summary>
    private WaveformData? _waveform;
    /// <summary>
    /// Length from a direct video probe, set only when the decoded waveform has no duration.
    /// </summary>
    private TimeSpan? _probedDuration;
    /// <summary>
    /// Token source of the waveform load in flight. BeginWaveformLoad cancels it before starting
    /// the next one.
    /// </summary>
    private CancellationTokenSource? _waveformCts;

    /// <summary>
    /// Decoded waveform peaks for the current media file, or null when the cue
    /// is not audio-bearing or no waveform has been loaded yet.
    /// </summary>
    public float[]? WaveformPeaks => _waveform?.Peaks;

    /// <summary>
    /// False both before loading and for files that gave no peaks.
    /// </summary>
    public bool HasWaveform => _waveform?.Peaks is { Length: > 0 };

    public double TransportDurationSeconds
    {
        get
        {
            // Takes the larger of the decoded and probed lengths, 0 when neither is known. A
            // video-only file decodes as 0 and may probe as 42.5, giving 42.5.
            var decoded = _waveform?.Duration.TotalSeconds ?? 0d;
            var probed = _probedDuration?.TotalSeconds ?? 0d;
            return Math.Max(decoded, probed);
        }
    }

    /// <summary>
    /// Keeps at least 0.01 s before the out point and snaps to 0.01 s steps. With the out point at
    /// 10, an input of 9.996 is clamped to 9.99. An input of 3.456 rounds to 3.46.
    /// </summary>
    public double TransportInPointSeconds
    {
        get => StartAtSeconds;
        set
        {
            var outPoint = TransportOutPointSeconds;
            var min = 0d;
            var max = Math.Max(0d, outPoint - TransportMinimumRangeSeconds);
            var clamped = Math.Round(Math.Clamp(value, min, max) / TransportMinimumRangeSeconds) * TransportMinimumRangeSeconds;
            StartAtSeconds = clamped;
        }
    }

    /// <summary>
    /// The getter reports an explicit out point or, for "to the end", the known media length. The
    /// setter keeps the out point at least 0.01 s past the in point, snaps it to hundredths and
    /// caps it at the media length. With a 30 s file, 30.004 snaps to 30, and EndAtSeconds then
    /// stores that as "to the end".
    /// </summary>
    public double TransportOutPointSeconds
    {
        get => EndAtSeconds > 0 ? EndAtSeconds : TransportDurationSeconds;
        set
        {
            var inPoint = TransportInPointSeconds;
            var clamped = Math.Round(Math.Max(inPoint + TransportMinimumRangeSeconds, value) / TransportMinimumRangeSeconds) * TransportMinimumRangeSeconds;
            if (TransportDurationSeconds > 0)
                clamped = Math.Min(clamped, TransportDurationSeconds);
            EndAtSeconds = clamped;
        }
    }

    /// <summary>
    /// Non-looping cues, and ranges with no positive span, pass positions through unchanged.
    /// </summary>
    public double WrapTransportPosition(double seconds)
    {
        // Loop playback must stop at the cue's out point and restart at its in
        // point rather than running to the end of the file and wrapping there.
        if (!IsLooping)
            return seconds;

        var inPoint = TransportInPointSeconds;
        var outPoint = TransportOutPointSeconds;
        if (outPoint <= inPoint)
            return seconds;

        var span = outPoint - inPoint;
        // Keeps positions inside [in, out). With in 5 and out 15, the span is 10. An input of 27
        // gives 22 % 10 = 2, returning 7. An input of 3 gives −2, which becomes 8 after adding the
        // span, returning 13.
        var position = (seconds - inPoint) % span;
        if (position < 0d)
            position += span;
        return inPoint + position;
    }

    private double _transportPosition;
    /// <summary>
    /// Playhead position, floored at zero. Moves under 0.001 s are ignored to limit notifications
    /// while scrubbing. It is never written to the model.
    /// </summary>
    public double TransportPositionSeconds
    {
        get => _transportPosition;
        set
        {
            var clamped = Math.Max(0d, value);
            if (Math.Abs(_transportPosition - clamped) < 0.001)
                return;

            _transportPosition = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TransportPositionText));
        }
    }

    private bool _transportIsPlaying;

    /// <summary>
    /// Run state only. It is never saved and never marks the cue edited.
    /// </summary>
    public bool TransportIsPlaying
    {
        get => _transportIsPlaying;
        set
        {
            if (_transportIsPlaying == value)
                return;

            _transportIsPlaying = value;
            OnPropertyChanged();
        }
    }

    public string TransportCueLabel
    {
        get
        {
            // Two spaces separate number and name, so cue 5 named Intro reads "5  Intro". A blank
            // number gives just the name.
            return string.IsNullOrWhiteSpace(Model.Number)
                ? Model.Name
                : Model.Number + "  " + Model.Name;
        }
    }

    public string TransportInText => FormatTime(TransportInPointSeconds);

    public string TransportOutText => FormatTime(TransportOutPointSeconds);

    public string TransportPositionText => FormatTime(_transportPosition);

    /// <summary>
    /// Picks the transport hint. Video falls back to its probed length when it has no waveform.
    /// Other kinds have no transport.
    /// </summary>
    public string TransportStatusText => Model switch
    {
        AudioCue => HasWaveform
            ? FormatTime(TransportDurationSeconds) + " · drag IN/OUT or scrub"
            : "No audio waveform",
        VideoCue => HasWaveform
            ? FormatTime(TransportDurationSeconds) + " · drag IN/OUT or scrub"
            : TransportDurationSeconds > 0
                ? FormatTime(TransportDurationSeconds) + " · video only, drag IN/OUT or scrub"
                : "No video timeline",
        _ => "No audio for this cue"
    };

    /// <summary>
    /// Every transport time is re-raised, because out points and labels may fall back to the new
    /// duration.
    /// </summary>
    public void SetWaveform(WaveformData waveform)
    {
        _waveform = waveform;
        OnPropertyChanged(nameof(WaveformPeaks));
        OnPropertyChanged(nameof(HasWaveform));
        OnPropertyChanged(nameof(TransportDurationSeconds));
        RaiseTransportTimeProperties();
    }

    /// <summary>
    /// Cancels and disposes any earlier load and drops the probed length. It then publishes the
    /// empty waveform straight away so stale peaks from the previous file disappear, and starts a
    /// new load with its own token source. Cues without a path stop at the empty waveform.
    /// </summary>
    public void BeginWaveformLoad()
    {
        _waveformCts?.Cancel();
        _waveformCts?.Dispose();
        _waveformCts = null;
        _probedDuration = null;

        var path = Model switch
        {
            AudioCue audio => audio.FilePath,
            VideoCue video => video.FilePath,
            _ => null
        };
        if (string.IsNullOrWhiteSpace(path))
        {
            SetWaveform(WaveformData.Empty);
            return;
        }

        SetWaveform(WaveformData.Empty);
        var cts = new CancellationTokenSource();
        _waveformCts = cts;
        _ = LoadWaveformCoreAsync(path, cts);
    }

    /// <summary>
    /// The token is checked after each await because a newer BeginWaveformLoad may have started
    /// meanwhile. Only the current load is allowed to publish.
    /// </summary>
    private async Task LoadWaveformCoreAsync(string path, CancellationTokenSource cancellation)
    {
        try
        {
            var data = await WaveformReader.LoadAsync(path, 1000, cancellation.Token).ConfigureAwait(true);
            if (cancellation.IsCancellationRequested)
                return;

            SetWaveform(data);

            // Video-only files: WaveformReader returns Duration=0 because there is no
            // audio stream. Probe the video duration directly so the transport shows
            // a correct timeline even without a waveform.
            if (data.Duration <= TimeSpan.Zero && Model is VideoCue)
            {
                var videoDuration = await Task.Run(() =>
                {
                    if (MediaProbe.TryGetVideoDuration(path, out var d))
                        return (TimeSpan?)d;
                    return null;
                }, cancellation.Token).ConfigureAwait(true);

                if (cancellation.IsCancellationRequested)
                    return;

                if (videoDuration is not null)
                {
                    _probedDuration = videoDuration;
                    OnPropertyChanged(nameof(TransportDurationSeconds));
                    RaiseTransportTimeProperties();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure leaves the empty waveform, so the transport reports no audio
            // rather than showing the previous file's peaks.
            SetWaveform(WaveformData.Empty);
        }
    }

    /// <summary>
    /// Re-raises everything drawn on the transport that depends on the range or the duration.
    /// </summary>
    private void RaiseTransportTimeProperties()
    {
        OnPropertyChanged(nameof(TransportInPointSeconds));
        OnPropertyChanged(nameof(TransportOutPointSeconds));
        OnPropertyChanged(nameof(TransportInText));
        OnPropertyChanged(nameof(TransportOutText));
        OnPropertyChanged(nameof(TransportPositionText));
        OnPropertyChanged(nameof(TransportStatusText));
        OnPropertyChanged(nameof(TransportCueLabel));
    }

    /// <summary>
    /// Negative input shows as zero. Under an hour uses minutes, so 75.5 becomes "1:15.50". From an
    /// hour up the hour is added, so 3725.25 becomes "1:02:05.25".
    /// </summary>
    private static string FormatTime(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        return time.TotalHours >= 1
            ? time.ToString("h\\:mm\\:ss\\.ff")
            : time.ToString("m\\:ss\\.ff");
    }

    // -- Video preview (image cues show the file itself; video strips show a scrubbed frame) --

    private static readonly TimeSpan PreviewDebounce = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Current preview bitmap. It is only set from the preview loaders and RequestPreview.
    /// </summary>
    private System.Windows.Media.ImageSource? _previewImage;

    /// <summary>
    /// Token source of the preview request in flight. RequestPreview and CancelPreview cancel and
    /// replace it.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    /// <summary>
    /// Compared by reference, so publishing a new bitmap always notifies even if its pixels match
    /// the old one.
    /// </summary>
    public System.Windows.Media.ImageSource? PreviewImage
    {
        get => _previewImage;
        private set
        {
            if (ReferenceEquals(_previewImage, value))
                return;

            _previewImage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPreview));
        }
    }

    public bool HasPreview => _previewImage is not null;

    /// <summary>
    /// Text shown when no preview has been requested yet.
    /// </summary>
    private string _previewStatus = "No video";

    public string PreviewStatus
    {
        get => _previewStatus;
        private set
        {
            if (_previewStatus == value)
                return;

            _previewStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each call cancels the previous request first. Image cues load the file itself, ignore the
    /// position and skip the debounce. Video cues decode a frame at the position after a 120 ms
    /// debounce, so rapid scrubbing cancels earlier requests before they decode. Other kinds clear
    /// the image. For media kinds the old image stays visible while loading.
    /// </summary>
    public void RequestPreview(double position)
    {
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;

        if (Model is ImageCue image && !string.IsNullOrWhiteSpace(image.FilePath))
        {
            var cts = new CancellationTokenSource();
            _previewCts = cts;
            PreviewStatus = "Loading preview...";
            _ = LoadImagePreviewAsync(image.FilePath, cts);
            return;
        }

        if (Model is not VideoCue video || string.IsNullOrWhiteSpace(video.FilePath))
        {
            PreviewImage = null;
            PreviewStatus = "No preview for this cue";
            return;
        }

        var cancellation = new CancellationTokenSource();
        _previewCts = cancellation;
        PreviewStatus = "Loading preview...";
        var at = TimeSpan.FromSeconds(Math.Max(0d, position));
        _ = LoadPreviewCoreAsync(video.FilePath, at, cancellation);
    }

    /// <summary>
    /// The path is turned into an absolute Uri, so a relative path throws. That ends up in the
    /// general catch as "Preview unavailable".
    /// </summary>
    private async Task LoadImagePreviewAsync(string path, CancellationTokenSource cancellation)
    {
        try
        {
            // Decoded off the UI thread at most 960 px wide, and frozen so
            // the bitmap can cross threads.
            var snapshot = await Task.Run(() =>
            {
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.DecodePixelWidth = 960;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }, cancellation.Token).ConfigureAwait(true);

            if (cancellation.IsCancellationRequested)
                return;

            PreviewImage = snapshot;
            PreviewStatus = System.IO.Path.GetFileName(path);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // A cancelled request stays silent so it cannot overwrite the status of the request
            // that replaced it.
            if (!cancellation.IsCancellationRequested)
                PreviewStatus = "Preview unavailable";
        }
    }

    /// <summary>
    /// Stops the request in flight but leaves the current image and status as they are.
    /// </summary>
    public void CancelPreview()
    {
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
    }

    /// <summary>
    /// Task.Delay throws when cancelled during the debounce, which the first catch absorbs, so
    /// superseded requests never reach the decoder.
    /// </summary>
    private async Task LoadPreviewCoreAsync(string path, TimeSpan position, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(PreviewDebounce, cancellation.Token).ConfigureAwait(true);

            var frame = await Task.Run(
                () => MediaPreview.TryReadFrame(path, position, cancellation.Token),
                cancellation.Token).ConfigureAwait(true);

            if (cancellation.IsCancellationRequested)
                return;

            if (frame is null)
            {
                PreviewStatus = "No frame at this position";
                return;
            }

            PreviewImage = ToBitmapSource(frame);
            // On success the status shows the frame's time in the same format as the transport.
            PreviewStatus = FormatTime(position.TotalSeconds);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!cancellation.IsCancellationRequested)
                PreviewStatus = "Preview unavailable";
        }
    }

    /// <summary>
    /// Converts a BGRA <see cref="VideoFrame"/> into a frozen WPF
    /// <see cref="System.Windows.Media.Imaging.BitmapSource"/>, applying any
    /// container rotation so the thumbnail matches how the runtime would
    /// present the frame.
    /// </summary>
    private static System.Windows.Media.ImageSource ToBitmapSource(VideoFrame frame)
    {
        // Four bytes per BGRA pixel give the stride, so a 1920-pixel-wide frame has rows of 7680
        // bytes. Using 96 DPI makes WPF units equal pixels.
        const int BytesPerPixel = 4;

        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(
            frame.Width,
            frame.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            frame.Pixels,
            frame.Width * BytesPerPixel);

        bitmap.Freeze();

        // 0 degrees is already upright; only the three non-identity rotations
        // need an extra transform pass.
        if (frame.Rotation is 90 or 180 or 270)
        {
            // Any other rotation value leaves the bitmap as decoded.
            var transformed = new System.Windows.Media.Imaging.TransformedBitmap(
                bitmap,
                new System.Windows.Media.RotateTransform(frame.Rotation));
            transformed.Freeze();
            return transformed;
        }

        return bitmap;
    }

    /// <summary>
    /// Video-only view of the volume, with the same percent conversion as VolumePercent.
    /// </summary>
    public double VideoVolumePercent
    {
        get => Model is VideoCue video ? video.Volume * 100d : 0d;
        set
        {
            if (Model is not VideoCue video)
                return;

            var clamped = Math.Clamp(value, 0d, 100d) / 100d;
            if (Math.Abs(video.Volume - clamped) < 0.0001)
                return;

            video.Volume = clamped;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Video-only view of MuteAudio. Other kinds read false and ignore writes.
    /// </summary>
    public bool VideoMuted
    {
        get => Model is VideoCue video && video.MuteAudio;
        set
        {
            if (Model is not VideoCue video)
                return;

            if (video.MuteAudio == value)
                return;

            video.MuteAudio = value;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Video-only fade-in, clamped at zero.
    /// </summary>
    public double VideoFadeInSeconds
    {
        get => Model is VideoCue video ? video.FadeIn.TotalSeconds : 0d;
        set
        {
            if (Model is not VideoCue video)
                return;

            var clamped = Math.Max(0d, value);
            if (Math.Abs(video.FadeIn.TotalSeconds - clamped) < 0.0001)
                return;

            video.FadeIn = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Holds the final video frame on screen at the end of playback instead of
    /// finishing on black. Mutually exclusive with Loop: a held frame and a
    /// looping picture cannot both hold the picture.
    /// </summary>
    public bool VideoHoldLastFrame
    {
        get => Model is VideoCue video && video.HoldLastFrame;
        set
        {
            if (Model is not VideoCue video)
                return;

            if (video.HoldLastFrame == value)
                return;

            // Turning hold on clears Loop. Turning it off leaves Loop as it was.
            video.HoldLastFrame = value;
            if (value)
                video.Loop = false;

            OnPropertyChanged();
            OnPropertyChanged(nameof(VideoEndMode));
            OnPropertyChanged(nameof(Loop));
            OnPropertyChanged(nameof(EndingText));
            MarkEdited();
        }
    }

    /// <summary>The video's ending as one of <see cref="AllVideoEndModes"/>.</summary>
    public string VideoEndMode
    {
        // Loop is checked before hold, so if both were ever set the getter would report "Loop
        // until Stopped". Non-video cues read as the first mode.
        get
        {
            if (Model is not VideoCue video)
                return AllVideoEndModes[0];
            if (video.Loop)
                return AllVideoEndModes[1];
            if (video.HoldLastFrame)
                return AllVideoEndModes[2];
            return AllVideoEndModes[0];
        }
        // Any string other than the loop or hold entry sets both flags false, which is finish on
        // black. Writing loop and hold together keeps the two mutually exclusive.
        set
        {
            if (Model is not VideoCue video)
                return;

            var loop = value == AllVideoEndModes[1];
            var hold = value == AllVideoEndModes[2];
            if (video.Loop == loop && video.HoldLastFrame == hold)
                return;

            video.Loop = loop;
            video.HoldLastFrame = hold;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Loop));
            OnPropertyChanged(nameof(VideoHoldLastFrame));
            OnPropertyChanged(nameof(EndingText));
            MarkEdited();
        }
    }

    /// <summary>
    /// Video-only fade-out, clamped at zero.
    /// </summary>
    public double VideoFadeOutSeconds
    {
        get => Model is VideoCue video ? video.FadeOut.TotalSeconds : 0d;
        set
        {
            if (Model is not VideoCue video)
                return;

            var clamped = Math.Max(0d, value);
            if (Math.Abs(video.FadeOut.TotalSeconds - clamped) < 0.0001)
                return;

            video.FadeOut = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    /// <summary>
    /// Null is stored as empty. AddRoute copies this id into each new route of a video cue.
    /// </summary>
    public string VideoAudioDeviceId
    {
        get => (Model as VideoCue)?.AudioDeviceId ?? string.Empty;
        set
        {
            if (Model is not VideoCue video)
                return;

            var normalized = value ?? string.Empty;
            if (video.AudioDeviceId == normalized)
                return;

            video.AudioDeviceId = normalized;
            OnPropertyChanged();
            MarkEdited();
        }
    }

    public RelayCommand AddRouteCommand { get; }

    /// <summary>
    /// Every ContinueMode value, in enum order.
    /// </summary>
    public static IReadOnlyList<ContinueMode> AllContinueModes { get; } =
        Enum.GetValues<ContinueMode>();

    public static IReadOnlyList<TransitionChoice> AllTransitions { get; } =
    [
        new(CueTransition.HardCut, "Hard cut"),
        new(CueTransition.FadeOutIn, "Fade out/in"),
        new(CueTransition.CrossFade, "Cross-fade")
    ];

    /// <summary>
    /// The same three entries as AllTransitions plus Leave playing, offered only to audio cues
    /// through PictureTransitions.
    /// </summary>
    public static IReadOnlyList<TransitionChoice> AllAudioPictureTransitions { get; } =
    [
        new(CueTransition.HardCut, "Hard cut"),
        new(CueTransition.FadeOutIn, "Fade out/in"),
        new(CueTransition.CrossFade, "Cross-fade"),
        new(CueTransition.LeavePlaying, "Leave playing")
    ];

    public static IReadOnlyList<AudioTransitionChoice> AllAudioTransitions { get; } =
    [
        new(AudioTransition.FollowPicture, "Same as picture"),
        new(AudioTransition.CrossFade, "Cross-fade"),
        new(AudioTransition.HardCut, "Hard cut"),
        new(AudioTransition.LeavePlaying, "Leave playing")
    ];

    /// <summary>
    /// VideoEndMode reads and compares these strings by index, so reordering or renaming entries
    /// changes what each mode means.
    /// </summary>
    public static IReadOnlyList<string> AllVideoEndModes { get; } =
    [
        "Finish on Black",
        "Loop until Stopped",
        "Hold Last Frame"
    ];

    /// <summary>
    /// Every way an image cue can be fitted into the display.
    /// </summary>
    public static IReadOnlyList<ImageScaling> AllImageScalings { get; } =
        Enum.GetValues<ImageScaling>();
    // -- Wait / timing --------------------------------------------------------

    public double WaitDurationSeconds
    {
        // Also updates the content length, so a wait's countdown follows its duration at once.
        get => Model is WaitCue wait ? wait.Duration.TotalSeconds : 0d;
        set
        {
            if (Model is not WaitCue wait) return;
            var clamped = Math.Max(0d, value);
            if (Math.Abs(wait.Duration.TotalSeconds - clamped) < 0.0001) return;
            wait.Duration = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            ApplyContentDuration(wait.Duration);
            MarkEdited();
        }
    }

    // -- Image ---------------------------------------------------------------

    public double ImageDurationSeconds
    {
        // While the image holds for the next GO, its content length stays unknown even when the
        // duration changes.
        get => Model is ImageCue image ? image.Duration.TotalSeconds : 0d;
        set
        {
            if (Model is not ImageCue image) return;
            var clamped = Math.Max(0d, value);
            if (Math.Abs(image.Duration.TotalSeconds - clamped) < 0.0001) return;
            image.Duration = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            ApplyContentDuration(image.HoldUntilNextGo ? null : image.Duration);
            MarkEdited();
        }
    }

    /// <summary>
    /// Toggling hold switches the content length between unknown and the image duration, and the
    /// ending label between "Holding" and the continue-mode text.
    /// </summary>
    public bool ImageHoldUntilNextGo
    {
        get => Model is ImageCue image && image.HoldUntilNextGo;
        set
        {
            if (Model is not ImageCue image) return;
            if (image.HoldUntilNextGo == value) return;
            image.HoldUntilNextGo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            OnPropertyChanged(nameof(EndingText));
            ApplyContentDuration(image.HoldUntilNextGo ? null : image.Duration);
            MarkEdited();
        }
    }

    public double ImageFadeInSeconds
    {
        get => Model is ImageCue image ? image.FadeIn.TotalSeconds : 0d;
        set
        {
            if (Model is not ImageCue image) return;
            var clamped = Math.Max(0d, value);
            if (Math.Abs(image.FadeIn.TotalSeconds - clamped) < 0.0001) return;
            image.FadeIn = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    public double ImageFadeOutSeconds
    {
        get => Model is ImageCue image ? image.FadeOut.TotalSeconds : 0d;
        set
        {
            if (Model is not ImageCue image) return;
            var clamped = Math.Max(0d, value);
            if (Math.Abs(image.FadeOut.TotalSeconds - clamped) < 0.0001) return;
            image.FadeOut = TimeSpan.FromSeconds(clamped);
            OnPropertyChanged();
            MarkEdited();
        }
    }

    public ImageScaling ImageScaleMode
    {
        // Non-image cues read as Fit.
        get => Model is ImageCue image ? image.Scaling : ImageScaling.Fit;
        set
        {
            if (Model is not ImageCue image) return;
            if (image.Scaling == value) return;
            image.Scaling = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Details));
            MarkEdited();
        }
    }

    // -- Run state (set by the stack, not edited directly) -------------------

    private bool _isNext;

    /// <summary>
    /// Set by the stack. Only the marker glyph depends on it.
    /// </summary>
    public bool IsNext
    {
        get => _isNext;
        set
        {
            if (_isNext == value)
                return;
            _isNext = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Marker));
        }
    }

    private bool _isCurrent;

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if (_isCurrent == value)
                return;
            _isCurrent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Marker));
        }
    }

    /// <summary>
    /// Current takes priority over next, so a row flagged as both shows the filled marker.
    /// </summary>
    public string Marker => IsCurrent ? "▶" : IsNext ? "▷" : string.Empty;

    /// <summary>
    /// A wait of 2.5 s shows "2.5 s". A stop with no target shows "All lists" when it also has no
    /// list id, and "This list" otherwise.
    /// </summary>
    public string Details => Model switch
    {
        WaitCue wait => $"{wait.Duration.TotalSeconds:0.##} s",
        GroupCue group => $"{group.Children.Count} child cue{(group.Children.Count == 1 ? "" : "s")}",
        AudioCue audio => DescribeAudio(audio),
        VideoCue video => DescribeVideo(video),
        ImageCue image => DescribeImage(image),
        GotoCue go => string.IsNullOrWhiteSpace(go.TargetCueNumber) ? "(no target)" : $"→ {go.TargetCueNumber}",
        StopCue stop => string.IsNullOrEmpty(stop.TargetCueNumber)
            ? string.IsNullOrEmpty(stop.TargetCueListId) ? "All lists" : "This list"
            : $"Stop {stop.TargetCueNumber}",
        VolumeCue volume => DescribeVolume(volume),
        _ => string.Empty
    };

    /// <summary>
    /// With target 4 at 0.5 and a 3 s fade the text is "Cue 4 → 50% over 3 s". With no fade it is
    /// "Cue 4 → 50% (cut)".
    /// </summary>
    private static string DescribeVolume(VolumeCue volume)
    {
        if (string.IsNullOrWhiteSpace(volume.TargetCueNumber))
            return "(no target)";
        var fade = volume.FadeDuration > TimeSpan.Zero
            ? $" over {volume.FadeDuration.TotalSeconds:0.##} s"
            : " (cut)";
        return $"Cue {volume.TargetCueNumber} → {volume.Volume * 100d:0.#}%{fade}";
    }

    /// <summary>
    /// An audio cue without routes is described as going to the default output.
    /// </summary>
    private static string DescribeAudio(AudioCue audio)
    {
        var file = DescribeFile(audio.FilePath);
        var routes = audio.Routes.Count;
        return routes == 0
            ? $"{file} · default output"
            : $"{file} · {routes} route{(routes == 1 ? "" : "s")}";
    }

    /// <summary>
    /// No selected displays means all secondary displays, matching VideoTargetsSummary.
    /// </summary>
    private static string DescribeVideo(VideoCue video)
    {
        var file = DescribeFile(video.FilePath);
        return video.DisplayIds.Count == 0
            ? $"{file} · all secondary displays"
            : $"{file} · {video.DisplayIds.Count} display{(video.DisplayIds.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Scaling is shown by its enum name.
    /// </summary>
    private static string DescribeImage(ImageCue image)
    {
        var file = DescribeFile(image.FilePath);
        var hold = image.HoldUntilNextGo
            ? "hold until GO"
            : $"{image.Duration.TotalSeconds:0.##} s";
        return $"{file} · {hold} · {image.Scaling}";
    }

    /// <summary>
    /// Only the file name is shown, never the folder.
    /// </summary>
    private static string DescribeFile(string path) =>
        string.IsNullOrWhiteSpace(path) ? "(no file)" : Path.GetFileName(path);

    /// <summary>
    /// OpenFileDialog filter syntax is a description followed by its pattern list, separated by
    /// "|", with an "All files" pair as the fallback.
    /// </summary>
    private const string AudioFileFilter =
        "Audio files (*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma)|*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma|All files (*.*)|*.*";

    private const string VideoFileFilter =
        "Video files (*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm)|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm|All files (*.*)|*.*";

    private const string ImageFileFilter =
        "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files (*.*)|*.*";

    /// <summary>
    /// Opens a file picker filtered to what this cue plays, starting in the
    /// directory the cue already points at so replacing a media selection does
    /// not mean navigating back there. Cancel leaves the cue untouched.
    /// </summary>
    private void BrowseFile()
    {
        // Only existing files can be picked, one at a time, filtered by cue kind.
        var dialog = new OpenFileDialog
        {
            Title = "Choose media file",
            CheckFileExists = true,
            Multiselect = false,
            Filter = Model switch
            {
                AudioCue => AudioFileFilter,
                VideoCue => VideoFileFilter,
                ImageCue => ImageFileFilter,
                _ => "All files (*.*)|*.*",
            },
        };

        // Pre-selects the current file and opens in its folder when that folder still exists.
        var current = FilePath;
        if (!string.IsNullOrWhiteSpace(current))
        {
            var directory = Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                dialog.InitialDirectory = directory;

            var name = Path.GetFileName(current);
            if (!string.IsNullOrWhiteSpace(name))
                dialog.FileName = name;
        }

        // ShowDialog returns true only on OK. The result goes through the FilePath setter, so the
        // duration probe and Edited follow as for any other edit.
        if (dialog.ShowDialog() == true)
            FilePath = dialog.FileName;
    }

    /// <summary>
    /// Rows that cannot expand ignore the command. The flag flips before the event fires, so
    /// listeners see the new state.
    /// </summary>
    private void ToggleExpanded()
    {
        if (!CanExpand)
            return;

        IsExpanded = !IsExpanded;
        ExpansionChanged?.Invoke(this, EventArgs.Empty);
    }

    // -- Audio routes --------------------------------------------------------

    private void AttachRoute(AudioRoute route)
    {
        // Hands RemoveRoute to the route row as its delete callback. Subscribing to the row's
        // PropertyChanged means any edit inside a route marks this cue edited.
        var row = new AudioRouteViewModel(route, AudioDevices, RemoveRoute);
        row.PropertyChanged += OnRouteChanged;
        Routes.Add(row);
    }

    private void OnRouteChanged(object? sender, PropertyChangedEventArgs e) => MarkEdited();

    private void MarkEdited() => Edited?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// New routes default to two source channels starting at channel 0 into destination channel 0
    /// at gain 1. Video cues copy their audio device id, and audio cues start with an empty device.
    /// The route is added to the model list before its row, keeping the two lists at matching
    /// indexes.
    /// </summary>
    private void AddRoute()
    {
        var routes = RoutesFor(Model);
        if (routes is null)
            return;

        var route = new AudioRoute
        {
            DeviceId = (Model as VideoCue)?.AudioDeviceId ?? string.Empty,
            SourceChannelStart = 0,
            SourceChannelCount = 2,
            DestinationChannelStart = 0,
            Gain = 1d
        };
        routes.Add(route);
        AttachRoute(route);
        OnPropertyChanged(nameof(Details));
        MarkEdited();
    }

    /// <summary>
    /// Uses the row's index in Routes as the index into the model list, which holds because both
    /// lists are only ever changed together. Unknown rows, or indexes past the model list, are
    /// ignored. The handler is detached before removal.
    /// </summary>
    private void RemoveRoute(AudioRouteViewModel route)
    {
        var routes = RoutesFor(Model);
        if (routes is null)
            return;

        var index = Routes.IndexOf(route);
        if (index < 0 || index >= routes.Count)
            return;

        route.PropertyChanged -= OnRouteChanged;
        routes.RemoveAt(index);
        Routes.RemoveAt(index);
        OnPropertyChanged(nameof(Details));
        MarkEdited();
    }

    /// <summary>
    /// Returns the route list of audio and video cues, or null for every other kind. AddRoute and
    /// RemoveRoute change the list this returns.
    /// </summary>
    private static List<AudioRoute>? RoutesFor(Cue cue) => cue switch
    {
        AudioCue audio => audio.Routes,
        VideoCue video => video.Routes,
        _ => null
    };
}
