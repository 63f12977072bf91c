/*
 * Runs the main cue-list window. It holds the loaded show and flattens its cue tree into the rows
 * shown in the grid. Commands from buttons, keys, file drops and OSC messages become calls on a
 * CueListTransport for the cue list and a CartPlayer for the overrides. Transport events can
 * arrive on any thread and are posted to the dispatcher; there RefreshFromTransport moves the
 * playhead, and the selection follows it unless the operator has pinned a highlight. Every edit
 * goes through MarkDirty, which records a coalesced JSON snapshot for undo and redo and restarts a
 * two-second autosave. Licence limits gate adding cues and overrides, and Dispose stops the
 * timers, writes any pending autosave and tears down playback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AVCue.App.Video;
using AVCue.Core.Audio;
using AVCue.Core.Cues;
using AVCue.Core.Engine;
using AVCue.Core.Show;
using AVCue.Core.Video;
using AVCue.Infrastructure;
using AVCue.Infrastructure.Osc;
using AVCue.Infrastructure.Persistence;
using AVCue.Infrastructure.Registration;
using AVCue.Infrastructure.Settings;
using AVCue.Infrastructure.Updates;
using Microsoft.Extensions.Logging;
namespace AVCue.App.ViewModels;

/// <summary>
/// Must be created on the UI thread. The constructor captures the current dispatcher and starts
/// dispatcher timers, and every event handler from another thread posts its work back to that
/// dispatcher.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly IMediaSource _media;
    private readonly IAudioDeviceCatalog _audioDevices;
    private readonly IDisplayCatalog _displays;
    private readonly VideoOutputRouter _videoOutputs;
    private readonly ShowFileService _showFiles;
    private readonly AppSettingsStore _settingsStore;
    private readonly AppSettings _settings;
    private readonly VideoRoutingSettings _routing;
    private readonly OscSettings _oscSettings;
    private readonly OscServer _osc;
    private readonly RegistrationService _registration;
    private readonly UpdateService _updates;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MainViewModel> _log;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// One-shot debounce: MarkDirty restarts it on each edit, so the autosave is written two
    /// seconds after the last edit, not after the first.
    /// </summary>
    private readonly DispatcherTimer _autosaveTimer;
    /// <summary>
    /// Ticks about 30 times a second to move the scrubber position and recompute the remaining time
    /// shown on active rows.
    /// </summary>
    private readonly DispatcherTimer _playheadTimer;
    /// <summary>
    /// Runs only while the OSC server is started. Each tick sends feedback, and SendOscFeedback
    /// drops the broadcast when nothing changed since the last one.
    /// </summary>
    private readonly DispatcherTimer _oscFeedbackTimer;
    private readonly CartPlayer _cartPlayer;

    private Show _show;
    private CueList _cueList;
    /// <summary>
    /// Rows selected in the grid, in view order. ApplySelection and BuildRows fill it only from
    /// rows that are in Cues, and _selectedCue is its primary member, or null when it is empty.
    /// </summary>
    private readonly List<CueRowViewModel> _selectedCues = [];
    private CueListTransport _transport;
    private string _showPath;
    private string _autosavePath;
    private bool _dirty;
    private bool _autosavePending;
    private bool _disposed;
    /// <summary>
    /// Stopwatch timestamp of when UpdateActiveRemaining first saw each active cue. ResumeMedia
    /// shifts these forward by the paused time, so the computed remaining time leaves the pause
    /// out.
    /// </summary>
    private readonly Dictionary<Guid, long> _activeStartedAt = [];
    /// <summary>
    /// Ids of the cues that were active when media was paused. Their remaining time stays frozen
    /// until ResumeMedia or a panic or reset clears the set.
    /// </summary>
    private readonly HashSet<Guid> _pausedCueIds = [];
    /// <summary>
    /// Top-level index of the cue that started the last new transport generation. A new generation
    /// on the same top-level entry, such as another child of the same group, counts as a revisit
    /// and does not move the playhead again.
    /// </summary>
    private int _lastTopLevelIndex = -1;
    /// <summary>
    /// Row view models keyed by cue id, reused across rebuilds so a row keeps its state. BuildRows
    /// drops and unsubscribes every entry whose cue AddRows did not visit, which includes the
    /// children of collapsed groups.
    /// </summary>
    private readonly Dictionary<Guid, CueRowViewModel> _rowCache = [];
    /// <summary>
    /// Ids of groups and sections the operator collapsed. ApplyShow clears these, and so does
    /// deleting a group, for that group only.
    /// </summary>
    private readonly HashSet<Guid> _collapsedGroups = [];
    private readonly HashSet<Guid> _collapsedSections = [];
    private string _statusLog = "Ready.";
    private string _registrationStatusText = "UNLICENCED";
    private string _registrationStatusDetail = string.Empty;
    private string _registrationState = "Unlicenced";
    private bool _registrationLimitNotified;
    private CueRowViewModel _selectedCue;
    private object _inspector;
    private AVCue.Core.Cues.Cue _copiedCue;
    private readonly List<string> _undoHistory = [];
    private readonly List<string> _redoHistory = [];
    /// <summary>
    /// Serialized show as of the last recorded or restored state. RecordHistory compares against it
    /// to skip edits that change nothing, and pushes it onto the undo list as the state before an
    /// edit.
    /// </summary>
    private string _currentSnapshot = string.Empty;
    private CueRowViewModel _transportCue;
    private CueRowViewModel _playheadCue;
    /// <summary>
    /// When true, the operator's highlight wins over the transport: SetPlayhead then still moves
    /// the playhead but leaves the selection alone. A view selection change, an OSC highlight and
    /// MoveSelection set it; Go, Panic and Reset clear it.
    /// </summary>
    private bool _highlightPinned;
    /// <summary>
    /// The cue the transport is waiting on in the Paused state. When the transport next reports
    /// Idle, the playhead moves to the top-level entry after it.
    /// </summary>
    private AVCue.Core.Cues.Cue _pausedGroupCue;
    /// <summary>
    /// Stopwatch timestamp taken by the first PauseMedia of a pause; zero means no pause is being
    /// tracked.
    /// </summary>
    private long _mediaPausedAt;
    private CartItemViewModel _selectedCartItem;
    /// <summary>
    /// Last transport Generation that RefreshFromTransport handled. A different value means a new
    /// Go happened and the playhead has to be recomputed.
    /// </summary>
    private int _lastTransportGeneration;
    private CartWindow _cartWindow;
    /// <summary>
    /// Signature of the last broadcast feedback, used to skip sending identical state again.
    /// </summary>
    private string _lastOscFeedback = string.Empty;
    private SettingsWindow _settingsWindow;
    /// <summary>
    /// The GPU the video outputs use now, plus a change that waits until the cue list is idle,
    /// because switching is only done while nothing is running.
    /// </summary>
    private long? _activeGpuLuid;
    private long? _pendingGpuLuid;
    private bool _hasPendingGpuChange;
    /// <summary>
    /// The final destination of a go-to chain that SetPlayhead selected automatically. While it
    /// stays selected, Go lets the transport run the go-to itself instead of jumping straight to
    /// the destination.
    /// </summary>
    private AVCue.Core.Cues.Cue _autoGotoTarget;
    /// <summary>
    /// True only while SetPlayhead changes the selection, so ApplySelection keeps _autoGotoTarget
    /// instead of clearing it.
    /// </summary>
    private bool _autoSelecting;
    /// <summary>
    /// Stopwatch timestamp of the last recorded edit. Zero means the next change always starts a
    /// new undo step.
    /// </summary>
    private long _lastHistoryTimestamp;
    /// <summary>
    /// Set while an undo or redo rebuilds the show, so the MarkDirty calls this triggers record no
    /// history.
    /// </summary>
    private bool _restoringHistory;
    private const int HistoryLimit = 20;
    /// <summary>
    /// Fixed UDP port the OSC server listens on. The feedback port is set apart in OscSettings.
    /// </summary>
    private const int OscPort = 9000;
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HistoryCoalesce = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Used by CreateMediaCue. Image extensions are checked first, then these; any other extension,
    /// or none, becomes an audio cue.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".mkv", ".avi", ".m4v", ".wmv", ".mxf", ".mpg", ".mpeg", ".ts", ".m2ts", ".webm"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"
    };

    /// <summary>
    /// Only the first cue list of the show is used. A null showPath means an unsaved show, and
    /// autosaves then go to the default autosave file. When recovered is true, the show starts
    /// dirty with an autosave already scheduled.
    /// </summary>
    public MainViewModel(Show show, string showPath, bool recovered, IMediaSource media,
        IAudioDeviceCatalog audioDevices, IDisplayCatalog displays, VideoOutputRouter videoOutputs,
        ShowFileService showFiles, AppSettingsStore settingsStore, AppSettings settings,
        RegistrationService registration, UpdateService updates, ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(show);
        ArgumentNullException.ThrowIfNull(media);
        ArgumentNullException.ThrowIfNull(audioDevices);
        ArgumentNullException.ThrowIfNull(displays);
        ArgumentNullException.ThrowIfNull(videoOutputs);
        ArgumentNullException.ThrowIfNull(showFiles);
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        // The view model works on CueLists[0] throughout, so a show with no lists is refused here,
        // and ApplyShow refuses it the same way.
        if (show.CueLists.Count == 0)
        {
            throw new InvalidOperationException("The show has no cue lists.");
        }

        _show = show;
        _cueList = show.CueLists[0];
        _showPath = showPath;
        _autosavePath = AutosavePathFor(showPath);
        _media = media;
        _audioDevices = audioDevices;
        _displays = displays;
        _videoOutputs = videoOutputs;
        _showFiles = showFiles;
        _settingsStore = settingsStore;
        _settings = settings;
        // Routing and OSC settings wrap the shared settings object and store, so a change made in
        // the settings window reaches this class through their PropertyChanged events.
        _routing = new VideoRoutingSettings(settings, settingsStore);
        _routing.PropertyChanged += OnRoutingSettingsChanged;
        _registration = registration;
        _updates = updates;
        _activeGpuLuid = settings.GpuLuid;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<MainViewModel>();
        // Captured once; every handler for an event from another thread compares against this
        // dispatcher and posts to it.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _oscSettings = new OscSettings(settings, settingsStore);
        _oscSettings.PropertyChanged += OnOscSettingsChanged;
        _osc = new OscServer(loggerFactory.CreateLogger<OscServer>());
        _osc.MessageReceived += OnOscMessage;
        // CreateTransport also subscribes to the transport's events, so any path that replaces the
        // transport must unsubscribe them before disposing it.
        _transport = CreateTransport(_cueList);
        _cartPlayer = new CartPlayer(media, logger: loggerFactory.CreateLogger<CartPlayer>());

        AudioDevices = [];
        RebuildAudioDeviceList();
        Displays = [];
        RebuildDisplayList();
        Cues = [];
        CartItems = [];
        // Go stays enabled with a selected row even when the transport itself cannot go, because
        // Go can jump to the selected cue.
        GoCommand = new RelayCommand(Go, () => _transport.CanGo || SelectedCue is not null);
        PanicCommand = new RelayCommand(Panic);
        ResetCommand = new RelayCommand(Reset);
        PauseMediaCommand = new RelayCommand(PauseMedia, () => _transport.CanPauseMedia);
        ResumeMediaCommand = new RelayCommand(ResumeMedia, () => _transport.IsMediaPaused);
        TogglePauseCommand = new RelayCommand(TogglePauseMedia, () => _transport.CanPauseMedia || _transport.IsMediaPaused);
        RefreshAudioDevicesCommand = new RelayCommand(RefreshAudioDevices);
        RefreshDisplaysCommand = new RelayCommand(RefreshDisplays);
        TogglePreviewOverlayCommand = new RelayCommand(TogglePreviewOverlay);
        OpenLogFolderCommand = new RelayCommand(OpenLogFolder);
        ShowSettingsCommand = new RelayCommand(ShowSettings);
        ShowManualCommand = new RelayCommand(ShowManual);
        NewShowCommand = new RelayCommand(NewShow);
        OpenShowCommand = new RelayCommand(OpenShow);
        SaveShowCommand = new RelayCommand(SaveShow);
        SaveShowAsCommand = new RelayCommand(SaveShowAs);
        QuitCommand = new RelayCommand(Quit);
        CopyCueCommand = new RelayCommand(CopyCue, () => SelectedCue is not null);
        // Paste needs something on the clipboard, a selected row to paste after, and room under
        // the licence limit; PasteCue checks the limit again for the whole tree it pastes.
        PasteCueCommand = new RelayCommand(PasteCue, () => _copiedCue is not null && SelectedCue is not null && CanAddCue());
        UndoCommand = new RelayCommand(Undo, () => _undoHistory.Count > 0);
        RedoCommand = new RelayCommand(Redo, () => _redoHistory.Count > 0);
        ShowCartCommand = new RelayCommand(ShowCart);
        AddSelectedToCartCommand = new RelayCommand(AddSelectedToCart, () => SelectedCue is not null && CanAddOverride());
        StopAllCartCommand = new RelayCommand(StopAllCart);
        AddWaitCommand = new RelayCommand(() => AddCue(new WaitCue { Name = "New wait" }), CanAddCue);
        AddAudioCommand = new RelayCommand(() => AddCue(new AudioCue { Name = "New audio" }), CanAddCue);
        AddVideoCommand = new RelayCommand(() => AddCue(new VideoCue { Name = "New video" }), CanAddCue);
        AddImageCommand = new RelayCommand(() => AddCue(new ImageCue { Name = "New image" }), CanAddCue);
        AddStopCommand = new RelayCommand(() => AddCue(new StopCue { Name = "Stop" }), CanAddCue);
        AddVolumeCommand = new RelayCommand(() => AddCue(new VolumeCue { Name = "New volume" }), CanAddCue);
        AddGroupCommand = new RelayCommand(() => AddCue(new GroupCue { Name = "New group" }), CanAddCue);
        AddSectionCommand = new RelayCommand(() => AddCue(new SectionCue { Name = "Section" }), CanAddCue);
        AddGotoCommand = new RelayCommand(() => AddCue(new GotoCue { Name = "Go-to" }), CanAddCue);
        RenumberCuesCommand = new RelayCommand(RenumberCues);
        DeleteCommand = new RelayCommand(DeleteSelected, () => SelectedCue is not null);
        MoveUpCommand = new RelayCommand(() => MoveSelected(-1), () => CanMoveSelected(-1));
        MoveDownCommand = new RelayCommand(() => MoveSelected(1), () => CanMoveSelected(1));
        _autosaveTimer = new DispatcherTimer { Interval = AutosaveDelay };
        _autosaveTimer.Tick += OnAutosaveTick;
        // About 30 frames a second; the timer starts at once and runs for the life of the view
        // model.
        _playheadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _playheadTimer.Tick += OnPlayheadTick;
        _playheadTimer.Start();
        _oscFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _oscFeedbackTimer.Tick += (_, _) => SendOscFeedback();
        // Rows and cart items must exist before ClearHistory takes the first snapshot and before
        // the registration status reads the cue and override counts.
        BuildRows();
        BuildCart();
        ClearHistory();
        _registration.Changed += OnRegistrationChanged;
        UpdateRegistrationStatus();
        // Not awaited; when it finishes, the Changed event updates the licence status and the
        // limit-gated commands.
        _ = _registration.RefreshAsync();
        // A recovered show counts as unsaved and is autosaved again soon, so it is not lost if the
        // app closes before the operator saves.
        _dirty = recovered;
        _autosavePending = recovered;
        if (recovered)
        {
            _autosaveTimer.Start();
        }

        RefreshFromTransport();
        _log.LogInformation("Opened show '{Name}' from {Path} ({CueCount} cues, recovered={Recovered})",
            _show.Name, _showPath ?? "(unsaved)", _cueList.Cues.Count, recovered);
        // Starts the OSC server last, after the transport and rows exist, because incoming
        // messages act on both.
        ApplyOscSettings();
    }

    public string ShowName
    {
        get => _show.Name;
        set
        {
            // A blank name becomes "Untitled show" and others are trimmed. Setting the same text
            // again, compared ordinally, returns early, so it neither dirties the show nor adds an
            // undo step.
            var name = string.IsNullOrWhiteSpace(value) ? "Untitled show" : value.Trim();
            if (string.Equals(_show.Name, name, StringComparison.Ordinal))
            {
                return;
            }

            _show.Name = name;
            OnPropertyChanged();
            OnPropertyChanged(nameof(WindowTitle));
            MarkDirty();
        }
    }

    public string ShowPathText => _showPath ?? "Unsaved show";

    /// <summary>
    /// The title shows a trailing " *" while the show has unsaved changes; MarkDirty, SaveTo and
    /// the undo paths raise change notifications for it.
    /// </summary>
    public string WindowTitle => "AV-Cue - " + ShowName + (_dirty ? " *" : string.Empty);

    public string VersionText => "v" + AppVersion.Current;

    public string RegistrationStatusText => _registrationStatusText;

    public string RegistrationStatusDetail => _registrationStatusDetail;

    public string RegistrationState => _registrationState;

    public bool IsLicenced => _registration.IsLicenced;

    public int CueLimit => LicenceLimits.MaxUnlicencedCues;

    public int OverrideLimit => LicenceLimits.MaxUnlicencedOverrides;

    /// <summary>
    /// Counted by the cue list on every read. CanAddCue and the status texts rely on it, so it
    /// always reflects the current tree.
    /// </summary>
    public int CueCount => _cueList.CountAllCues();

    public int OverrideCount => _show.Cart.Count;

    /// <summary>
    /// Licensed shows "Unlimited cues"; otherwise, for example, "7 of 10 cues" with the count from
    /// CueCount.
    /// </summary>
    public string CueLimitText => IsLicenced
        ? "Unlimited cues"
        : $"{CueCount} of {CueLimit} cues";

    public string OverrideLimitText => IsLicenced
        ? "Unlimited overrides"
        : $"{OverrideCount} of {OverrideLimit} overrides";

    public bool CanAddMoreOverrides => CanAddOverride();

    public bool IsDirty => _dirty;

    public ObservableCollection<AudioDeviceChoice> AudioDevices { get; }

    public RelayCommand RefreshAudioDevicesCommand { get; }

    public ObservableCollection<DisplayChoice> Displays { get; }

    public RelayCommand RefreshDisplaysCommand { get; }

    public RelayCommand TogglePreviewOverlayCommand { get; }

    public RelayCommand OpenLogFolderCommand { get; }

    public RelayCommand ShowSettingsCommand { get; }

    public RelayCommand ShowManualCommand { get; }

    public RelayCommand NewShowCommand { get; }

    public RelayCommand OpenShowCommand { get; }

    public RelayCommand SaveShowCommand { get; }

    public RelayCommand SaveShowAsCommand { get; }

    public RelayCommand QuitCommand { get; }

    public RelayCommand CopyCueCommand { get; }

    public RelayCommand PasteCueCommand { get; }

    public RelayCommand UndoCommand { get; }

    public RelayCommand RedoCommand { get; }

    public RelayCommand ShowCartCommand { get; }

    public RelayCommand AddSelectedToCartCommand { get; }

    public RelayCommand StopAllCartCommand { get; }

    public ObservableCollection<CueRowViewModel> Cues { get; }

    public ObservableCollection<CartItemViewModel> CartItems { get; }

    /// <summary>
    /// Setting the selection from code selects a single row, or nothing for null, and asks the view
    /// to follow through SelectionRequested.
    /// </summary>
    public CueRowViewModel SelectedCue
    {
        get => _selectedCue;
        set => ApplySelection(value is null ? [] : [value], value, notifyView: true);
    }

    public IReadOnlyList<CueRowViewModel> SelectedCues => _selectedCues;

    public object Inspector
    {
        get => _inspector;
        private set => SetProperty(ref _inspector, value);
    }

    public event EventHandler SelectionRequested;

    /// <summary>
    /// Used when the view changes the selection itself. The view is not notified back, and a change
    /// of the primary row pins the highlight so the transport will not move it.
    /// </summary>
    public void SetSelectionFromView(IReadOnlyList<CueRowViewModel> rows, CueRowViewModel primary)
    {
        ApplySelection(rows, primary, notifyView: false);
    }

    /// <summary>
    /// Filters, stores and announces a selection. When neither the set nor the primary row changed,
    /// it stores the filtered list and returns before any notification, inspector rebuild or OSC
    /// feedback.
    /// </summary>
    private void ApplySelection(IReadOnlyList<CueRowViewModel> rows, CueRowViewModel primary, bool notifyView)
    {
        // Any selection not made by SetPlayhead forgets the automatic go-to target, so Go then
        // acts on what the operator chose.
        if (!_autoSelecting)
        {
            _autoGotoTarget = null;
        }

        // Rows no longer in the visible list are dropped and duplicates removed, keeping the order
        // they came in.
        var selected = rows.Where(Cues.Contains).Distinct().ToArray();
        if (selected.Length == 0)
        {
            primary = null;
        }
        else if (primary is null || !selected.Contains(primary))
        {
            // A primary row outside the selection falls back to the last selected row. For
            // example, rows [A, B] with primary C end with primary B.
            primary = selected[^1];
        }

        var selectionChanged = !SelectionEquals(_selectedCues, selected);
        var primaryChanged = !ReferenceEquals(_selectedCue, primary);
        if (!notifyView && primaryChanged)
        {
            _highlightPinned = true;
        }

        _selectedCues.Clear();
        _selectedCues.AddRange(selected);
        _selectedCue = primary;
        if (!selectionChanged && !primaryChanged)
        {
            return;
        }

        // Only the playhead marker is refreshed here; the running markers are left to
        // UpdateMarkers.
        foreach (var row in Cues)
        {
            row.IsNext = ReferenceEquals(row, _playheadCue);
        }

        if (primaryChanged)
        {
            OnPropertyChanged(nameof(SelectedCue));
        }

        if (selectionChanged)
        {
            OnPropertyChanged(nameof(SelectedCues));
        }

        RebuildInspector();
        DeleteCommand.RaiseCanExecuteChanged();
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
        AddSelectedToCartCommand.RaiseCanExecuteChanged();
        CopyCueCommand.RaiseCanExecuteChanged();
        PasteCueCommand.RaiseCanExecuteChanged();
        GoCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(NextCueText));
        // The scrubber follows the selection, so a changed primary row can load a new waveform and
        // preview.
        UpdateTransportCue();
        if (notifyView)
        {
            SelectionRequested?.Invoke(this, EventArgs.Empty);
        }

        SendOscFeedback();
    }

    /// <summary>
    /// Compares by reference and position, so the same rows in another order count as a different
    /// selection.
    /// </summary>
    private static bool SelectionEquals(IReadOnlyList<CueRowViewModel> left, IReadOnlyList<CueRowViewModel> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (!ReferenceEquals(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// No selection gives no inspector and one row serves as its own inspector. Two or more rows
    /// get a multi-edit inspector whose primary is the selected cue, or the last row if there is
    /// none.
    /// </summary>
    private void RebuildInspector()
    {
        (_inspector as IDisposable)?.Dispose();
        Inspector = _selectedCues.Count switch
        {
            0 => null,
            1 => _selectedCues[0],
            _ => new CueInspectorViewModel(_selectedCues.ToArray(),
                _selectedCue ?? _selectedCues[^1], _routing)
        };
    }

    public CueRowViewModel TransportCue
    {
        get => _transportCue;
        // Only a real change goes on: the new row starts loading its waveform and shows a preview
        // frame at its transport in-point.
        private set
        {
            if (!SetProperty(ref _transportCue, value))
            {
                return;
            }

            value?.BeginWaveformLoad();
            value?.RequestPreview(value.TransportInPointSeconds);
        }
    }

    /// <summary>
    /// The transport's Paused state means it is waiting for the next Go, so it is shown as
    /// "WAITING". Any state not listed shows its enum name in upper case.
    /// </summary>
    public string StateText => _transport.State switch
    {
        CueState.Idle => "IDLE",
        CueState.PreWait => "PRE-WAIT",
        CueState.Running => "RUNNING",
        CueState.PostWait => "POST-WAIT",
        CueState.Paused => "WAITING",
        CueState.Failed => "FAILED",
        _ => _transport.State.ToString().ToUpperInvariant()
    };

    public string StateDetail
    {
        get
        {
            var cue = _transport.CurrentCue;
            return cue is null ? "Ready" : cue.Number + "  " + cue.Name;
        }
    }

    /// <summary>
    /// The selected row is what Go would act on, so it is shown as next. With no selection, "End of
    /// list" appears only while the transport is idle.
    /// </summary>
    public string NextCueText
    {
        get
        {
            if (SelectedCue is not null)
            {
                return "Next: " + SelectedCue.Number + "   " + SelectedCue.Name;
            }

            return _transport.State == CueState.Idle ? "End of list" : string.Empty;
        }
    }

    public string StatusLog
    {
        get => _statusLog;
        private set => SetProperty(ref _statusLog, value);
    }

    /// <summary>
    /// Slots are 1-based positions in the override list. Numbers outside 1 to Count are ignored
    /// silently, without a status message.
    /// </summary>
    public void FireCartSlot(int slot)
    {
        if (slot < 1 || slot > CartItems.Count)
        {
            return;
        }

        CartItems[slot - 1].FireCommand.Execute(null);
        StatusLog = $"Override slot {slot}.";
    }

    public RelayCommand GoCommand { get; }

    public RelayCommand PanicCommand { get; }

    public RelayCommand ResetCommand { get; }

    public RelayCommand PauseMediaCommand { get; }

    public RelayCommand ResumeMediaCommand { get; }

    public RelayCommand TogglePauseCommand { get; }

    public bool IsMediaPaused => _transport.IsMediaPaused;

    public RelayCommand AddWaitCommand { get; }

    public RelayCommand AddAudioCommand { get; }

    public RelayCommand AddVideoCommand { get; }

    public RelayCommand AddImageCommand { get; }

    public RelayCommand AddStopCommand { get; }

    public RelayCommand AddVolumeCommand { get; }

    public RelayCommand AddGroupCommand { get; }

    public RelayCommand AddSectionCommand { get; }

    public RelayCommand AddGotoCommand { get; }

    public RelayCommand RenumberCuesCommand { get; }

    public RelayCommand DeleteCommand { get; }

    public RelayCommand MoveUpCommand { get; }

    public RelayCommand MoveDownCommand { get; }

    /// <summary>
    /// Strictly below the limit: with a limit of 10 and 10 cues, adding is refused. A licence
    /// removes the check.
    /// </summary>
    private bool CanAddCue() => IsLicenced || CueCount < CueLimit;

    private bool CanAddOverride() => IsLicenced || OverrideCount < OverrideLimit;

    /// <summary>
    /// Built on each call so the message carries the current limit and the store address from the
    /// registration service.
    /// </summary>
    private string CueLimitMessage() =>
        $"Unlicenced limit reached: {CueLimit} cues. " +
        $"Delete a cue or buy a licence at {_registration.StoreUrl}.";

    private string OverrideLimitMessage() =>
        $"Unlicenced limit reached: {OverrideLimit} overrides. " +
        $"Delete an override or buy a licence at {_registration.StoreUrl}.";

    /// <summary>
    /// The registration service can raise Changed from a background refresh, so the update is
    /// posted to the UI thread when needed.
    /// </summary>
    private void OnRegistrationChanged(object sender, EventArgs e)
    {
        if (_dispatcher.CheckAccess())
        {
            RefreshAddCommandStates();
        }
        else
        {
            _ = _dispatcher.BeginInvoke(RefreshAddCommandStates);
        }
    }

    /// <summary>
    /// Picks one of three states. A licence wins even with an error, which is then appended to the
    /// detail. A non-transient error without a licence shows "LICENCE ISSUE". Otherwise the show is
    /// unlicensed, and a transient error only prefixes the usual limits text.
    /// </summary>
    private void UpdateRegistrationStatus()
    {
        var licensed = _registration.IsLicenced;
        var hasError = !string.IsNullOrWhiteSpace(_registration.LastError);
        if (licensed)
        {
            _registrationState = "Licenced";
            _registrationStatusText = "LICENCED";
            var edition = string.IsNullOrWhiteSpace(_registration.Edition)
                ? "Perpetual"
                : _registration.Edition;
            // The updates date is converted to local time before formatting, so it matches the
            // operator's calendar.
            var updates = _registration.UpdatesUntilUtc is { } until
                ? " · updates until " + until.ToLocalTime().ToString("d MMM yyyy")
                : string.Empty;
            _registrationStatusDetail = edition + " licence" + updates;
            if (hasError)
            {
                _registrationStatusDetail += " · " + _registration.LastError;
            }
        }
        else if (hasError && !_registration.LastErrorIsTransient)
        {
            _registrationState = "Error";
            _registrationStatusText = "LICENCE ISSUE";
            _registrationStatusDetail = _registration.LastError;
        }
        else
        {
            _registrationState = "Unlicenced";
            _registrationStatusText = "UNLICENCED";
            _registrationStatusDetail = hasError
                ? $"{_registration.LastError} · {CueLimitText} · {OverrideLimitText}"
                : $"Unlicenced · {CueLimitText} · {OverrideLimitText}";
        }

        OnPropertyChanged(nameof(RegistrationStatusText));
        OnPropertyChanged(nameof(RegistrationStatusDetail));
        OnPropertyChanged(nameof(RegistrationState));
        OnPropertyChanged(nameof(IsLicenced));
        OnPropertyChanged(nameof(CueCount));
        OnPropertyChanged(nameof(OverrideCount));
        OnPropertyChanged(nameof(CueLimitText));
        OnPropertyChanged(nameof(OverrideLimitText));
        // Licensing clears the limit notice, and it reports "Licence active." only if a limit
        // message had been shown.
        if (licensed)
        {
            if (_registrationLimitNotified)
            {
                StatusLog = "Licence active.";
                _registrationLimitNotified = false;
            }

            return;
        }

        // The limit notice is written once; it shows again only after a licence has been active in
        // between. For example, reaching the cue limit writes it once, and later edits at the
        // limit do not repeat it.
        if (_registrationLimitNotified)
        {
            return;
        }

        var cueLimitReached = CueCount >= CueLimit;
        var overrideLimitReached = OverrideCount >= OverrideLimit;
        if (!cueLimitReached && !overrideLimitReached)
        {
            return;
        }

        _registrationLimitNotified = true;
        if (cueLimitReached && overrideLimitReached)
        {
            StatusLog = $"Unlicenced: {CueLimit} cues and {OverrideLimit} overrides reached. " +
                "Delete an item or buy a licence.";
        }
        else if (cueLimitReached)
        {
            StatusLog = $"Unlicenced: {CueLimit} cues reached. " +
                "Delete a cue or buy a licence.";
        }
        else
        {
            StatusLog = $"Unlicenced: {OverrideLimit} overrides reached. " +
                "Delete an override or buy a licence.";
        }
    }

    /// <summary>
    /// Re-evaluates every command gated by the cue or override limit and then the registration
    /// text. Any code that changes the cue or override count calls this so buttons and texts agree.
    /// </summary>
    private void RefreshAddCommandStates()
    {
        AddWaitCommand?.RaiseCanExecuteChanged();
        AddAudioCommand?.RaiseCanExecuteChanged();
        AddVideoCommand?.RaiseCanExecuteChanged();
        AddImageCommand?.RaiseCanExecuteChanged();
        AddStopCommand?.RaiseCanExecuteChanged();
        AddVolumeCommand?.RaiseCanExecuteChanged();
        AddGroupCommand?.RaiseCanExecuteChanged();
        AddSectionCommand?.RaiseCanExecuteChanged();
        AddGotoCommand?.RaiseCanExecuteChanged();
        AddSelectedToCartCommand?.RaiseCanExecuteChanged();
        PasteCueCommand?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanAddMoreOverrides));
        UpdateRegistrationStatus();
    }

    /// <summary>
    /// A second call returns at once. Teardown runs in order: events and timers, the OSC server,
    /// the inspector, the override window, override playback, a pending autosave, the cart player,
    /// and last the transport.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _registration.Changed -= OnRegistrationChanged;
        _autosaveTimer.Stop();
        _playheadTimer.Stop();
        _oscFeedbackTimer.Stop();
        _osc.MessageReceived -= OnOscMessage;
        _osc.Dispose();
        _oscSettings.PropertyChanged -= OnOscSettingsChanged;
        (_inspector as IDisposable)?.Dispose();
        _inspector = null;
        try
        {
            // Closing the window can throw during application shutdown; the error is ignored so
            // the rest of the teardown still runs.
            _cartWindow?.Close();
        }
        catch (Exception)
        {
        }

        _cartPlayer.StopAll();
        // Unsaved changes go to the autosave file, never to the show file, so quitting never
        // overwrites a show the operator did not save.
        if (_autosavePending)
        {
            try
            {
                _showFiles.Save(_show, _autosavePath);
                _log.LogInformation("Autosaved show on exit to {Path}", _autosavePath);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Autosave on exit failed");
            }
        }

        try
        {
            // Waits at most two seconds for the cart player to release its media, so shutdown
            // cannot hang; any error is ignored.
            _cartPlayer.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
        }

        foreach (var row in Cues)
        {
            row.Edited -= OnCueEdited;
        }

        _transport.Changed -= OnTransportChanged;
        _transport.PlayheadMoved -= OnTransportPlayheadMoved;
        _transport.Dispose();
        _log.LogInformation("AV-Cue closed");
    }

    /// <summary>
    /// Each transport gets its own logger and both event subscriptions. ApplyShow and Dispose
    /// remove these before disposing the transport.
    /// </summary>
    private CueListTransport CreateTransport(CueList list)
    {
        var transport = new CueListTransport(list, _media, logger: _loggerFactory.CreateLogger<CueListTransport>());
        transport.Changed += OnTransportChanged;
        transport.PlayheadMoved += OnTransportPlayheadMoved;
        return transport;
    }

    /// <summary>
    /// Re-posts itself to the UI thread when needed. A null cue, or one with no cached row such as
    /// a child hidden in a collapsed group, leaves the playhead where it is.
    /// </summary>
    private void OnTransportPlayheadMoved(object sender, Cue next)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => OnTransportPlayheadMoved(sender, next));
            return;
        }

        if (next is null || !_rowCache.TryGetValue(next.Id, out var row))
        {
            return;
        }

        SetPlayhead(row);
    }

    /// <summary>
    /// Transport changes can come from playback threads; all UI state is refreshed on the
    /// dispatcher.
    /// </summary>
    private void OnTransportChanged(object sender, EventArgs e)
    {
        if (_dispatcher.CheckAccess())
        {
            RefreshFromTransport();
        }
        else
        {
            _dispatcher.BeginInvoke(RefreshFromTransport);
        }
    }

    /// <summary>
    /// Only three settings matter here. A new feedback port applies to the running server without a
    /// restart and just updates the status text. Enabling, disabling or changing the adapter
    /// restarts the server through ApplyOscSettings.
    /// </summary>
    private void OnOscSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(OscSettings.IsEnabled)
            or nameof(OscSettings.AdapterId) or nameof(OscSettings.FeedbackPort)))
        {
            return;
        }

        if (e.PropertyName == nameof(OscSettings.FeedbackPort))
        {
            _osc.FeedbackPort = _oscSettings.FeedbackPort;
            if (_osc.IsRunning && _osc.LocalEndPoint is { } endpoint)
            {
                _oscSettings.SetStatus(BuildOscStatus(endpoint.Address));
            }

            return;
        }

        ApplyOscSettings();
        // Rows and the multi-edit inspector show OSC id fields only while OSC is on, so they are
        // told to refresh when it is switched.
        if (e.PropertyName == nameof(OscSettings.IsEnabled))
        {
            foreach (var row in _rowCache.Values)
            {
                row.NotifyOscVisibilityChanged();
            }

            if (Inspector is CueInspectorViewModel inspector)
            {
                inspector.RefreshOscVisibility();
            }
        }
    }

    /// <summary>
    /// Stops or starts the server to match the settings. Any failure, such as a port already in
    /// use, stops the server and the feedback timer and puts the exception message in the status.
    /// </summary>
    private void ApplyOscSettings()
    {
        try
        {
            if (!_oscSettings.IsEnabled)
            {
                _oscFeedbackTimer.Stop();
                _osc.Stop();
                _oscSettings.SetStatus("OSC is off.");
                return;
            }

            // A stored adapter id that no longer resolves counts as no adapter, and OSC is stopped
            // instead of binding elsewhere.
            var adapter = OscAdapterCatalog.Resolve(_oscSettings.AdapterId);
            if (adapter is null)
            {
                _oscFeedbackTimer.Stop();
                _osc.Stop();
                _oscSettings.SetStatus("No network adapter is available for OSC.");
                return;
            }

            _osc.FeedbackPort = _oscSettings.FeedbackPort;
            _osc.Start(adapter.Address, OscPort);
            _oscFeedbackTimer.Start();
            _oscSettings.SetStatus(BuildOscStatus(adapter.Address));
        }
        catch (Exception ex)
        {
            _oscFeedbackTimer.Stop();
            _osc.Stop();
            _oscSettings.SetStatus("Could not start OSC: " + ex.Message);
            _log.LogWarning(ex, "Could not start OSC");
        }
    }

    /// <summary>
    /// A feedback port in the range 1 to 65535 is used as is; any other value, such as 0, means
    /// replies go back to the port each message came from.
    /// </summary>
    private string BuildOscStatus(IPAddress address)
    {
        var feedback = _oscSettings.FeedbackPort is > 0 and <= 65535
            ? $"Feedback to port {_oscSettings.FeedbackPort}."
            : "Feedback replies to the sender's port.";
        return $"Listening on {address}:{OscPort}. {feedback}";
    }

    /// <summary>
    /// The server raises this off the UI thread; handling is posted to the dispatcher and not
    /// awaited.
    /// </summary>
    private void OnOscMessage(object sender, OscMessageEventArgs e)
    {
        _ = _dispatcher.BeginInvoke(() =>
            HandleOscMessage(e.Message, e.RemoteEndPoint));
    }

    /// <summary>
    /// The address is lower-cased and trailing slashes are trimmed, so "/AVCUE/Go/" works like
    /// "/avcue/go". Unknown addresses return without a reply; every known one, including refresh,
    /// ends with feedback sent only to the sender.
    /// </summary>
    private void HandleOscMessage(OscMessage message, IPEndPoint sender)
    {
        var command = message.Address.TrimEnd('/').ToLowerInvariant();
        switch (command)
        {
            case "/avcue/go":
                Go();
                break;
            case "/avcue/panic":
                Panic();
                break;
            case "/avcue/reset":
                Reset();
                break;
            case "/avcue/pause":
                TogglePauseMedia();
                break;
            case "/avcue/highlight/up":
                MoveSelection(-1);
                break;
            case "/avcue/highlight/down":
                MoveSelection(1);
                break;
            case "/avcue/highlight":
                // Highlight and override need a non-empty first string argument; without one the
                // message only triggers the reply.
                if (message.GetString(0) is { Length: > 0 } highlightId)
                {
                    HighlightOscCue(highlightId);
                }

                break;
            case "/avcue/override":
                if (message.GetString(0) is { Length: > 0 } overrideId)
                {
                    TriggerOscOverride(overrideId);
                }

                break;
            case "/avcue/refresh":
                break;
            default:
                return;
        }

        SendOscFeedback(sender);
    }

    /// <summary>
    /// Matches OSC ids case-insensitively over the whole tree in play order and takes the first
    /// hit. A cue with no visible row, such as one inside a collapsed group, is ignored. A match
    /// pins the highlight so the transport will not move it away.
    /// </summary>
    private void HighlightOscCue(string oscId)
    {
        var cue = CueTreeEditor.Flatten(_cueList.Cues).FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.OscId)
            && string.Equals(candidate.OscId, oscId, StringComparison.OrdinalIgnoreCase));
        if (cue is not null && _rowCache.TryGetValue(cue.Id, out var row))
        {
            _highlightPinned = true;
            SelectedCue = row;
        }
    }

    /// <summary>
    /// First override whose OSC id matches case-insensitively is fired; overrides with blank ids
    /// never match.
    /// </summary>
    private void TriggerOscOverride(string oscId)
    {
        var item = CartItems.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate.Model.OscId)
            && string.Equals(candidate.Model.OscId, oscId, StringComparison.OrdinalIgnoreCase));
        item?.FireCommand.Execute(null);
    }

    /// <summary>
    /// Sends three messages: state (eight values), active cues (four values each), and overrides
    /// (four values each). With a target endpoint the three are always sent to it alone, and the
    /// broadcast signature is left as it was. A broadcast is skipped when its signature matches the
    /// previous one.
    /// </summary>
    private void SendOscFeedback(IPEndPoint only = null)
    {
        if (!_osc.IsRunning)
        {
            return;
        }

        var selected = SelectedCue?.Model;
        var playhead = _playheadCue?.Model;
        var state = new object[]
        {
            selected?.Number ?? string.Empty,
            selected?.Name ?? string.Empty,
            playhead?.Number ?? string.Empty,
            playhead?.Name ?? string.Empty,
            StateText,
            _transport.IsMediaPaused ? 1 : 0,
            selected?.Notes ?? string.Empty,
            playhead?.Notes ?? string.Empty
        };
        var active = new List<object>();
        var remaining = new List<object>();
        // Ordered by cue number as text, ignoring case, so "10" sorts before "2".
        foreach (var cue in _transport.ActiveCues.OrderBy(cue => cue.Number, StringComparer.OrdinalIgnoreCase))
        {
            // Minus one marks a cue with no known remaining time, such as one with no cached row
            // or no duration.
            var seconds = -1.0;
            var label = string.Empty;
            if (_rowCache.TryGetValue(cue.Id, out var row) && row.RemainingSeconds is { } activeRemaining)
            {
                seconds = activeRemaining;
                label = row.RemainingText;
            }

            active.Add(cue.Number);
            active.Add(cue.Name);
            active.Add((float)Math.Round(seconds, 2));
            active.Add(label);
            remaining.Add(cue.Number);
            remaining.Add(cue.Name);
            // The signature list uses whole hundredths of a second, for example 12.34 s becomes
            // 1234, so it changes as time runs; while a timed cue plays, most 100 ms ticks send.
            remaining.Add(seconds < 0 ? -1 : (int)Math.Round(seconds * 100));
        }

        var overrides = new List<object>();
        foreach (var item in CartItems)
        {
            overrides.Add(item.Model.OscId ?? string.Empty);
            overrides.Add(item.Number);
            overrides.Add(item.Name);
            overrides.Add(item.IsPlaying ? 1 : 0);
        }

        if (only is null)
        {
            var signature = string.Join('\u001F', state.Concat(remaining).Concat(overrides));
            if (signature == _lastOscFeedback)
            {
                return;
            }

            _lastOscFeedback = signature;
        }

        if (only is not null)
        {
            _osc.Send(only, "/avcue/state", state);
            _osc.Send(only, "/avcue/active", active.ToArray());
            _osc.Send(only, "/avcue/overrides", overrides.ToArray());
            return;
        }

        _osc.Send("/avcue/state", state);
        _osc.Send("/avcue/active", active.ToArray());
        _osc.Send("/avcue/overrides", overrides.ToArray());
    }

    /// <summary>
    /// Runs each playhead tick. It stamps cues that have just become active, recomputes the
    /// remaining time of each active row that is not frozen by a media pause, and clears the timing
    /// of cues that stopped.
    /// </summary>
    private void UpdateActiveRemaining()
    {
        var active = _transport.ActiveCues;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var mediaPaused = _transport.IsMediaPaused;
        foreach (var cue in active)
        {
            if (!_activeStartedAt.ContainsKey(cue.Id))
            {
                _activeStartedAt[cue.Id] = now;
            }

            if (!_rowCache.TryGetValue(cue.Id, out var row))
            {
                continue;
            }

            if (mediaPaused && _pausedCueIds.Contains(cue.Id))
            {
                continue;
            }

            // A looping cue counts down within its current pass. For example, a 10 s pass after 23
            // s elapsed is 3 s in, so 7 s remain.
            if (row.IsLooping && row.LoopPassSeconds is { } loopPass)
            {
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_activeStartedAt[cue.Id]).TotalSeconds;
                var inPass = elapsed % loopPass;
                row.SetRemainingSeconds(loopPass - inPass);
            }
            else if (row.TotalDurationSeconds is { } total)
            {
                // A cue with a known total counts down from it. For example, a 30 s cue 12 s after
                // start shows 18 s.
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_activeStartedAt[cue.Id]).TotalSeconds;
                row.SetRemainingSeconds(total - elapsed);
            }
        }

        // Collected first and removed afterward, because the dictionary cannot change while its
        // keys are being enumerated.
        List<Guid> gone = null;
        foreach (var id in _activeStartedAt.Keys)
        {
            if (!active.Any(cue => cue.Id == id))
            {
                (gone ??= []).Add(id);
            }
        }

        if (gone is null)
        {
            return;
        }

        foreach (var id in gone)
        {
            if (_rowCache.TryGetValue(id, out var row))
            {
                row.SetRemainingSeconds(null);
            }

            _activeStartedAt.Remove(id);
        }
    }

    /// <summary>
    /// Lets the view pin the current highlight, so transport moves stop changing the selection
    /// until the next Go, Panic or Reset.
    /// </summary>
    public void PinHighlight() => _highlightPinned = true;

    /// <summary>
    /// Before a jump or restart, the start times of the cue's top-level entry are dropped, and for
    /// a group those of all its descendants, so remaining times count from the new start.
    /// </summary>
    private void ResetTimersForRestart(Cue cue)
    {
        var topLevel = cue;
        foreach (var top in _cueList.Cues)
        {
            if (top is GroupCue group && CueTreeEditor.IsDescendant(group, cue))
            {
                topLevel = top;
                break;
            }
        }

        _activeStartedAt.Remove(topLevel.Id);
        if (topLevel is GroupCue g)
        {
            foreach (var c in CueTreeEditor.Flatten(g.Children))
            {
                _activeStartedAt.Remove(c.Id);
            }
        }
    }

    /// <summary>
    /// Index of the top-level entry that is the cue or a group containing it; -1 when it is in
    /// neither.
    /// </summary>
    private int FindTopLevelIndex(Cue cue)
    {
        for (var index = 0; index < _cueList.Cues.Count; index++)
        {
            var top = _cueList.Cues[index];
            if (ReferenceEquals(top, cue) ||
                (top is GroupCue group && CueTreeEditor.IsDescendant(group, cue)))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// The playhead is always recorded. The selection follows it only when a row is given and the
    /// highlight is not pinned. The go-to target is stored after the selection, because
    /// _autoSelecting keeps ApplySelection from clearing it.
    /// </summary>
    private void SetPlayhead(CueRowViewModel row, Cue autoGotoTarget = null)
    {
        _playheadCue = row;
        if (row is null || _highlightPinned)
        {
            return;
        }

        _autoSelecting = true;
        try
        {
            SelectedCue = row;
            _autoGotoTarget = autoGotoTarget;
        }
        finally
        {
            _autoSelecting = false;
        }
    }

    /// <summary>
    /// Next marks the playhead row; current marks every row whose cue the transport reports as
    /// active.
    /// </summary>
    private void UpdateMarkers()
    {
        var running = _transport.ActiveCues.Select(cue => cue.Id).ToHashSet();
        foreach (var row in Cues)
        {
            row.IsNext = ReferenceEquals(row, _playheadCue);
            row.IsCurrent = running.Contains(row.Model.Id);
        }
    }

    /// <summary>
    /// Follows go-to links by trimmed, case-insensitive cue number, first match in tree order, for
    /// at most eight hops. It returns null for a blank target, a missing cue, a loop, or a chain
    /// still on a go-to after eight hops. For example, G1 to G2 to Q5 gives Q5, while G1 to G2 to
    /// G1 gives null.
    /// </summary>
    private Cue ResolveGotoDestination(GotoCue gotoCue)
    {
        var cues = CueTreeEditor.Flatten(_cueList.Cues).ToArray();
        var visited = new HashSet<Guid>();
        Cue current = gotoCue;
        for (var hop = 0; hop < 8; hop++)
        {
            if (current is not GotoCue currentGoto)
            {
                break;
            }

            if (!visited.Add(currentGoto.Id) || string.IsNullOrWhiteSpace(currentGoto.TargetCueNumber))
            {
                return null;
            }

            var next = cues.FirstOrDefault(candidate =>
                string.Equals(candidate.Number.Trim(), currentGoto.TargetCueNumber.Trim(),
                    StringComparison.OrdinalIgnoreCase));
            if (next is null)
            {
                return null;
            }

            current = next;
        }

        return current is GotoCue ? null : current;
    }

    /// <summary>
    /// Brings the view in line with the transport after any change. On a new generation, the
    /// playhead moves ahead to what Go should do next. It then handles waiting groups, refreshes
    /// markers, status texts and commands, sends feedback, and applies a queued GPU change once
    /// idle.
    /// </summary>
    private void RefreshFromTransport()
    {
        var cue = _transport.CurrentCue;
        var generation = _transport.Generation;
        if (generation != _lastTransportGeneration)
        {
            _lastTransportGeneration = generation;
            _pausedGroupCue = null;
            var index = cue is null ? -1 : FindTopLevelIndex(cue);
            var isRevisit = index >= 0 && index == _lastTopLevelIndex;
            _lastTopLevelIndex = index;
            // The playhead moves ahead only when a new top-level entry has just started and is
            // actually playing; a failed or idle start leaves it alone.
            if (!isRevisit && cue is not null && _transport.State is CueState.PreWait or CueState.Running or CueState.PostWait)
            {
                // The next top-level entry after the one that started, skipping section headers,
                // which are never played.
                var start = index >= 0 ? index + 1 : -1;
                while (start >= 0 && start < _cueList.Cues.Count && _cueList.Cues[start] is SectionCue)
                {
                    start++;
                }

                var nextTop = start >= 0 && start < _cueList.Cues.Count ? _cueList.Cues[start] : null;
                CueRowViewModel earlyRow = null;
                Cue targetCue = null;
                // A started go-to puts the playhead on its final destination. Failing that, a
                // following go-to is resolved the same way, and otherwise the plain next entry is
                // used. Recording targetCue lets the next Go run the go-to instead of jumping to
                // the destination.
                if (cue is GotoCue gotoCue)
                {
                    var ultimate = ResolveGotoDestination(gotoCue);
                    if (ultimate is not null && _rowCache.TryGetValue(ultimate.Id, out var foundRow))
                    {
                        earlyRow = foundRow;
                        targetCue = ultimate;
                    }
                }

                if (earlyRow is null && nextTop is GotoCue nextGoto)
                {
                    var ultimate = ResolveGotoDestination(nextGoto);
                    if (ultimate is not null && _rowCache.TryGetValue(ultimate.Id, out var foundRow))
                    {
                        earlyRow = foundRow;
                        targetCue = ultimate;
                    }
                }

                if (earlyRow is null && nextTop is not null)
                {
                    _rowCache.TryGetValue(nextTop.Id, out earlyRow);
                }

                SetPlayhead(earlyRow, targetCue);
            }
        }

        // While the transport waits inside a cue, the playhead stays on that cue, so the next Go
        // continues it.
        if (_transport.State == CueState.Paused && cue is not null)
        {
            _pausedGroupCue = cue;
            if (_rowCache.TryGetValue(cue.Id, out var row))
            {
                SetPlayhead(row);
            }
        }
        else if (_pausedGroupCue is not null)
        {
            // When a waited-on cue finishes and the transport goes idle, the playhead moves to the
            // following top-level entry, without skipping sections here. If another cue is current
            // instead, the wait is forgotten.
            if (_transport.State == CueState.Idle)
            {
                var index = FindTopLevelIndex(_pausedGroupCue);
                _pausedGroupCue = null;
                if (index >= 0 && index + 1 < _cueList.Cues.Count)
                {
                    var next = _cueList.Cues[index + 1];
                    if (_rowCache.TryGetValue(next.Id, out var row))
                    {
                        SetPlayhead(row);
                    }
                }
            }
            else if (cue is not null && !ReferenceEquals(cue, _pausedGroupCue))
            {
                _pausedGroupCue = null;
            }
        }

        UpdateMarkers();
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(StateDetail));
        OnPropertyChanged(nameof(NextCueText));
        OnPropertyChanged(nameof(IsMediaPaused));
        GoCommand.RaiseCanExecuteChanged();
        PauseMediaCommand.RaiseCanExecuteChanged();
        ResumeMediaCommand.RaiseCanExecuteChanged();
        TogglePauseCommand.RaiseCanExecuteChanged();
        SendOscFeedback();
        if (_transport.State == CueState.Failed)
        {
            StatusLog = "Cue failed. Check the file path and the show log.";
        }

        UpdateTransportCue();
        TryApplyPendingGpu();
    }

    /// <summary>
    /// Keeps the scrubber on the selected row; the TransportCue setter starts loading only on an
    /// actual change.
    /// </summary>
    private void UpdateTransportCue()
    {
        if (!ReferenceEquals(TransportCue, SelectedCue))
        {
            TransportCue = SelectedCue;
        }
    }

    /// <summary>
    /// Updates the scrubber only while its cue is running. The engine position goes through
    /// WrapTransportPosition, so it stays within the cue's playable range. The selected override's
    /// inspector is updated the same way.
    /// </summary>
    private void OnPlayheadTick(object sender, EventArgs e)
    {
        if (TransportCue is { } row)
        {
            var running = _transport.ActiveCues.Any(cue => ReferenceEquals(cue, row.Model));
            row.TransportIsPlaying = running;
            if (running && _transport.GetPosition(row.Model) is { } position)
            {
                row.TransportPositionSeconds = row.WrapTransportPosition(position.TotalSeconds);
            }
        }

        if (SelectedCartItem is { } item)
        {
            item.Inspector.TransportIsPlaying = item.IsPlaying;
            if (item.IsPlaying && item.Position is { } overridePosition)
            {
                item.Inspector.TransportPositionSeconds =
                    item.Inspector.WrapTransportPosition(overridePosition.TotalSeconds);
            }
        }

        UpdateActiveRemaining();
        UpdateMarkers();
    }

    /// <summary>
    /// Negative times clamp to zero. The preview always moves, but the engine is only seeked when
    /// the scrubbed row is the transport's current cue in pre-wait, running or post-wait. A refused
    /// seek leaves playback as it was and reports it.
    /// </summary>
    public void SeekTransport(double seconds)
    {
        var row = TransportCue ?? SelectedCue;
        if (row is null)
        {
            return;
        }

        var position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        row.TransportPositionSeconds = position.TotalSeconds;
        row.RequestPreview(position.TotalSeconds);
        var runningCue = _transport.CurrentCue;
        if (runningCue is null || !ReferenceEquals(runningCue, row.Model) ||
            _transport.State is not (CueState.PreWait or CueState.Running or CueState.PostWait))
        {
            return;
        }

        if (!_transport.TrySeek(row.Model, position))
        {
            StatusLog = "This cue cannot be scrubbed while playing.";
        }
    }

    public CartItemViewModel SelectedCartItem
    {
        get => _selectedCartItem;
        // Keeps exactly one cart item marked selected, and starts loading the new one's waveform
        // for its inspector.
        set
        {
            if (ReferenceEquals(_selectedCartItem, value))
            {
                return;
            }

            if (_selectedCartItem is not null)
            {
                _selectedCartItem.IsSelected = false;
            }

            _selectedCartItem = value;
            if (value is not null)
            {
                value.IsSelected = true;
                value.Inspector.BeginWaveformLoad();
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Cart order decides: the first item whose key matches fires, and true tells the caller the
    /// key was used.
    /// </summary>
    public bool FireCartKey(Key key)
    {
        foreach (var item in CartItems)
        {
            if (MatchesCartKey(item, key))
            {
                item.FireCommand.Execute(null);
                StatusLog = "Override " + item.Number + ".";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The inspector position always follows the scrub. Only a playing override is seeked, and one
    /// that cannot seek only gets a status message.
    /// </summary>
    public void SeekOverride(double seconds)
    {
        var item = SelectedCartItem;
        if (item is null)
        {
            return;
        }

        var position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        item.Inspector.TransportPositionSeconds = position.TotalSeconds;
        if (!item.IsPlaying)
        {
            return;
        }

        if (!item.CanSeek)
        {
            StatusLog = "This override cannot be scrubbed while playing.";
            return;
        }

        item.Seek(position);
    }

    /// <summary>
    /// A custom key is compared with the Key enum name, ordinal and case-sensitive, and replaces
    /// the slot keys entirely. Without one, slots 1 to 9 answer to the matching top-row or numpad
    /// digit, and slot 10 to 0. For example, slot 3 matches D3 or NumPad3; slots above 10 have no
    /// default key.
    /// </summary>
    private static bool MatchesCartKey(CartItemViewModel item, Key key)
    {
        if (!string.IsNullOrWhiteSpace(item.Model.OverrideKey))
        {
            return string.Equals(item.Model.OverrideKey, key.ToString(), StringComparison.Ordinal);
        }

        return item.Slot is >= 1 and <= 9
            ? key == Key.D1 + item.Slot - 1 || key == Key.NumPad1 + item.Slot - 1
            : item.Slot == 10 && key is Key.D0 or Key.NumPad0;
    }

    /// <summary>
    /// Rebuilds the visible rows from the tree, reusing cached rows. The selection is kept by cue
    /// id, falling back to the first non-section row, or the first row, when none survives. The
    /// primary is kept by id or becomes the last selected row. The playhead follows the selection
    /// unless a pinned playhead is still visible.
    /// </summary>
    private void BuildRows()
    {
        var selectedIds = _selectedCues.Select(row => row.Model.Id).ToHashSet();
        var primaryId = _selectedCue?.Model.Id;
        var seen = new HashSet<Guid>();
        Cues.Clear();
        AddRows(_cueList.Cues, 0, seen);
        ApplySectionCollapse();
        UpdateGroupBoxes();
        // Rows whose cues were not visited are dropped from the cache and unsubscribed, so edits
        // to removed cues no longer mark the show dirty.
        foreach (var id in _rowCache.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            var stale = _rowCache[id];
            stale.Edited -= OnCueEdited;
            stale.ExpansionChanged -= OnGroupExpansionChanged;
            _rowCache.Remove(id);
        }

        var selectedRows = Cues.Where(row => selectedIds.Contains(row.Model.Id)).ToList();
        if (selectedRows.Count == 0)
        {
            var fallback = Cues.FirstOrDefault(row => !row.IsSection) ?? Cues.FirstOrDefault();
            if (fallback != null)
            {
                selectedRows.Add(fallback);
            }
        }

        _selectedCues.Clear();
        _selectedCues.AddRange(selectedRows);
        _selectedCue = selectedRows.FirstOrDefault(row => row.Model.Id == primaryId) ?? selectedRows.LastOrDefault();
        if (!_highlightPinned || _playheadCue is null || !Cues.Contains(_playheadCue))
        {
            _playheadCue = _selectedCue;
        }
        UpdateMarkers();
        RebuildInspector();
        OnPropertyChanged(nameof(SelectedCue));
        OnPropertyChanged(nameof(SelectedCues));
        UpdateTransportCue();
        DeleteCommand?.RaiseCanExecuteChanged();
        MoveUpCommand?.RaiseCanExecuteChanged();
        MoveDownCommand?.RaiseCanExecuteChanged();
        AddSelectedToCartCommand?.RaiseCanExecuteChanged();
        CopyCueCommand?.RaiseCanExecuteChanged();
        PasteCueCommand?.RaiseCanExecuteChanged();
        GoCommand?.RaiseCanExecuteChanged();
        RefreshAddCommandStates();
        // Always raised, even when the selection is unchanged, so the view re-syncs its own
        // selection with the rebuilt list.
        SelectionRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Depth-first in play order. Children of collapsed groups are neither added nor visited. Rows
    /// under collapsed sections are added here and removed afterward by ApplySectionCollapse.
    /// </summary>
    private void AddRows(IEnumerable<Cue> cues, int depth, HashSet<Guid> seen)
    {
        foreach (var cue in cues)
        {
            var row = GetOrCreateRow(cue, seen);
            row.Depth = depth;
            if (cue is GroupCue group)
            {
                row.IsExpanded = !_collapsedGroups.Contains(group.Id);
            }
            else if (cue is SectionCue section)
            {
                row.IsExpanded = !_collapsedSections.Contains(section.Id);
            }

            Cues.Add(row);
            if (cue is GroupCue g && row.IsExpanded)
            {
                AddRows(g.Children, depth + 1, seen);
            }
        }
    }

    /// <summary>
    /// Marks the cue as visited and returns the cached row, creating and subscribing one on first
    /// sight.
    /// </summary>
    private CueRowViewModel GetOrCreateRow(Cue cue, HashSet<Guid> seen)
    {
        seen.Add(cue.Id);
        if (_rowCache.TryGetValue(cue.Id, out var reused))
        {
            return reused;
        }

        var row = new CueRowViewModel(cue, AudioDevices, Displays, _routing, _oscSettings);
        row.Edited += OnCueEdited;
        row.ExpansionChanged += OnGroupExpansionChanged;
        _rowCache[cue.Id] = row;
        return row;
    }

    /// <summary>
    /// Sections hide the rows after them, not children in the tree. A stack holds the depths of
    /// collapsed sections in effect. A shallower row ends them, a section ends those at its depth
    /// or deeper, and section rows themselves stay visible. For example, [S1 collapsed, A, B, S2,
    /// C], all at depth 0, hides A and B, while S2 ends S1 and C stays.
    /// </summary>
    private void ApplySectionCollapse()
    {
        if (_collapsedSections.Count == 0)
        {
            return;
        }

        var collapsedDepths = new Stack<int>();
        var i = 0;
        while (i < Cues.Count)
        {
            var row = Cues[i];
            while (collapsedDepths.Count > 0 && row.Depth < collapsedDepths.Peek())
            {
                collapsedDepths.Pop();
            }

            if (row.IsSection)
            {
                while (collapsedDepths.Count > 0 && collapsedDepths.Peek() >= row.Depth)
                {
                    collapsedDepths.Pop();
                }

                if (_collapsedSections.Contains(row.Model.Id))
                {
                    collapsedDepths.Push(row.Depth);
                }

                i++;
            }
            else if (collapsedDepths.Count > 0 && row.Depth >= collapsedDepths.Peek())
            {
                Cues.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }
    }

    /// <summary>
    /// Marks the rows drawn inside a group box. Each group's box ends at the last following row
    /// deeper than the group. For example, G, a, b, X at depths 0, 1, 1, 0 end at b, and a
    /// collapsed group ends at itself.
    /// </summary>
    private void UpdateGroupBoxes()
    {
        foreach (var row in Cues)
        {
            row.IsInGroupBox = row.IsGroup || row.IsGroupChild;
            row.IsGroupStart = row.IsGroup;
            row.IsGroupEnd = false;
        }

        for (var i = 0; i < Cues.Count; i++)
        {
            if (!Cues[i].IsGroup)
            {
                continue;
            }

            var end = i;
            for (var j = i + 1; j < Cues.Count && Cues[j].Depth > Cues[i].Depth; j++)
            {
                end = j;
            }

            Cues[end].IsGroupEnd = true;
        }
    }

    /// <summary>
    /// Records the new collapse state and rebuilds the rows. Collapsing a group moves the selection
    /// from its hidden descendants onto the group row; other selected rows stay selected. Rows that
    /// are neither groups nor sections are ignored.
    /// </summary>
    private void OnGroupExpansionChanged(object sender, EventArgs e)
    {
        if (sender is not CueRowViewModel row)
        {
            return;
        }

        var cue = row.Model;
        if (cue is GroupCue group)
        {
            if (row.IsExpanded)
            {
                _collapsedGroups.Remove(group.Id);
            }
            else
            {
                _collapsedGroups.Add(group.Id);
                var selectedChildren = _selectedCues
                    .Where(selected => CueTreeEditor.IsDescendant(group, selected.Model))
                    .ToArray();
                if (selectedChildren.Length > 0)
                {
                    foreach (var old in selectedChildren)
                    {
                        _selectedCues.Remove(old);
                    }

                    if (!_selectedCues.Contains(row))
                    {
                        _selectedCues.Add(row);
                    }

                    _selectedCue = row;
                }
            }
        }
        else if (cue is SectionCue section)
        {
            if (row.IsExpanded)
            {
                _collapsedSections.Remove(section.Id);
            }
            else
            {
                // Collapsing a Section selects the Section row itself,
                // because its children are about to disappear from the
                // visible list.
                _collapsedSections.Add(section.Id);
                _selectedCues.Clear();
                _selectedCues.Add(row);
                _selectedCue = row;
            }
        }
        else
        {
            return;
        }

        BuildRows();
    }

    /// <summary>
    /// Rebuilds the cart items from the show. Normally every old item is stopped. With keepPlaying,
    /// used by undo and redo, a new item with the same cue id takes over the old item's playback.
    /// Slots number from 1 in cart order, and the first item becomes selected.
    /// </summary>
    private void BuildCart(bool keepPlaying = false)
    {
        var previous = new Dictionary<Guid, CartItemViewModel>();
        foreach (var item in CartItems)
        {
            if (keepPlaying)
            {
                previous[item.Model.Id] = item;
            }
            else
            {
                item.Stop();
            }
        }

        SelectedCartItem = null;
        CartItems.Clear();
        foreach (var cue in _show.Cart)
        {
            var item = CreateCartItem(cue);
            if (previous.TryGetValue(cue.Id, out var playing))
            {
                item.TakePlayback(playing);
            }

            item.Slot = CartItems.Count + 1;
            CartItems.Add(item);
        }

        SelectedCartItem = CartItems.FirstOrDefault();
        RefreshAddCommandStates();
    }

    /// <summary>
    /// The item gets callbacks to remove itself, write the status text and mark the show dirty, so
    /// its edits take part in undo and autosave.
    /// </summary>
    private CartItemViewModel CreateCartItem(Cue cue)
    {
        var item = new CartItemViewModel(_cartPlayer, cue, AudioDevices, Displays, _routing, _oscSettings,
            RemoveCartItem, message => StatusLog = message, MarkDirty);
        item.PropertyChanged += OnCartItemPropertyChanged;
        return item;
    }

    private void OnCartItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CartItemViewModel.IsPlaying))
        {
            SendOscFeedback();
        }
    }

    /// <summary>
    /// The override is a deep copy with a new id, so editing either the cue or the override leaves
    /// the other unchanged. A blank name becomes the cue's type label. The number is then reset by
    /// position in RenumberOverrides.
    /// </summary>
    private void AddSelectedToCart()
    {
        if (SelectedCue is null)
        {
            return;
        }

        if (!CanAddOverride())
        {
            StatusLog = OverrideLimitMessage();
            return;
        }

        var cue = ShowJson.CloneCue(SelectedCue.Model);
        cue.Id = Guid.NewGuid();
        cue.Number = NextOverrideNumber();
        if (string.IsNullOrWhiteSpace(cue.Name))
        {
            cue.Name = cue.TypeLabel;
        }

        _show.Cart.Add(cue);
        CartItems.Add(CreateCartItem(cue));
        RenumberOverrides();
        MarkDirty();
        StatusLog = "Added " + cue.Number + " to the overrides.";
        RefreshAddCommandStates();
    }

    /// <summary>
    /// Returns false for a missing file, an item not in the cart, or a non-media override. A file
    /// of a different media type gets a fresh cue for the new file. Either way the id, number,
    /// name, key and OSC id carry over, and the path is set through the new item's inspector.
    /// </summary>
    public bool ReplaceOverrideMedia(CartItemViewModel item, string path)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        var index = CartItems.IndexOf(item);
        if (index < 0)
        {
            return false;
        }

        if (item.Model is not (AudioCue or VideoCue or ImageCue))
        {
            StatusLog = "Only media overrides can have their file replaced.";
            return false;
        }

        item.Stop();
        var cue = CreateMediaCue(path);
        // The same kind of media keeps every setting of the override; only its file changes.
        if (cue.GetType() == item.Model.GetType()) cue = ShowJson.CloneCue(item.Model);
        cue.Id = item.Model.Id;
        cue.Number = item.Model.Number;
        cue.Name = item.Model.Name;
        cue.OverrideKey = item.Model.OverrideKey;
        cue.OscId = item.Model.OscId;
        _show.Cart[index] = cue;
        var replacement = CreateCartItem(cue);
        replacement.Inspector.FilePath = path;
        CartItems[index] = replacement;
        if (SelectedCartItem == item)
        {
            SelectedCartItem = replacement;
        }

        RenumberOverrides();
        MarkDirty();
        StatusLog = "Replaced media for " + cue.Number + ".";
        _log.LogInformation("Replaced override {Number} media with {Path}", cue.Number, path);
        return true;
    }

    /// <summary>
    /// Unlicensed shows get only the free slots left. Missing or blank paths are skipped silently,
    /// and files past the budget are counted as skipped. For example, a limit of 8 with 6 overrides
    /// and 4 dropped files adds 2 and skips 2. Files go in consecutively at the clamped index, in
    /// the order given.
    /// </summary>
    public void InsertOverrideFiles(IEnumerable<string> paths, int index)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var remaining = IsLicenced ? int.MaxValue : Math.Max(0, OverrideLimit - _show.Cart.Count);
        if (remaining == 0)
        {
            StatusLog = OverrideLimitMessage();
            return;
        }

        var insertIndex = Math.Clamp(index, 0, _show.Cart.Count);
        var added = 0;
        var skipped = 0;
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            if (added >= remaining)
            {
                skipped++;
                continue;
            }

            var cue = CreateMediaCue(path);
            cue.Number = NextOverrideNumber();
            _show.Cart.Insert(insertIndex, cue);
            CartItems.Insert(insertIndex, CreateCartItem(cue));
            insertIndex++;
            added++;
        }

        if (added == 0)
        {
            return;
        }

        RenumberOverrides();
        MarkDirty();
        RefreshAddCommandStates();
        StatusLog = skipped > 0
            ? $"Added {added} override{(added == 1 ? "" : "s")}; {skipped} skipped because the unlicenced limit is {OverrideLimit}."
            : $"Added {added} override{(added == 1 ? "" : "s")}.";
        _log.LogInformation("Added {Count} override(s) from file drop; {Skipped} skipped by the licence limit",
            added, skipped);
    }

    /// <summary>
    /// insertIndex is a gap between items, 0 to Count. A drop just before or just after the item
    /// changes nothing. A downward move subtracts one because the item leaves its old place first.
    /// For example, with 5 items, moving index 1 to gap 4 lands at index 3.
    /// </summary>
    public void MoveOverride(CartItemViewModel item, int insertIndex)
    {
        ArgumentNullException.ThrowIfNull(item);
        var oldIndex = CartItems.IndexOf(item);
        if (oldIndex < 0)
        {
            return;
        }

        var target = Math.Clamp(insertIndex, 0, CartItems.Count);
        if (target == oldIndex || target == oldIndex + 1)
        {
            return;
        }

        if (target > oldIndex)
        {
            target--;
        }

        CartItems.Move(oldIndex, target);
        // The show's cart list is reordered the same way as the view list, so both keep the same
        // indexes.
        var cue = _show.Cart[oldIndex];
        _show.Cart.RemoveAt(oldIndex);
        _show.Cart.Insert(target, cue);
        RenumberOverrides();
        MarkDirty();
        StatusLog = "Override reordered.";
    }

    /// <summary>
    /// Stops playback before removing, then renumbers, refreshes limits, and selects the first
    /// remaining item if the removed one was selected.
    /// </summary>
    private void RemoveCartItem(CartItemViewModel item)
    {
        item.Stop();
        if (SelectedCartItem == item)
        {
            SelectedCartItem = null;
        }

        _show.Cart.Remove(item.Model);
        CartItems.Remove(item);
        RenumberOverrides();
        RefreshAddCommandStates();
        SelectedCartItem ??= CartItems.FirstOrDefault();
        MarkDirty();
        StatusLog = "Override removed.";
    }

    private void StopAllCart()
    {
        _cartPlayer.StopAll();
        StatusLog = "Overrides stopped.";
    }

    /// <summary>
    /// Acts as a toggle: a visible window is closed. Otherwise a new window is opened, owned by the
    /// main window and bound to this view model; its Closed handler clears the reference.
    /// </summary>
    private void ShowCart()
    {
        if (_cartWindow is { IsVisible: true })
        {
            _cartWindow.Close();
            _cartWindow = null;
            StatusLog = "Closed overrides.";
            _log.LogInformation("Closed overrides window");
            return;
        }

        try
        {
            _cartWindow = new CartWindow { DataContext = this, Owner = Application.Current.MainWindow };
            _cartWindow.Closed += (_, _) => _cartWindow = null;
            _cartWindow.Show();
            _log.LogInformation("Opened overrides window");
        }
        catch (Exception ex)
        {
            _cartWindow = null;
            _log.LogError(ex, "Could not open the overrides window");
            StatusLog = "Could not open overrides: " + ex.Message;
        }
    }

    /// <summary>
    /// One above the highest "O&lt;n&gt;" number, compared case-insensitively, and never below O1.
    /// For example, O1 and O4 give O5. Other numbers are ignored.
    /// </summary>
    private string NextOverrideNumber()
    {
        var max = 1;
        foreach (var cue in _show.Cart)
        {
            if (cue.Number.StartsWith("O", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(cue.Number.AsSpan(1), out var value) &&
                value >= max)
            {
                max = value + 1;
            }
        }

        return "O" + max;
    }

    /// <summary>
    /// Numbers every override O1 to On by position and gives each item its slot, so slot hotkeys
    /// follow the visible order.
    /// </summary>
    private void RenumberOverrides()
    {
        for (var i = 0; i < _show.Cart.Count; i++)
        {
            var number = "O" + (i + 1);
            if (_show.Cart[i].Number != number)
            {
                _show.Cart[i].Number = number;
            }
        }

        for (var i = 0; i < CartItems.Count; i++)
        {
            CartItems[i].Slot = i + 1;
            CartItems[i].Refresh();
        }
    }

    /// <summary>
    /// Loads a show into the view model. With clearHistory, it replaces the transport, stops
    /// overrides and starts fresh undo history. Without it, as in undo and redo, the running
    /// transport and override playback continue on the restored edit.
    /// </summary>
    private void ApplyShow(Show show, string showPath, bool recovered, bool clearHistory = true)
    {
        if (show.CueLists.Count == 0)
        {
            throw new InvalidOperationException("The show has no cue lists.");
        }

        // Undo and redo restore the edit, not the playback: the running transport and overrides carry on.
        if (clearHistory)
        {
            _transport.Changed -= OnTransportChanged;
            _transport.PlayheadMoved -= OnTransportPlayheadMoved;
            _transport.Dispose();
            _cartPlayer.StopAll();
            _activeStartedAt.Clear();
            ClearMediaPauseTracking();
        }
        else
        {
            // The restored cues move into the transport's existing cue list object, and that
            // object replaces the deserialized one in the show, so the transport and the show
            // share a single list.
            _transport.CueList.Cues = show.CueLists[0].Cues;
            show.CueLists[0] = _transport.CueList;
        }

        // Every cached row is dropped, because the show now holds different cue objects and the
        // rows must bind to them.
        foreach (var row in _rowCache.Values)
        {
            row.Edited -= OnCueEdited;
            row.ExpansionChanged -= OnGroupExpansionChanged;
        }

        _rowCache.Clear();
        _collapsedGroups.Clear();
        _collapsedSections.Clear();
        if (clearHistory)
        {
            InspectorExpansionState.Reset();
            _copiedCue = null;
        }

        _show = show;
        _cueList = show.CueLists[0];
        _showPath = showPath;
        _autosavePath = AutosavePathFor(showPath);
        _dirty = recovered;
        _autosavePending = recovered;
        if (clearHistory)
        {
            _transport = CreateTransport(_cueList);
        }
        else
        {
            _transport.NotifyCuesChanged();
        }

        BuildRows();
        BuildCart(keepPlaying: !clearHistory);
        var (allSecondary, displayIds) = ShowDisplayTargets.Collect(_show);
        // Prepares the video outputs the show targets, so the first video cue does not wait for an
        // output to open.
        _videoOutputs.WarmUp(allSecondary, displayIds);
        _autosaveTimer.Stop();
        if (recovered)
        {
            _autosaveTimer.Start();
        }

        OnPropertyChanged(nameof(ShowName));
        OnPropertyChanged(nameof(ShowPathText));
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(WindowTitle));
        RefreshFromTransport();
        if (clearHistory)
        {
            ClearHistory();
        }
        else
        {
            // Undo history is kept; only the comparison snapshot is refreshed so the next edit is
            // measured against the restored state.
            _currentSnapshot = ShowJson.Serialize(_show);
        }
    }

    private void OnCueEdited(object sender, EventArgs e)
    {
        MarkDirty();
    }

    /// <summary>
    /// Only the KeepEditorVisible setting changes which displays can be chosen, so rows and the
    /// inspector rebuild their display options only for it.
    /// </summary>
    private void OnRoutingSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VideoRoutingSettings.KeepEditorVisible))
        {
            return;
        }

        foreach (var row in _rowCache.Values)
        {
            row.RefreshDisplays(Displays);
        }

        if (Inspector is CueInspectorViewModel inspector)
        {
            inspector.RefreshDisplayOptions();
        }
    }

    /// <summary>
    /// Runs on every edit. Target-based names are updated first, so the snapshot and autosave
    /// include them. History is recorded unless a restore is in progress. The show is flagged dirty
    /// and the two-second autosave timer restarts.
    /// </summary>
    private void MarkDirty()
    {
        RefreshTargetCueNames();
        if (!_restoringHistory)
        {
            RecordHistory();
        }

        if (!_dirty)
        {
            _dirty = true;
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(WindowTitle));
        }

        _autosavePending = true;
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
    }

    // Stop and Go-to cues are linked to targets by number. Keep the visible
    // label synchronized after target edits, renumbering and cue/group moves.
    private void RefreshTargetCueNames()
    {
        var cues = CueTreeEditor.Flatten(_cueList.Cues).ToArray();
        foreach (var cue in cues)
        {
            var (prefix, targetNumber) = cue switch
            {
                StopCue stopCue when !string.IsNullOrWhiteSpace(stopCue.TargetCueNumber)
                    => ("Stop", stopCue.TargetCueNumber),
                GotoCue gotoCue when !string.IsNullOrWhiteSpace(gotoCue.TargetCueNumber)
                    => ("Go-to", gotoCue.TargetCueNumber),
                _ => (string.Empty, string.Empty)
            };
            if (prefix.Length == 0)
            {
                continue;
            }

            // Targets match by exact number, ignoring case, with no trimming, and a cue never
            // targets itself. For example, a Stop cue aimed at "5" named "Intro" becomes "Stop 5
            // Intro", and a missing target gives "Stop 5".
            var target = cues.FirstOrDefault(candidate =>
                !ReferenceEquals(candidate, cue) &&
                string.Equals(candidate.Number, targetNumber, StringComparison.OrdinalIgnoreCase));
            var name = target is null
                ? (prefix + " " + targetNumber).Trim()
                : string.IsNullOrWhiteSpace(target.Name)
                    ? (prefix + " " + target.Number).Trim()
                    : $"{prefix} {target.Number} {target.Name}".Trim();
            if (!string.Equals(cue.Name, name, StringComparison.Ordinal))
            {
                cue.Name = name;
                if (_rowCache.TryGetValue(cue.Id, out var row))
                {
                    row.RefreshNameFromModel();
                }
            }
        }
    }

    /// <summary>
    /// Empties both stacks and takes the current show as the baseline, so undo cannot go back past
    /// a load.
    /// </summary>
    private void ClearHistory()
    {
        _undoHistory.Clear();
        _redoHistory.Clear();
        _currentSnapshot = ShowJson.Serialize(_show);
        _lastHistoryTimestamp = 0;
        UpdateHistoryCommands();
    }

    /// <summary>
    /// Pushes the previous state only when at least 600 ms have passed since the last recorded
    /// edit. Faster changes replace the current snapshot, so a burst of typing is one undo step.
    /// For example, edits at 0, 0.3 and 0.5 s push once. Redo is cleared only when a new step is
    /// pushed.
    /// </summary>
    private void RecordHistory()
    {
        if (_restoringHistory || _currentSnapshot.Length == 0)
        {
            return;
        }

        var snapshot = ShowJson.Serialize(_show);
        if (string.Equals(snapshot, _currentSnapshot, StringComparison.Ordinal))
        {
            return;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_lastHistoryTimestamp == 0 ||
            System.Diagnostics.Stopwatch.GetElapsedTime(_lastHistoryTimestamp) >= HistoryCoalesce)
        {
            _undoHistory.Add(_currentSnapshot);
            TrimHistory(_undoHistory);
            _redoHistory.Clear();
        }

        _currentSnapshot = snapshot;
        _lastHistoryTimestamp = now;
        UpdateHistoryCommands();
    }

    /// <summary>
    /// The current state moves onto redo and the newest undo snapshot is restored; each stack keeps
    /// at most 20 entries.
    /// </summary>
    private void Undo()
    {
        if (_undoHistory.Count == 0)
        {
            return;
        }

        var snapshot = _undoHistory[^1];
        _undoHistory.RemoveAt(_undoHistory.Count - 1);
        _redoHistory.Add(_currentSnapshot);
        TrimHistory(_redoHistory);
        RestoreHistory(snapshot, "Undone.");
    }

    private void Redo()
    {
        if (_redoHistory.Count == 0)
        {
            return;
        }

        var snapshot = _redoHistory[^1];
        _redoHistory.RemoveAt(_redoHistory.Count - 1);
        _undoHistory.Add(_currentSnapshot);
        TrimHistory(_undoHistory);
        RestoreHistory(snapshot, "Redone.");
    }

    /// <summary>
    /// Rebuilds from the snapshot text with recording suppressed, then makes that text the
    /// baseline. It resets the coalescing clock so the next edit is a new step, and marks the show
    /// dirty with an autosave scheduled.
    /// </summary>
    private void RestoreHistory(string snapshot, string status)
    {
        var show = ShowJson.Deserialize(snapshot);
        _restoringHistory = true;
        try
        {
            ApplyShow(show, _showPath, recovered: false, clearHistory: false);
        }
        finally
        {
            _restoringHistory = false;
        }

        _currentSnapshot = snapshot;
        _lastHistoryTimestamp = 0;
        _dirty = true;
        _autosavePending = true;
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(WindowTitle));
        _autosaveTimer.Stop();
        _autosaveTimer.Start();
        UpdateHistoryCommands();
        StatusLog = status;
    }

    /// <summary>
    /// Drops the oldest entries first once a list passes 20.
    /// </summary>
    private static void TrimHistory(List<string> history)
    {
        while (history.Count > HistoryLimit)
        {
            history.RemoveAt(0);
        }
    }

    private void UpdateHistoryCommands()
    {
        UndoCommand?.RaiseCanExecuteChanged();
        RedoCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Writes the show to the autosave path, never the show file. A failure sets the pending flag
    /// again, so the next edit's timer or Dispose tries once more.
    /// </summary>
    private void OnAutosaveTick(object sender, EventArgs e)
    {
        _autosaveTimer.Stop();
        if (!_autosavePending)
        {
            return;
        }

        _autosavePending = false;
        try
        {
            _showFiles.Save(_show, _autosavePath);
            _log.LogInformation("Autosaved show to {Path}", _autosavePath);
        }
        catch (Exception ex)
        {
            _autosavePending = true;
            _log.LogError(ex, "Autosave to {Path} failed", _autosavePath);
            StatusLog = "Autosave failed: " + ex.Message;
        }
    }

    /// <summary>
    /// An unsaved show goes through the Save As dialog instead.
    /// </summary>
    private void SaveShow()
    {
        if (string.IsNullOrWhiteSpace(_showPath))
        {
            SaveShowAs();
            return;
        }

        SaveTo(_showPath);
    }

    private void SaveShowAs()
    {
        // The suggested file name is the show name with characters invalid in file names replaced.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save show",
            Filter = "AV-Cue show (*.cue)|*.cue|JSON files (*.json)|*.json|All files (*.*)|*.*",
            DefaultExt = ".cue",
            AddExtension = true,
            FileName = SafeFileName(ShowName) + ".cue"
        };
        if (dialog.ShowDialog() == true)
        {
            SaveTo(dialog.FileName);
        }
    }

    /// <summary>
    /// On success the full path is remembered, stored as the last show in settings, and the show is
    /// marked clean. The autosave files for both the old and the new path are deleted, since the
    /// saved file now holds everything. On failure nothing changes and the error is shown in a
    /// dialog.
    /// </summary>
    private void SaveTo(string path)
    {
        var oldAutosave = _autosavePath;
        try
        {
            _showFiles.Save(_show, path);
            _showPath = Path.GetFullPath(path);
            _autosavePath = AutosavePathFor(_showPath);
            _settings.LastShowPath = _showPath;
            _settingsStore.Save(_settings);
            _dirty = false;
            _autosavePending = false;
            _autosaveTimer.Stop();
            TryDelete(oldAutosave);
            if (!string.Equals(oldAutosave, _autosavePath, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(_autosavePath);
            }

            OnPropertyChanged(nameof(ShowPathText));
            OnPropertyChanged(nameof(IsDirty));
            OnPropertyChanged(nameof(WindowTitle));
            StatusLog = "Saved " + Path.GetFileName(_showPath) + ".";
            _log.LogInformation("Saved show to {Path}", _showPath);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not save show to {Path}", path);
            StatusLog = "Could not save: " + ex.Message;
            MessageBox.Show("Could not save the show.\n\n" + ex.Message, "AV-Cue",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Asks before discarding unsaved edits. A load or apply error is logged, shown in the status
    /// and in a dialog, and the settings are then not updated.
    /// </summary>
    private void OpenShow()
    {
        if (!ConfirmDiscardChanges("open another show"))
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open show",
            Filter = "AV-Cue show (*.cue)|*.cue|JSON files (*.json)|*.json|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var show = _showFiles.Load(dialog.FileName);
            ApplyShow(show, Path.GetFullPath(dialog.FileName), recovered: false);
            // The file just loaded supersedes any autosave kept for it, so that autosave is
            // removed.
            TryDelete(AVCuePaths.AutosaveFileFor(dialog.FileName));
            _settings.LastShowPath = _showPath;
            _settingsStore.Save(_settings);
            StatusLog = "Opened " + Path.GetFileName(_showPath) + ".";
            _log.LogInformation("Opened show from {Path}", _showPath);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not open show {Path}", dialog.FileName);
            StatusLog = "Could not open show: " + ex.Message;
            MessageBox.Show("Could not open the show.\n\n" + ex.Message, "AV-Cue",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces the show with an empty one holding a single main cue list, and clears the
    /// remembered last show path.
    /// </summary>
    private void NewShow()
    {
        if (!ConfirmDiscardChanges("start a new show"))
        {
            return;
        }

        ApplyShow(CreateEmptyShow(), null, recovered: false);
        _settings.LastShowPath = null;
        _settingsStore.Save(_settings);
        StatusLog = "New show.";
        _log.LogInformation("Started a new show");
    }

    /// <summary>
    /// A clean show passes at once; a dirty one needs a Yes from the operator.
    /// </summary>
    private bool ConfirmDiscardChanges(string action)
    {
        if (!_dirty)
        {
            return true;
        }

        return MessageBox.Show("This show has unsaved changes. Continue to " + action + "?",
            "AV-Cue", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void Quit()
    {
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Creates the logs folder first so the file explorer always has a folder to open; failures
    /// only reach the log and the status text.
    /// </summary>
    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(AVCuePaths.LogsDirectory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = AVCuePaths.LogsDirectory,
                UseShellExecute = true
            });
            StatusLog = "Opened log folder: " + AVCuePaths.LogsDirectory;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not open the log folder");
            StatusLog = "Could not open the log folder: " + ex.Message;
        }
    }

    /// <summary>
    /// Only one settings window exists at a time; a visible one is brought to the front. The window
    /// gets ApplyGpuSetting as a callback, so GPU changes go through the idle check.
    /// </summary>
    private void ShowSettings()
    {
        if (_settingsWindow is { IsVisible: true })
        {
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SettingsWindow(_settings, _settingsStore, _registration, _updates, _oscSettings,
            _loggerFactory, OpenLogFolder, ApplyGpuSetting)
        { Owner = Application.Current.MainWindow };
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private static void ShowManual()
    {
        UserManualWindow.ShowManual(Application.Current.MainWindow);
    }

    /// <summary>
    /// Asking for the active GPU with nothing queued does nothing, and asking for it while a change
    /// is queued cancels that change. Any other GPU switches at once if the cue list is idle;
    /// otherwise it is queued until TryApplyPendingGpu sees Idle.
    /// </summary>
    private void ApplyGpuSetting(long? gpuLuid)
    {
        if (_activeGpuLuid == gpuLuid && !_hasPendingGpuChange)
        {
            return;
        }

        if (_activeGpuLuid == gpuLuid)
        {
            _pendingGpuLuid = null;
            _hasPendingGpuChange = false;
            return;
        }

        if (_transport.State == CueState.Idle)
        {
            _hasPendingGpuChange = false;
            _pendingGpuLuid = null;
            _activeGpuLuid = gpuLuid;
            _videoOutputs.ChangeGpu(gpuLuid);
            StatusLog = "Video GPU switched.";
            _log.LogInformation("Video GPU switched to adapter {Luid}", gpuLuid);
        }
        else
        {
            _pendingGpuLuid = gpuLuid;
            _hasPendingGpuChange = true;
            StatusLog = "GPU change queued until the cue list is idle.";
            _log.LogInformation("Video GPU change queued until idle: adapter {Luid}", gpuLuid);
        }
    }

    /// <summary>
    /// Called at the end of every transport refresh, so a queued GPU change applies the first time
    /// the cue list is idle.
    /// </summary>
    private void TryApplyPendingGpu()
    {
        if (!_hasPendingGpuChange || _transport.State != CueState.Idle)
        {
            return;
        }

        var gpu = _pendingGpuLuid;
        _pendingGpuLuid = null;
        _hasPendingGpuChange = false;
        _activeGpuLuid = gpu;
        _videoOutputs.ChangeGpu(gpu);
        StatusLog = "Video GPU switched.";
        _log.LogInformation("Video GPU switched to adapter {Luid}", gpu);
    }

    private static Show CreateEmptyShow() => new()
    {
        Name = "Untitled show",
        CueLists = { new CueList { Id = "main", Name = "Main" } }
    };

    /// <summary>
    /// Each saved show has its own autosave file; unsaved shows share the default one.
    /// </summary>
    private static string AutosavePathFor(string showPath) =>
        !string.IsNullOrWhiteSpace(showPath) ? AVCuePaths.AutosaveFileFor(showPath) : AVCuePaths.DefaultAutosaveFile;

    /// <summary>
    /// Invalid file-name characters become underscores and the result is trimmed. A name left blank
    /// becomes "show".
    /// </summary>
    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "show" : safe;
    }

    /// <summary>
    /// Best effort: a missing file is skipped and a failed delete is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Decides what Go does, and clears the pin so the playhead leads again. A paused transport
    /// continues unless a different cue is pinned. No selection, or the automatic go-to target
    /// selected, gives a plain Go. The running cue, if pinned, restarts; otherwise it advances. Any
    /// other selected cue is jumped to.
    /// </summary>
    private void Go()
    {
        var honourSelection = _highlightPinned;
        _highlightPinned = false;
        if (_transport.State == CueState.Paused && (!honourSelection ||
            SelectedCue is null || ReferenceEquals(SelectedCue.Model, _transport.CurrentCue)))
        {
            _transport.Go();
            return;
        }

        var selected = SelectedCue?.Model;
        var running = _transport.CurrentCue;
        if (selected is null)
        {
            _transport.Go();
            return;
        }

        var auto = _autoGotoTarget;
        if (auto is not null && ReferenceEquals(auto, selected))
        {
            _transport.Go();
            return;
        }

        if (running is not null && ReferenceEquals(running, selected))
        {
            if (honourSelection)
            {
                // Timers are reset before the jump, so the remaining time counts from the restart,
                // not from the earlier start.
                ResetTimersForRestart(selected);
                _transport.GoTo(selected, restart: true);
            }
            else
            {
                _transport.GoToNext();
            }

            return;
        }

        ResetTimersForRestart(selected);
        _transport.GoTo(selected, restart: false);
    }

    /// <summary>
    /// Unpins the highlight and forgets pause tracking before stopping everything, so no stale
    /// pause offsets apply to the next run.
    /// </summary>
    private void Panic()
    {
        _highlightPinned = false;
        ClearMediaPauseTracking();
        _transport.Panic();
        StatusLog = "PANIC - all output stopped.";
    }

    private void TogglePauseMedia()
    {
        if (_transport.IsMediaPaused)
        {
            ResumeMedia();
        }
        else
        {
            PauseMedia();
        }
    }

    /// <summary>
    /// Records the pause time and the active cues only on the first pause, so pausing again does
    /// not reset the clock.
    /// </summary>
    private void PauseMedia()
    {
        if (!_transport.IsMediaPaused)
        {
            _mediaPausedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            _pausedCueIds.Clear();
            foreach (var cue in _transport.ActiveCues)
            {
                _pausedCueIds.Add(cue.Id);
            }
        }

        _transport.PauseMedia();
        StatusLog = "Media paused.";
    }

    /// <summary>
    /// Shifts the start time of every cue active at pause by the paused duration. For example, a
    /// cue started at T and paused for 5 s gets start T+5 s, so its remaining time continues where
    /// it froze.
    /// </summary>
    private void ResumeMedia()
    {
        if (_transport.IsMediaPaused && _mediaPausedAt != 0)
        {
            var pausedTicks = System.Diagnostics.Stopwatch.GetTimestamp() - _mediaPausedAt;
            foreach (var id in _pausedCueIds)
            {
                if (_activeStartedAt.TryGetValue(id, out var start))
                {
                    _activeStartedAt[id] = start + pausedTicks;
                }
            }
        }

        ClearMediaPauseTracking();
        _transport.ResumeMedia();
        StatusLog = "Media resumed.";
    }

    private void ClearMediaPauseTracking()
    {
        _mediaPausedAt = 0;
        _pausedCueIds.Clear();
    }

    /// <summary>
    /// The playhead and selection go to the first non-section row, or to the first row when all are
    /// sections.
    /// </summary>
    private void Reset()
    {
        _highlightPinned = false;
        ClearMediaPauseTracking();
        _transport.Reset();
        if (Cues.Count > 0)
        {
            var top = Cues.FirstOrDefault(row => !row.IsSection) ?? Cues[0];
            _playheadCue = top;
            SelectedCue = top;
        }

        StatusLog = "Reset to the top of the list.";
    }

    /// <summary>
    /// The new cue gets the next number and, for audio, a default stereo route. It goes after the
    /// selected cue, or with a null target when nothing is selected. The transport learns of the
    /// change before the rows rebuild, and the new row is then selected.
    /// </summary>
    private void AddCue(Cue cue)
    {
        if (!CanAddCue())
        {
            StatusLog = CueLimitMessage();
            return;
        }

        cue.Number = NextNumber();
        EnsureDefaultRoute(cue);
        if (SelectedCue is null)
        {
            CueTreeEditor.Insert(_cueList.Cues, cue, null, CueDropPosition.After);
        }
        else
        {
            CueTreeEditor.Insert(_cueList.Cues, cue, SelectedCue.Model, CueDropPosition.After);
        }
        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (_rowCache.TryGetValue(cue.Id, out var row))
        {
            SelectedCue = row;
        }

        StatusLog = "Added cue " + cue.Number + ".";
    }

    /// <summary>
    /// The insertion point is resolved first; an invalid drop does nothing. Unlicensed shows get
    /// only the room left under the limit, missing files are skipped silently, and the excess is
    /// counted. The cues go in consecutively in the order given, and the last one is selected.
    /// </summary>
    public void InsertFiles(IEnumerable<string> paths, Cue target, CueDropPosition position)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (!CueTreeEditor.TryResolveInsertion(_cueList.Cues, target, position,
            out var list, out var insertIndex))
        {
            return;
        }

        var remaining = IsLicenced ? int.MaxValue : Math.Max(0, CueLimit - CueCount);
        if (remaining == 0)
        {
            StatusLog = CueLimitMessage();
            return;
        }

        var added = new List<Cue>();
        var skipped = 0;
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            if (added.Count >= remaining)
            {
                skipped++;
                continue;
            }

            var cue = CreateMediaCue(path);
            cue.Number = NextNumber();
            list.Insert(insertIndex++, cue);
            added.Add(cue);
        }

        if (added.Count == 0)
        {
            return;
        }

        // Dropping into a group expands it so the new cues are visible and can be selected.
        if (position == CueDropPosition.Inside &&
            target is GroupCue group)
        {
            _collapsedGroups.Remove(group.Id);
        }

        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (_rowCache.TryGetValue(added[^1].Id, out var row))
        {
            SelectedCue = row;
        }

        StatusLog = skipped > 0
            ? $"Added {added.Count} cue{(added.Count == 1 ? "" : "s")} from file drop; {skipped} skipped because the unlicenced limit is {CueLimit}."
            : $"Added {added.Count} cue{(added.Count == 1 ? "" : "s")} from file drop.";
        _log.LogInformation("Added {Count} cue(s) from dropped files; {Skipped} skipped by the licence limit",
            added.Count, skipped);
    }

    /// <summary>
    /// The tree editor decides whether the move is allowed; a refused move changes nothing. A drop
    /// into a group expands it, and the moved cue stays selected.
    /// </summary>
    public void MoveCue(Cue source, Cue target, CueDropPosition position)
    {
        if (!CueTreeEditor.Move(_cueList.Cues, source, target, position))
        {
            return;
        }

        if (position == CueDropPosition.Inside &&
            target is GroupCue group)
        {
            _collapsedGroups.Remove(group.Id);
        }

        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (_rowCache.TryGetValue(source.Id, out var row))
        {
            SelectedCue = row;
        }

        StatusLog = "Cue moved.";
    }

    /// <summary>
    /// Sorting changes the play order itself, not only the view, so the transport is told and the
    /// change is undoable.
    /// </summary>
    public void SortCues(CueSortField field, bool descending)
    {
        if (_cueList.Cues.Count == 0)
        {
            return;
        }

        var selectedId = SelectedCue?.Model.Id;
        CueSorter.Sort(_cueList.Cues, field, descending);
        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (selectedId is { } preservedId && _rowCache.TryGetValue(preservedId, out var selectedRow))
        {
            SelectedCue = selectedRow;
        }

        var order = descending ? "descending" : "ascending";
        StatusLog = $"Cues sorted by {field} ({order}); play order changed.";
        _log.LogInformation("Sorted cues by {Field} ({Direction})", field, order);
    }

    /// <summary>
    /// Rebuilds the device choices after the catalogue refresh, and reports the number of real
    /// devices, without the system default entry.
    /// </summary>
    private void RefreshAudioDevices()
    {
        _audioDevices.Refresh();
        RebuildAudioDeviceList();
        StatusLog = $"{_audioDevices.Devices.Count} output device(s) found.";
        _log.LogInformation("Refreshed audio devices: {Count} found", _audioDevices.Devices.Count);
    }

    /// <summary>
    /// Refreshes the catalogue and the output router, warms up the outputs the show targets, and
    /// only then rebuilds the display choices, rows and inspector that list them.
    /// </summary>
    private void RefreshDisplays()
    {
        _displays.Refresh();
        _videoOutputs.Refresh();
        var (allSecondary, displayIds) = ShowDisplayTargets.Collect(_show);
        _videoOutputs.WarmUp(allSecondary, displayIds);
        RebuildDisplayList();
        foreach (var row in Cues)
        {
            row.RefreshDisplays(Displays);
        }

        RebuildInspector();
        StatusLog = $"{Displays.Count} display(s) found.";
        _log.LogInformation("Refreshed displays: {Count} found", Displays.Count);
    }

    private void TogglePreviewOverlay()
    {
        _videoOutputs.TogglePreviewOverlay();
        StatusLog = "Output preview overlay " + (_videoOutputs.PreviewOverlayEnabled ? "ON" : "OFF") + ".";
    }

    private void RebuildDisplayList()
    {
        Displays.Clear();
        foreach (var display in _displays.Displays)
        {
            Displays.Add(DisplayChoice.From(display));
        }
    }

    /// <summary>
    /// The first entry, with an empty id, always stands for the system default device, followed by
    /// each device with its default marked.
    /// </summary>
    private void RebuildAudioDeviceList()
    {
        AudioDevices.Clear();
        AudioDevices.Add(new AudioDeviceChoice(string.Empty, "System default"));
        foreach (var device in _audioDevices.Devices)
        {
            AudioDevices.Add(new AudioDeviceChoice(device.Id, device.IsDefault ? device.Name + " (default)" : device.Name));
        }

        if (_audioDevices.Devices.Count == 0)
        {
            // Keep the usable fallback choice visible without pretending an invalid endpoint was detected.
            AudioDevices[0] = new AudioDeviceChoice(string.Empty, "System default (no outputs detected)");
        }
    }

    /// <summary>
    /// Copies a deep clone, so later edits to the source cue do not change what gets pasted.
    /// </summary>
    private void CopyCue()
    {
        if (SelectedCue is null)
        {
            return;
        }

        _copiedCue = ShowJson.CloneCue(SelectedCue.Model);
        PasteCueCommand.RaiseCanExecuteChanged();
        StatusLog = string.IsNullOrWhiteSpace(SelectedCue.Number)
            ? "Cue copied."
            : "Copied cue " + SelectedCue.Number + ".";
    }

    /// <summary>
    /// Each paste clones the clipboard again and gives every cue in it a new id, so repeated pastes
    /// are independent. The whole tree is checked against the limit. The pasted cue and its
    /// numbered descendants get fresh numbers, and the copy goes right after the selected cue under
    /// the same parent.
    /// </summary>
    private void PasteCue()
    {
        if (_copiedCue is null || SelectedCue is null)
        {
            return;
        }

        if (!CueTreeEditor.TryFind(_cueList.Cues, SelectedCue.Model, out var parent, out var index))
        {
            return;
        }

        var cue = ShowJson.CloneCue(_copiedCue);
        AssignNewCueIds(cue);
        var cueCount = CountCueTree(cue);
        if (!IsLicenced && CueCount + cueCount > CueLimit)
        {
            StatusLog = CueLimitMessage();
            return;
        }

        cue.Number = NextPasteNumber();
        parent.Insert(index + 1, cue);
        // A pasted group's numbered children follow it, so none repeats an original's number.
        foreach (var child in CueTreeEditor.Flatten([cue]).Skip(1).Where(child => !string.IsNullOrWhiteSpace(child.Number)))
        {
            child.Number = NextPasteNumber();
        }
        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (_rowCache.TryGetValue(cue.Id, out var row))
        {
            SelectedCue = row;
        }

        StatusLog = string.IsNullOrWhiteSpace(cue.Number)
            ? "Cue pasted."
            : "Pasted cue " + cue.Number + ".";
    }

    /// <summary>
    /// Recurses through groups, so no pasted descendant shares an id with the cue it was copied
    /// from.
    /// </summary>
    private static void AssignNewCueIds(Cue cue)
    {
        cue.Id = Guid.NewGuid();
        if (cue is GroupCue group)
        {
            foreach (var child in group.Children)
            {
                AssignNewCueIds(child);
            }
        }
    }

    /// <summary>
    /// Counts the cue and all its descendants. For example, a group holding one cue and one group
    /// with one child counts 4.
    /// </summary>
    private static int CountCueTree(Cue cue) =>
        1 + (cue is GroupCue group ? group.Children.Sum(CountCueTree) : 0);

    /// <summary>
    /// Deletes only the selected cues that are not inside another selected cue, because a group
    /// takes its children with it. The count in the status is of these roots, not of every cue
    /// removed.
    /// </summary>
    private void DeleteSelected()
    {
        if (_selectedCues.Count == 0)
        {
            return;
        }

        var selectedModels = _selectedCues.Select(row => row.Model).ToArray();
        var roots = selectedModels
            .Where(cue => !selectedModels.Any(other =>
                !ReferenceEquals(other, cue) && CueTreeEditor.IsDescendant(other, cue)))
            .ToArray();
        var removed = 0;
        foreach (var cue in roots)
        {
            if (CueTreeEditor.TryFind(_cueList.Cues, cue, out var parent, out var index))
            {
                parent.RemoveAt(index);
                _collapsedGroups.Remove(cue.Id);
                removed++;
            }
        }

        if (removed == 0)
        {
            return;
        }

        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        StatusLog = removed == 1 ? "Cue deleted." : $"{removed} cues deleted.";
    }

    /// <summary>
    /// Moves stay within the same parent: the first child cannot move up and the last cannot move
    /// down.
    /// </summary>
    private bool CanMoveSelected(int delta)
    {
        if (SelectedCue is null ||
            !CueTreeEditor.TryFind(_cueList.Cues, SelectedCue.Model, out var parent, out var index))
        {
            return false;
        }

        var target = index + delta;
        return target >= 0 && target < parent.Count;
    }

    /// <summary>
    /// Swaps the cue one place within its parent; crossing into or out of a group needs MoveCue.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (SelectedCue is null ||
            !CueTreeEditor.TryFind(_cueList.Cues, SelectedCue.Model, out var parent, out var index))
        {
            return;
        }

        var target = index + delta;
        if (target < 0 || target >= parent.Count)
        {
            return;
        }

        var cue = parent[index];
        parent.RemoveAt(index);
        parent.Insert(target, cue);
        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
        StatusLog = "Cue moved.";
    }

    /// <summary>
    /// Ten above the highest numeric cue number, written with up to two decimals. For example, 12.5
    /// gives "22.5".
    /// </summary>
    private string NextNumber()
    {
        return (HighestCueNumber() + 10).ToString("0.##");
    }

    /// <summary>
    /// Starts at the next multiple of ten above the decade of the highest number. For example, 12.5
    /// gives "20", and 20 gives "30".
    /// </summary>
    private string NextPasteNumber()
    {
        var highest = HighestCueNumber();
        return (Math.Floor(highest / 10) * 10 + 10).ToString("0.##");
    }

    /// <summary>
    /// Parses numbers with the current culture. Non-numeric numbers are ignored, and an empty or
    /// entirely non-numeric list gives 0.
    /// </summary>
    private double HighestCueNumber()
    {
        double max = 0;
        foreach (var cue in CueTreeEditor.Flatten(_cueList.Cues))
        {
            if (double.TryParse(cue.Number, out var value) && value > max)
            {
                max = value;
            }
        }

        return max;
    }

    /// <summary>
    /// Steps through the visible rows, clamping at both ends. With no selection it starts at the
    /// first row going down, or the last going up. The new highlight is pinned.
    /// </summary>
    public void MoveSelection(int delta)
    {
        if (Cues.Count == 0)
        {
            return;
        }

        var currentIndex = SelectedCue is null ? -1 : Cues.IndexOf(SelectedCue);
        if (currentIndex < 0)
        {
            currentIndex = delta >= 0 ? 0 : Cues.Count - 1;
        }
        else
        {
            currentIndex = Math.Clamp(currentIndex + delta, 0, Cues.Count - 1);
        }

        _highlightPinned = true;
        SelectedCue = Cues[currentIndex];
    }

    /// <summary>
    /// Renumbering asks for a start and an increment, and keeps the selected cue selected by id
    /// after the rebuild.
    /// </summary>
    private void RenumberCues()
    {
        if (_cueList.Cues.Count == 0)
        {
            StatusLog = "There are no cues to renumber.";
            return;
        }

        var dialog = new RenumberCuesDialog { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selectedId = SelectedCue?.Model.Id;
        var changed = CueRenumberer.Apply(_cueList.Cues, dialog.StartNumber, dialog.Increment);
        _transport.NotifyCuesChanged();
        MarkDirty();
        BuildRows();
        if (selectedId is { } id && _rowCache.TryGetValue(id, out var row))
        {
            SelectedCue = row;
        }

        StatusLog = $"Renumbered {changed} cues from {dialog.StartNumber} by {dialog.Increment}.";
        _log.LogInformation("Renumbered {Count} cues from {Start} by {Increment}",
            changed, dialog.StartNumber, dialog.Increment);
    }

    /// <summary>
    /// The extension picks the cue type, ignoring case: image first, then video, otherwise audio.
    /// The file name without its extension becomes the cue name.
    /// </summary>
    private static Cue CreateMediaCue(string path)
    {
        var extension = Path.GetExtension(path);
        var name = Path.GetFileNameWithoutExtension(path);
        Cue cue;
        if (ImageExtensions.Contains(extension))
        {
            cue = new ImageCue { FilePath = path, Name = name };
        }
        else if (VideoExtensions.Contains(extension))
        {
            cue = new VideoCue { FilePath = path, Name = name };
        }
        else
        {
            cue = new AudioCue { FilePath = path, Name = name };
        }

        EnsureDefaultRoute(cue);
        return cue;
    }

    /// <summary>
    /// Gives an audio cue with no routes one stereo route, source channels 0 and 1 to the outputs
    /// starting at 0, at unity gain. Other cues, and audio cues that already have routes, are left
    /// as they are.
    /// </summary>
    private static void EnsureDefaultRoute(Cue cue)
    {
        if (cue is not AudioCue audio || audio.Routes.Count > 0)
        {
            return;
        }

        audio.Routes.Add(new AudioRoute
        {
            SourceChannelStart = 0,
            SourceChannelCount = 2,
            DestinationChannelStart = 0,
            Gain = 1
        });
    }
}
