/*
 * Lets one inspector panel edit one selected cue row or several at once. Each editable property
 * reads the value through a GetString, GetNumber, GetBool or GetEnum helper. The helper returns
 * the shared value when every selected row agrees, and null when the rows differ. Setters ignore
 * null and write a real value to every row through the matching Set helper. Row PropertyChanged
 * events are forwarded under the inspector's own property names until Dispose unsubscribes.
 * Display routing is shown as a rebuilt collection of MultiDisplayOption entries that share the
 * selected cues and one VideoRoutingSettings object.
 */
using AVCue.Core.Cues;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace AVCue.App.ViewModels;

public sealed class CueInspectorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The collection instance is created once and only cleared and refilled by
    /// RebuildDisplayOptions, so a view bound to DisplayOptions keeps the same collection across
    /// rebuilds.
    /// </summary>
    private readonly ObservableCollection<MultiDisplayOption> _displayOptions = new();
    /// <summary>
    /// The constructor rejects an empty list, so _rows[0] always exists for the Get helpers.
    /// </summary>
    private readonly IReadOnlyList<CueRowViewModel> _rows;
    private readonly RelayCommand _browseFileCommand;
    private readonly VideoRoutingSettings _routing;
    /// <summary>
    /// Set by Dispose; OnRowPropertyChanged checks it so late row events raise nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Order matters: Primary and _routing must be assigned before RebuildDisplayOptions runs,
    /// because it reads Primary.Displays and passes _routing to each option. Primary is not checked
    /// against rows, so a caller must pass a row that belongs to the selection.
    /// </summary>
    public CueInspectorViewModel(
        IReadOnlyList<CueRowViewModel> rows,
        CueRowViewModel primary,
        VideoRoutingSettings routing)
    {
        if (rows.Count == 0) throw new ArgumentException("Select at least one cue.", nameof(rows));
        _rows = rows;
        Primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _routing = routing ?? throw new ArgumentNullException(nameof(routing));
        AudioDevices = Primary.AudioDevices;
        // In a multi-selection the browse command can execute only while HasFile holds for every
        // selected row.
        _browseFileCommand = new RelayCommand(BrowseFile, () => HasFile);
        // Each row subscription here is removed in Dispose; without that, rows would keep calling
        // into a discarded inspector.
        foreach (var row in _rows) row.PropertyChanged += OnRowPropertyChanged;
        RebuildDisplayOptions();
    }

    public CueRowViewModel Primary { get; }
    public bool IsMulti => _rows.Count > 1;
    public int SelectionCount => _rows.Count;

    public string TypeLabel
    {
        get
        {
            // For three rows all labelled "Audio" the result is "Audio (3 cues)"; if any label
            // differs it becomes "Mixed (3 cues)". The comparison is ordinal, so labels differing
            // only in case count as mixed.
            if (!IsMulti) return Primary.TypeLabel;
            var first = Primary.TypeLabel;
            return _rows.All(row => string.Equals(row.TypeLabel, first, StringComparison.Ordinal))
                ? $"{first} ({_rows.Count} cues)"
                : $"Mixed ({_rows.Count} cues)";
        }
    }

    /// <summary>
    /// The getter yields null when the selected rows disagree, and the setter ignores null, so
    /// clearing a mixed field leaves every row unchanged. The same get and set pattern repeats for
    /// the other editable properties below.
    /// </summary>
    public string? Number { get => GetString(row => row.Number); set => SetString(value, (row, text) => row.Number = text, nameof(Number)); }
    public string? Name { get => GetString(row => row.Name); set => SetString(value, (row, text) => row.Name = text, nameof(Name)); }
    /// <summary>
    /// The Shows and Is flags are true only when every selected row has them, so a section appears
    /// only if it applies to the whole selection.
    /// </summary>
    public bool ShowsTiming => _rows.All(row => row.ShowsTiming);
    public double? PreWaitSeconds { get => GetNumber(row => row.PreWaitSeconds); set => SetNumber(value, (row, seconds) => row.PreWaitSeconds = seconds, nameof(PreWaitSeconds)); }
    public double? PostWaitSeconds { get => GetNumber(row => row.PostWaitSeconds); set => SetNumber(value, (row, seconds) => row.PostWaitSeconds = seconds, nameof(PostWaitSeconds)); }
    public ContinueMode? ContinueMode { get => GetEnum(row => row.ContinueMode); set => SetEnum(value, (row, mode) => row.ContinueMode = mode, nameof(ContinueMode)); }
    public bool ShowsTransition => _rows.All(row => row.ShowsTransition);

    public bool TransitionsExpanded
    {
        // The value lives in InspectorExpansionState rather than a field of this object; the
        // equality check avoids raising a change notification when nothing changed.
        get => InspectorExpansionState.TransitionsExpanded;
        set
        {
            if (InspectorExpansionState.TransitionsExpanded == value) return;
            InspectorExpansionState.TransitionsExpanded = value;
            OnPropertyChanged();
        }
    }

    public bool RoutingExpanded
    {
        get => InspectorExpansionState.RoutingExpanded;
        set
        {
            if (InspectorExpansionState.RoutingExpanded == value) return;
            InspectorExpansionState.RoutingExpanded = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// When every row is audio the audio picture transition list is offered; any mix, or any
    /// non-audio selection, gets the full list.
    /// </summary>
    public IReadOnlyList<TransitionChoice> PictureTransitions => IsAudio
        ? CueRowViewModel.AllAudioPictureTransitions
        : CueRowViewModel.AllTransitions;
    public double? TransitionFadeInSeconds { get => GetNumber(row => row.TransitionFadeInSeconds); set => SetNumber(value, (row, seconds) => row.TransitionFadeInSeconds = seconds, nameof(TransitionFadeInSeconds)); }
    public double? TransitionFadeOutSeconds { get => GetNumber(row => row.TransitionFadeOutSeconds); set => SetNumber(value, (row, seconds) => row.TransitionFadeOutSeconds = seconds, nameof(TransitionFadeOutSeconds)); }
    public CueTransition? Transition { get => GetEnum(row => row.Transition); set => SetEnum(value, (row, mode) => row.Transition = mode, nameof(Transition)); }
    public AudioTransition? AudioTransition { get => GetEnum(row => row.AudioTransition); set => SetEnum(value, (row, mode) => row.AudioTransition = mode, nameof(AudioTransition)); }
    public double? TransitionDurationSeconds { get => GetNumber(row => row.TransitionDurationSeconds); set => SetNumber(value, (row, seconds) => row.TransitionDurationSeconds = seconds, nameof(TransitionDurationSeconds)); }

    public bool HasFile => _rows.All(row => row.HasFile);
    public bool ShowsVolume => _rows.All(row => row.ShowsVolume);
    public bool ShowsRange => _rows.All(row => row.ShowsRange);
    public double? MediaVolumePercent { get => GetNumber(row => row.MediaVolumePercent); set => SetNumber(value, (row, gain) => row.MediaVolumePercent = gain, nameof(MediaVolumePercent)); }
    public bool? MediaMuted { get => GetBool(row => row.MediaMuted); set => SetBool(value, (row, muted) => row.MediaMuted = muted, nameof(MediaMuted)); }
    public string? FilePath { get => GetString(row => row.FilePath); set => SetString(value, (row, path) => row.FilePath = path, nameof(FilePath)); }
    /// <summary>
    /// A single selection reuses the row's own browse command; a multi-selection uses the local
    /// command so the chosen file is written to every row.
    /// </summary>
    public RelayCommand BrowseFileCommand => IsMulti ? _browseFileCommand : Primary.BrowseFileCommand;

    public bool IsGoto => _rows.All(row => row.IsGoto);
    /// <summary>
    /// Because SetString returns on null, the null-to-empty fallback in this lambda only matters if
    /// a caller passes through another path; normally null means "leave mixed values alone".
    /// </summary>
    public string? TargetCueNumber { get => GetString(row => row.TargetCueNumber); set => SetString(value, (row, number) => row.TargetCueNumber = number ?? string.Empty, nameof(TargetCueNumber)); }
    public bool IsStop => _rows.All(row => row.IsStop);
    public string? StopTargetCueNumber { get => GetString(row => row.StopTargetCueNumber); set => SetString(value, (row, number) => row.StopTargetCueNumber = number ?? string.Empty, nameof(StopTargetCueNumber)); }
    public bool IsVolume => _rows.All(row => row.IsVolume);
    public string? VolumeCueTargetCueNumber { get => GetString(row => row.VolumeCueTargetCueNumber); set => SetString(value, (row, number) => row.VolumeCueTargetCueNumber = number ?? string.Empty, nameof(VolumeCueTargetCueNumber)); }
    public double? VolumeCuePercent { get => GetNumber(row => row.VolumeCuePercent); set => SetNumber(value, (row, percent) => row.VolumeCuePercent = percent, nameof(VolumeCuePercent)); }
    public double? VolumeCueFadeSeconds { get => GetNumber(row => row.VolumeCueFadeSeconds); set => SetNumber(value, (row, seconds) => row.VolumeCueFadeSeconds = seconds, nameof(VolumeCueFadeSeconds)); }
    public bool IsSection => _rows.All(row => row.IsSection);
    public bool IsAudio => _rows.All(row => row.IsAudio);
    public double? VolumePercent { get => GetNumber(row => row.VolumePercent); set => SetNumber(value, (row, gain) => row.VolumePercent = gain, nameof(VolumePercent)); }
    public double? FadeInSeconds { get => GetNumber(row => row.FadeInSeconds); set => SetNumber(value, (row, seconds) => row.FadeInSeconds = seconds, nameof(FadeInSeconds)); }
    public double? FadeOutSeconds { get => GetNumber(row => row.FadeOutSeconds); set => SetNumber(value, (row, seconds) => row.FadeOutSeconds = seconds, nameof(FadeOutSeconds)); }
    public double? StartAtSeconds { get => GetNumber(row => row.StartAtSeconds); set => SetNumber(value, (row, seconds) => row.StartAtSeconds = seconds, nameof(StartAtSeconds)); }
    public double? EndAtSeconds { get => GetNumber(row => row.EndAtSeconds); set => SetNumber(value, (row, seconds) => row.EndAtSeconds = seconds, nameof(EndAtSeconds)); }
    public bool? Loop { get => GetBool(row => row.Loop); set => SetBool(value, (row, loop) => row.Loop = loop, nameof(Loop)); }
    /// <summary>
    /// Routes and AddRouteCommand always come from Primary alone; ShowsRoutes hides them whenever
    /// more than one row is selected.
    /// </summary>
    public ObservableCollection<AudioRouteViewModel> Routes => Primary.Routes;
    public bool ShowsRoutes => !IsMulti && (IsAudio || IsVideo);
    public string? OscId
    {
        get => GetString(row => row.OscId);
        set => SetString(value, (row, text) => row.OscId = text, nameof(OscId));
    }

    /// <summary>
    /// OSC editing is shown only for a single selection, and only if Primary shows it.
    /// </summary>
    public bool ShowsOsc => !IsMulti && Primary.ShowsOsc;
    public string OscIdLabel => Primary.OscIdLabel;

    /// <summary>
    /// Nothing in this class detects OSC visibility changes on its own; outside code calls this to
    /// make bindings re-read ShowsOsc and OscIdLabel.
    /// </summary>
    public void RefreshOscVisibility()
    {
        OnPropertyChanged(nameof(ShowsOsc));
        OnPropertyChanged(nameof(OscIdLabel));
    }
    /// <summary>
    /// Routing is shown when all rows have a display, all are video, or a single audio or video cue
    /// has routes.
    /// </summary>
    public bool ShowsRouting => HasDisplay || IsVideo || ShowsRoutes;
    public RelayCommand AddRouteCommand => Primary.AddRouteCommand;
    public IReadOnlyList<AudioDeviceChoice> AudioDevices { get; }
    public bool HasDisplay => _rows.All(row => row.HasDisplay);
    public ObservableCollection<MultiDisplayOption> DisplayOptions => _displayOptions;

    public string VideoTargetsSummary
    {
        get
        {
            // Without a shared display the summary is empty. A single row uses its own summary
            // text.
            if (!HasDisplay) return string.Empty;
            if (!IsMulti) return Primary.VideoTargetsSummary;
            // Display id sets are compared case-insensitively. Two rows both using {A, B} give "2
            // displays selected", two rows with empty sets give "All secondary displays", and {A}
            // against {B} gives "Mixed outputs".
            var first = DisplayIds(Primary);
            var same = _rows.All(row => first.SetEquals(DisplayIds(row)));
            return same
                ? first.Count == 0 ? "All secondary displays" : $"{first.Count} display{(first.Count == 1 ? "" : "s")} selected"
                : "Mixed outputs";
        }
    }

    public bool IsVideo => _rows.All(row => row.IsVideo);
    public string? VideoEndMode { get => GetString(row => row.VideoEndMode); set => SetString(value, (row, mode) => row.VideoEndMode = mode ?? string.Empty, nameof(VideoEndMode)); }
    public string? VideoAudioDeviceId { get => GetString(row => row.VideoAudioDeviceId); set => SetString(value, (row, id) => row.VideoAudioDeviceId = id ?? string.Empty, nameof(VideoAudioDeviceId)); }
    public double? VideoVolumePercent { get => GetNumber(row => row.VideoVolumePercent); set => SetNumber(value, (row, gain) => row.VideoVolumePercent = gain, nameof(VideoVolumePercent)); }
    public double? VideoFadeInSeconds { get => GetNumber(row => row.VideoFadeInSeconds); set => SetNumber(value, (row, seconds) => row.VideoFadeInSeconds = seconds, nameof(VideoFadeInSeconds)); }
    public double? VideoFadeOutSeconds { get => GetNumber(row => row.VideoFadeOutSeconds); set => SetNumber(value, (row, seconds) => row.VideoFadeOutSeconds = seconds, nameof(VideoFadeOutSeconds)); }
    public bool? VideoMuted { get => GetBool(row => row.VideoMuted); set => SetBool(value, (row, muted) => row.VideoMuted = muted, nameof(VideoMuted)); }
    public bool IsWait => _rows.All(row => row.IsWait);
    public double? WaitDurationSeconds { get => GetNumber(row => row.WaitDurationSeconds); set => SetNumber(value, (row, seconds) => row.WaitDurationSeconds = seconds, nameof(WaitDurationSeconds)); }
    public bool IsImage => _rows.All(row => row.IsImage);
    public double? ImageDurationSeconds { get => GetNumber(row => row.ImageDurationSeconds); set => SetNumber(value, (row, seconds) => row.ImageDurationSeconds = seconds, nameof(ImageDurationSeconds)); }
    public bool? ImageHoldUntilNextGo { get => GetBool(row => row.ImageHoldUntilNextGo); set => SetBool(value, (row, hold) => row.ImageHoldUntilNextGo = hold, nameof(ImageHoldUntilNextGo)); }
    public double? ImageFadeInSeconds { get => GetNumber(row => row.ImageFadeInSeconds); set => SetNumber(value, (row, seconds) => row.ImageFadeInSeconds = seconds, nameof(ImageFadeInSeconds)); }
    public double? ImageFadeOutSeconds { get => GetNumber(row => row.ImageFadeOutSeconds); set => SetNumber(value, (row, seconds) => row.ImageFadeOutSeconds = seconds, nameof(ImageFadeOutSeconds)); }
    public ImageScaling? ImageScaleMode { get => GetEnum(row => row.ImageScaleMode); set => SetEnum(value, (row, mode) => row.ImageScaleMode = mode, nameof(ImageScaleMode)); }
    public string? Notes { get => GetString(row => row.Notes); set => SetString(value, (row, text) => row.Notes = text, nameof(Notes)); }

    /// <summary>
    /// A row whose model is not an IDisplayCue yields an empty set, which the summary then treats
    /// as "all secondary displays".
    /// </summary>
    private static HashSet<string> DisplayIds(CueRowViewModel row)
        => row.Model is IDisplayCue cue
            ? cue.DisplayIds.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();

    public void Dispose()
    {
        // Repeated calls are harmless: the flag makes the unsubscribe run only once.
        if (_disposed) return;
        _disposed = true;
        foreach (var row in _rows) row.PropertyChanged -= OnRowPropertyChanged;
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events with a null property name are dropped here, as are events that arrive after
        // Dispose.
        if (_disposed || e.PropertyName is null) return;
        // Maps each row property name to the inspector property with the same name so bindings
        // re-read the combined value. Names with no case here are ignored, so a new forwarded
        // property needs its own case. Because Set helpers write every row, one edit can raise the
        // same inspector property once per row plus once more from the helper.
        switch (e.PropertyName)
        {
            case nameof(CueRowViewModel.Number): OnPropertyChanged(nameof(Number)); break;
            case nameof(CueRowViewModel.Name): OnPropertyChanged(nameof(Name)); break;
            case nameof(CueRowViewModel.PreWaitSeconds): OnPropertyChanged(nameof(PreWaitSeconds)); break;
            case nameof(CueRowViewModel.PostWaitSeconds): OnPropertyChanged(nameof(PostWaitSeconds)); break;
            case nameof(CueRowViewModel.ContinueMode): OnPropertyChanged(nameof(ContinueMode)); break;
            case nameof(CueRowViewModel.Transition): OnPropertyChanged(nameof(Transition)); break;
            case nameof(CueRowViewModel.AudioTransition): OnPropertyChanged(nameof(AudioTransition)); break;
            case nameof(CueRowViewModel.TransitionDurationSeconds): OnPropertyChanged(nameof(TransitionDurationSeconds)); break;
            case nameof(CueRowViewModel.FilePath): OnPropertyChanged(nameof(FilePath)); break;
            case nameof(CueRowViewModel.TargetCueNumber): OnPropertyChanged(nameof(TargetCueNumber)); break;
            case nameof(CueRowViewModel.StopTargetCueNumber): OnPropertyChanged(nameof(StopTargetCueNumber)); break;
            case nameof(CueRowViewModel.VolumePercent): OnPropertyChanged(nameof(VolumePercent)); break;
            case nameof(CueRowViewModel.MediaVolumePercent): OnPropertyChanged(nameof(MediaVolumePercent)); break;
            case nameof(CueRowViewModel.MediaMuted): OnPropertyChanged(nameof(MediaMuted)); break;
            case nameof(CueRowViewModel.TransitionFadeInSeconds): OnPropertyChanged(nameof(TransitionFadeInSeconds)); break;
            case nameof(CueRowViewModel.TransitionFadeOutSeconds): OnPropertyChanged(nameof(TransitionFadeOutSeconds)); break;
            case nameof(CueRowViewModel.FadeInSeconds): OnPropertyChanged(nameof(FadeInSeconds)); break;
            case nameof(CueRowViewModel.FadeOutSeconds): OnPropertyChanged(nameof(FadeOutSeconds)); break;
            case nameof(CueRowViewModel.StartAtSeconds): OnPropertyChanged(nameof(StartAtSeconds)); break;
            case nameof(CueRowViewModel.EndAtSeconds): OnPropertyChanged(nameof(EndAtSeconds)); break;
            // Loop and VideoEndMode notify each other, so a change to either makes the view
            // re-read both values.
            case nameof(CueRowViewModel.Loop):
                OnPropertyChanged(nameof(Loop));
                OnPropertyChanged(nameof(VideoEndMode));
                break;
            case nameof(CueRowViewModel.VideoEndMode):
                OnPropertyChanged(nameof(VideoEndMode));
                OnPropertyChanged(nameof(Loop));
                break;
            case nameof(CueRowViewModel.VideoAudioDeviceId): OnPropertyChanged(nameof(VideoAudioDeviceId)); break;
            case nameof(CueRowViewModel.VideoVolumePercent): OnPropertyChanged(nameof(VideoVolumePercent)); break;
            case nameof(CueRowViewModel.VideoFadeInSeconds): OnPropertyChanged(nameof(VideoFadeInSeconds)); break;
            case nameof(CueRowViewModel.VideoFadeOutSeconds): OnPropertyChanged(nameof(VideoFadeOutSeconds)); break;
            case nameof(CueRowViewModel.VideoMuted): OnPropertyChanged(nameof(VideoMuted)); break;
            case nameof(CueRowViewModel.ImageDurationSeconds): OnPropertyChanged(nameof(ImageDurationSeconds)); break;
            case nameof(CueRowViewModel.ImageHoldUntilNextGo): OnPropertyChanged(nameof(ImageHoldUntilNextGo)); break;
            case nameof(CueRowViewModel.WaitDurationSeconds): OnPropertyChanged(nameof(WaitDurationSeconds)); break;
            case nameof(CueRowViewModel.VolumeCueTargetCueNumber): OnPropertyChanged(nameof(VolumeCueTargetCueNumber)); break;
            case nameof(CueRowViewModel.VolumeCuePercent): OnPropertyChanged(nameof(VolumeCuePercent)); break;
            case nameof(CueRowViewModel.VolumeCueFadeSeconds): OnPropertyChanged(nameof(VolumeCueFadeSeconds)); break;
            case nameof(CueRowViewModel.ImageFadeInSeconds): OnPropertyChanged(nameof(ImageFadeInSeconds)); break;
            case nameof(CueRowViewModel.ImageFadeOutSeconds): OnPropertyChanged(nameof(ImageFadeOutSeconds)); break;
            case nameof(CueRowViewModel.ImageScaleMode): OnPropertyChanged(nameof(ImageScaleMode)); break;
            case nameof(CueRowViewModel.Notes): OnPropertyChanged(nameof(Notes)); break;
            // Both a summary change and a Details change on any row refresh VideoTargetsSummary.
            case nameof(CueRowViewModel.VideoTargetsSummary):
            case nameof(CueRowViewModel.Details):
                OnPropertyChanged(nameof(VideoTargetsSummary));
                break;
        }
    }
    private void RebuildDisplayOptions()
    {
        // The collection is emptied first, so when not every row has a display DisplayOptions
        // stays empty.
        _displayOptions.Clear();
        if (!HasDisplay) return;
        // The cast relies on every row's Model being an IDisplayCue once HasDisplay holds for all
        // rows. All options receive the same array, so toggling one option applies to every
        // selected cue.
        var displayCues = _rows.Select(row => (IDisplayCue)row.Model).ToArray();
        // One option is made for each display Primary knows about; these get no remove callback,
        // passing null instead.
        foreach (var choice in Primary.Displays)
        {
            _displayOptions.Add(new MultiDisplayOption(
                displayCues,
                choice,
                _routing,
                OnDisplaySelectionChanged,
                null));
        }

        // Display ids referenced by any selected cue but absent from Primary.Displays are added as
        // Missing choices, deduplicated without regard to case. For example, known {D1, D2} and
        // cue ids {d1, X, x} add one Missing option for "X". Each Missing option gets a callback
        // that removes it from the collection.
        var known = Primary.Displays
            .Select(display => display.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in displayCues
                     .SelectMany(cue => cue.DisplayIds)
                     .Where(id => !known.Contains(id))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _displayOptions.Add(new MultiDisplayOption(
                displayCues,
                DisplayChoice.Missing(id),
                _routing,
                OnDisplaySelectionChanged,
                option => _displayOptions.Remove(option)));
        }
    }

    public bool KeepEditorVisible
    {
        // The flag is stored on the shared routing settings, so every option and inspector built
        // with the same settings object sees the same value.
        get => _routing.KeepEditorVisible;
        set
        {
            if (_routing.KeepEditorVisible == value) return;
            _routing.KeepEditorVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Rebuilds the options from the current displays, then notifies KeepEditorVisible, since the
    /// routing settings may have changed along with them.
    /// </summary>
    public void RefreshDisplayOptions()
    {
        RebuildDisplayOptions();
        OnPropertyChanged(nameof(KeepEditorVisible));
    }

    /// <summary>
    /// Passed to every MultiDisplayOption. It tells each row its display selection changed, then
    /// refreshes the combined summary here.
    /// </summary>
    private void OnDisplaySelectionChanged()
    {
        foreach (var row in _rows) row.NotifyDisplaySelectionChanged();
        OnPropertyChanged(nameof(VideoTargetsSummary));
    }

    /// <summary>
    /// A single selection reads Primary directly. Otherwise the first row's value is compared
    /// ordinally with the rest, so "Intro" and "intro" count as different and produce null.
    /// </summary>
    private string? GetString(Func<CueRowViewModel, string?> get)
    {
        if (!IsMulti) return get(Primary);
        var first = get(_rows[0]);
        return _rows.Skip(1).All(row => string.Equals(get(row), first, StringComparison.Ordinal))
            ? first
            : null;
    }

    /// <summary>
    /// Values count as equal when they are within 0.0001 of the first row's value. With 2.0 and
    /// 2.00005 the result is 2.0; with 2.0 and 2.5 it is null, shown as mixed.
    /// </summary>
    private double? GetNumber(Func<CueRowViewModel, double> get)
    {
        var first = get(_rows[0]);
        return _rows.Skip(1).All(row => Math.Abs(get(row) - first) < 0.0001)
            ? first
            : null;
    }

    /// <summary>
    /// Returns the shared flag, or null when any row differs from the first, which a three-state
    /// check box can show as indeterminate.
    /// </summary>
    private bool? GetBool(Func<CueRowViewModel, bool> get)
    {
        var first = get(_rows[0]);
        return _rows.Skip(1).All(row => get(row) == first) ? first : null;
    }

    /// <summary>
    /// Uses the default equality comparer, so enum members with the same underlying value count as
    /// equal.
    /// </summary>
    private TEnum? GetEnum<TEnum>(Func<CueRowViewModel, TEnum> get)
        where TEnum : struct, Enum
    {
        var first = get(_rows[0]);
        return _rows.Skip(1).All(row => EqualityComparer<TEnum>.Default.Equals(get(row), first))
            ? first
            : null;
    }

    /// <summary>
    /// Null stands for "mixed" and is ignored, so only a concrete value is written to every row,
    /// followed by one notification for the inspector property.
    /// </summary>
    private void SetString(string? value, Action<CueRowViewModel, string> apply, string propertyName)
    {
        if (value is null) return;
        foreach (var row in _rows) apply(row, value);
        OnPropertyChanged(propertyName);
    }

    private void SetNumber(double? value, Action<CueRowViewModel, double> apply, string propertyName)
    {
        // Null, NaN and either infinity are rejected before any row is touched, so an unparseable
        // or overflowing entry changes nothing.
        if (value is not { } number || double.IsNaN(number) || double.IsInfinity(number)) return;
        foreach (var row in _rows) apply(row, number);
        OnPropertyChanged(propertyName);
    }

    private void SetBool(bool? value, Action<CueRowViewModel, bool> apply, string propertyName)
    {
        // A null check-box state is ignored, so rows keep their differing values until the user
        // picks true or false.
        if (value is not { } flag) return;
        foreach (var row in _rows) apply(row, flag);
        OnPropertyChanged(propertyName);
    }

    private void SetEnum<TEnum>(TEnum? value, Action<CueRowViewModel, TEnum> apply, string propertyName)
        where TEnum : struct, Enum
    {
        // A null selection, meaning "mixed", leaves every row's enum value unchanged.
        if (value is not { } mode) return;
        foreach (var row in _rows) apply(row, mode);
        OnPropertyChanged(propertyName);
    }

    private void BrowseFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose media file",
            CheckFileExists = true,
            Multiselect = false,
            Filter = MediaFilter()
        };

        // The dialog is seeded only when all rows share one path; a mixed selection yields null
        // and opens the dialog at its default location. The directory is used only if it still
        // exists.
        var current = GetString(row => row.FilePath);
        if (!string.IsNullOrWhiteSpace(current))
        {
            var directory = Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                dialog.InitialDirectory = directory;
            var file = Path.GetFileName(current);
            if (!string.IsNullOrWhiteSpace(file)) dialog.FileName = file;
        }

        // Cancelling leaves every row unchanged; confirming assigns the same chosen file to all
        // selected rows.
        if (dialog.ShowDialog() != true) return;
        foreach (var row in _rows) row.FilePath = dialog.FileName;
        OnPropertyChanged(nameof(FilePath));
    }

    private string MediaFilter()
    {
        // The filter is picked by the first media kind that every row shares, checked in the order
        // audio, video, image. Any other selection, mixed kinds included, gets the combined list.
        // Each filter ends with an "All files" entry.
        if (IsAudio) return "Audio files (*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma)|*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma|All files (*.*)|*.*";
        if (IsVideo) return "Video files (*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm)|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm|All files (*.*)|*.*";
        if (IsImage) return "Image files (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files (*.*)|*.*";
        return "Media files (*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma;*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp)|*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma;*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files (*.*)|*.*";
    }
}
