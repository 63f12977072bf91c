using AVCue.Core.Engine;
using AVCue.Media;
using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.App.ViewModels;

/// <summary>
/// One sound device the audio routing dialog can send to.
/// </summary>
public sealed record AudioDeviceChoice(string Id, string Name);

/// <summary>
/// Editor for one <see cref="AudioRoute"/> row. Channels are 1-based in the UI but stored
/// 0-based in the model, and gain is 0–100% where the model stores 0–1.
/// </summary>
public sealed class AudioRouteViewModel : ObservableObject
{
    private readonly AudioRoute _model;

    public AudioRouteViewModel(
        AudioRoute model,
        IReadOnlyList<AudioDeviceChoice> devices,
        Action<AudioRouteViewModel> remove)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        Devices = devices ?? throw new ArgumentNullException(nameof(devices));
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public IReadOnlyList<AudioDeviceChoice> Devices { get; }

    public RelayCommand RemoveCommand { get; }

    public string DeviceId
    {
        get => _model.DeviceId;
        set
        {
            var id = value ?? string.Empty;
            if (_model.DeviceId == id)
            {
                return;
            }

            _model.DeviceId = id;
            OnPropertyChanged();
        }
    }

    public int SourceChannel
    {
        get => _model.SourceChannelStart + 1;
        set
        {
            var start = Math.Max(0, value - 1);
            if (_model.SourceChannelStart == start)
            {
                return;
            }

            _model.SourceChannelStart = start;
            OnPropertyChanged();
        }
    }

    public int SourceChannelCount
    {
        get => _model.SourceChannelCount;
        set
        {
            var count = Math.Max(0, value);
            if (_model.SourceChannelCount == count)
            {
                return;
            }

            _model.SourceChannelCount = count;
            OnPropertyChanged();
        }
    }

    public int DestinationChannel
    {
        get => _model.DestinationChannelStart + 1;
        set
        {
            var start = Math.Max(0, value - 1);
            if (_model.DestinationChannelStart == start)
            {
                return;
            }

            _model.DestinationChannelStart = start;
            OnPropertyChanged();
        }
    }

    public double GainPercent
    {
        get => _model.Gain * 100d;
        set
        {
            var normalized = Math.Clamp(value, 0, 100) / 100d;
            if (Math.Abs(_model.Gain - normalized) < 0.0001)
            {
                return;
            }

            _model.Gain = normalized;
            OnPropertyChanged();
        }
    }
}

/// <summary>A selectable <see cref="AudioTransition"/> with its display name.</summary>
public sealed record AudioTransitionChoice(AudioTransition Value, string Name);

/// <summary>
/// One bindable tile on the cart grid: an inspector row bound to one override cue.
/// Fires the cue on its own playback channel.
/// </summary>
public sealed class CartItemViewModel : ObservableObject
{
    private readonly CartPlayer _player;
    private readonly Action<CartItemViewModel> _remove;
    private readonly Action<string> _report;
    private readonly Action _edited;
    private AVCue.Core.Engine.CartPlayback? _playback;
    private string? _error;
    private bool _isSelected;

    public CartItemViewModel(
        CartPlayer player,
        Cue cue,
        IReadOnlyList<AudioDeviceChoice> audioDevices,
        IReadOnlyList<DisplayChoice> displays,
        VideoRoutingSettings routing,
        OscSettings osc,
        Action<CartItemViewModel> remove,
        Action<string> report,
        Action edited)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        Model = cue ?? throw new ArgumentNullException(nameof(cue));
        _remove = remove ?? throw new ArgumentNullException(nameof(remove));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _edited = edited ?? throw new ArgumentNullException(nameof(edited));

        Inspector = new CueRowViewModel(
            cue,
            audioDevices,
            displays,
            routing,
            osc)
        { IsOverride = true };
        Inspector.Edited += (_, _) =>
        {
            Refresh();
            _edited();
        };

