/*
 * Presents one display as a tri-state checkbox over a set of cues that each list display ids.
 * Reading the selection counts how many cues list this display. Writing it adds or removes the id
 * on every cue, raises a property change, runs the changed callback and, when a disconnected
 * display is unticked, passes itself to the removal callback.
 */
using AVCue.Core.Cues;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AVCue.App.ViewModels;

public sealed class MultiDisplayOption : ObservableObject
{
    private readonly IReadOnlyList<IDisplayCue> _cues;
    private readonly VideoRoutingSettings _routing;
    private readonly Action _changed;
    private readonly Action<MultiDisplayOption>? _removed;

    public MultiDisplayOption(
        IReadOnlyList<IDisplayCue> cues,
        DisplayChoice display,
        VideoRoutingSettings routing,
        Action changed,
        Action<MultiDisplayOption>? removed = null)
    {
        _cues = cues;
        _routing = routing;
        Display = display;
        _changed = changed;
        _removed = removed;
    }

    public DisplayChoice Display { get; }

    public string Name => Display.Name;

    public bool IsMissing => Display.IsMissing;

    /// <summary>
    /// Whether the display may be ticked comes from the routing settings, and the disabled reason
    /// follows from it.
    /// </summary>
    public bool IsEnabled => _routing.CanUse(Display);

    public string? DisabledReason =>
        IsEnabled ? null : "Reserved for the editor. Clear Keep editor visible to route video here.";

    public string? HelpText =>
        IsMissing ? "This display is no longer connected. Untick to remove the route." : DisabledReason;

    public bool? IsSelected
    {
        get
        {
            // With three cues, none listing the display gives false, all three gives true, and one
            // or two gives null.
            var selectedCount = _cues.Count(HasDisplay);
            // A disconnected display shows ticked if any cue still lists it, so it is never shown
            // as mixed.
            if (IsMissing)
                return selectedCount > 0;
            if (selectedCount == 0)
                return false;
            return selectedCount == _cues.Count ? true : null;
        }
        set
        {
            // A null value, such as an indeterminate checkbox state, changes nothing.
            if (value is not { } selected)
                return;

            foreach (var cue in _cues)
            {
                var hasDisplay = HasDisplay(cue);
                // The id is added only when absent, so each cue holds it once. Matching ignores
                // case, as in HasDisplay.
                if (selected && !hasDisplay)
                    cue.DisplayIds.Add(Display.Id);
                else if (!selected && hasDisplay)
                    cue.DisplayIds.RemoveAll(id => string.Equals(id, Display.Id, StringComparison.OrdinalIgnoreCase));
            }

            OnPropertyChanged();
            _changed();

            // Removal comes after the cues are updated and both notifications have run.
            if (!selected && IsMissing)
                _removed?.Invoke(this);
        }
    }

    private bool HasDisplay(IDisplayCue cue)
        => cue.DisplayIds.Any(id => string.Equals(id, Display.Id, StringComparison.OrdinalIgnoreCase));
}
