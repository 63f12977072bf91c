/*
 * Backs one display checkbox for a cue, keeping its selected state in step with the cue's display
 * id list, which it edits directly. Ids match case-insensitively, so ticking never adds a second
 * spelling of an id and unticking removes every spelling. After each change the changed callback
 * runs, and unticking a display that is no longer connected also passes the row to the removed
 * callback.
 */
using AVCue.Core.Cues;

namespace AVCue.App.ViewModels;

/// <summary>
/// One checkbox row in the cue's Output tab: routes the cue to one connected
/// display alongside the other checked boxes. Selection mutates
/// <see cref="IDisplayCue.DisplayIds"/> live.
/// </summary>
public sealed class VideoDisplayOption : ObservableObject
{
    private readonly IDisplayCue _cue;
    private readonly VideoRoutingSettings _routing;
    private readonly Action _changed;
    private readonly Action<VideoDisplayOption>? _removed;
    private bool _isSelected;

    public VideoDisplayOption(
        IDisplayCue cue,
        DisplayChoice display,
        VideoRoutingSettings routing,
        Action changed,
        Action<VideoDisplayOption>? removed = null)
    {
        _cue = cue;
        _routing = routing;
        _changed = changed;
        _removed = removed;
        Display = display;
        // Reads the cue's existing list, so a saved route shows ticked even when its display is
        // missing.
        _isSelected = cue.DisplayIds.Any(id =>
            string.Equals(id, display.Id, StringComparison.OrdinalIgnoreCase));
    }

    public DisplayChoice Display { get; }
    public string Name => Display.Name;
    public bool IsMissing => Display.IsMissing;
    /// <summary>
    /// Disables the primary display's row while the editor must stay visible; IsSelected itself
    /// does not check this.
    /// </summary>
    public bool IsEnabled => _routing.CanUse(Display);
    public string? DisabledReason => IsEnabled
        ? null
        : "Reserved for the editor. Clear Keep editor visible to route video here.";
    public string? HelpText => IsMissing
        ? "This display is no longer connected. Untick to remove the route."
        : DisabledReason;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            if (value)
            {
                if (!_cue.DisplayIds.Any(id =>
                        string.Equals(id, Display.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    _cue.DisplayIds.Add(Display.Id);
                }
            }
            else
            {
                _cue.DisplayIds.RemoveAll(id =>
                    string.Equals(id, Display.Id, StringComparison.OrdinalIgnoreCase));
            }

            OnPropertyChanged();
            _changed();
            if (!value && IsMissing) _removed?.Invoke(this);
        }
    }
}