        FireCommand = new RelayCommand(Fire);
        RemoveCommand = new RelayCommand(() => _remove(this));
    }

    /// <summary>The override cue this tile fires.</summary>
    public Cue Model { get; }

    /// <summary>Inspector-style editor row bound to this tile's cue.</summary>
    public CueRowViewModel Inspector { get; }

    public int Slot
    {
        get; set;
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    /// <summary>Explicit combo override (<c>D1</c>…<c>D9</c>, <c>D0</c>, <c>NumPad…</c>,<c>F1</c>…); null = grid position.</summary>
    public string? Key
    {
        get => Model.OverrideKey;
        set
        {
            if (Model.OverrideKey == value) return;
            Model.OverrideKey = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(KeyLabel));
            _edited();
        }
    }

    /// <summary>Button label for the key (<c>1</c> … <c>0</c>, else the raw combo); "Unmapped" beyond slot 10 and without an override.</summary>
    public string KeyLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Model.OverrideKey))
            {
                return FriendlyKey(Model.OverrideKey!);
            }

            return Slot switch
            {
                >= 1 and < 10 => Slot.ToString(),
                10 => "0",
                _ => "Unmapped",
            };
        }
    }

    /// <summary>The grid-position key (<c>D1</c> … <c>D0</c>), a read-only hint next to the override field.</summary>
    public string DefaultKeyName => Slot switch
    {
        >= 1 and <= 9 => $"D{Slot}",
        10 => "D0",
        _ => string.Empty,
    };

    /// <summary>Cue-list number.</summary>
    public string Number => Model.Number;

    public string Name => string.IsNullOrWhiteSpace(Model.Name) ? Model.TypeLabel : Model.Name;

    public string TypeLabel => Model.TypeLabel;

    public string MediaName => Model switch
    {
        AudioCue c => System.IO.Path.GetFileName(c.FilePath),
        VideoCue c => System.IO.Path.GetFileName(c.FilePath),
        ImageCue c => System.IO.Path.GetFileName(c.FilePath),
        _ => string.Empty,
    };

    /// <summary>Number + name, for the tile button. The type lives in the inspector row.</summary>
    public string ButtonLabel =>
        string.IsNullOrWhiteSpace(Number) ? Name : $"{Number}  {Name}";

    public bool IsPlaying => _playback?.IsPlaying == true;

    /// <summary>The playing voice's failure, else the last voice's, kept until the tile fires again.</summary>
    public string? Error => _playback is { } playback ? playback.Error : _error;

    public bool HasError => !string.IsNullOrEmpty(Error);

    public RelayCommand FireCommand
    {
        get;
    }

    public RelayCommand RemoveCommand
    {
        get;
    }

    /// <summary>Stop the override if it's playing.</summary>
    public void Stop() => _playback?.Stop();

    /// <summary>Re-read the editor-facing properties from the model row.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Number));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(ButtonLabel));
        OnPropertyChanged(nameof(MediaName));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(Key));
        OnPropertyChanged(nameof(KeyLabel));
        OnPropertyChanged(nameof(DefaultKeyName));
    }

    public TimeSpan? Position => _playback?.Position;

    public bool CanSeek => _playback?.CanSeek == true;

    public void Seek(TimeSpan position) => _playback?.Seek(position);

    /// <summary>Human-readable key label: <c>D4</c> → "4", <c>NumPad4</c> → "Num 4", <c>F4</c> → "F4".</summary>
    private static string FriendlyKey(string key)
    {
        if (key.StartsWith("D", StringComparison.Ordinal) && key.Length == 2)
        {
            return key[1] == '0' ? "0" : key[1].ToString();
        }

        if (key.StartsWith("NumPad", StringComparison.Ordinal))
        {
            return "Num " + key.Substring("NumPad".Length);
        }

        if (key.StartsWith("F", StringComparison.Ordinal) && int.TryParse(key.AsSpan(1), out _))
        {
            return key; // F-keys read naturally already.
        }

        return key;
    }


    private void Fire()
    {
        if (_playback?.IsPlaying == true)
        {
            _playback.Stop();
            return;
        }

        _playback = _player.Play(Model);
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        _ = WatchAsync(_playback);
    }

    /// <summary>Carries a voice that is still playing over from the tile this one replaces.</summary>
    internal void TakePlayback(CartItemViewModel previous)
    {
        if (previous._playback is not { IsPlaying: true } playback) return;
        previous._playback = null;
        _playback = playback;
        _ = WatchAsync(playback);
    }

    private async Task WatchAsync(CartPlayback playback)
    {
        try
        {
            await playback.Completion.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The playback's Error carries the message; completion rarely faults.
        }

        // Only a voice that is still this tile's is cleared; a newer Fire replaced any other.
        if (Interlocked.CompareExchange(ref _playback, null, playback) != playback) return;

        _error = playback.Error;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            try
            {
                dispatcher.BeginInvoke(Apply);
            }
            catch (Exception)
            {
                // Shutting down.
            }
        }
        else
        {
            Apply();
        }

        void Apply()
        {
            OnPropertyChanged(nameof(IsPlaying));
            OnPropertyChanged(nameof(Error));
            OnPropertyChanged(nameof(HasError));
            if (playback.Error is not null)
            {
                _report($"Override '{Name}' failed: {playback.Error}");
            }
        }
    }
}
