using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.App.Video;

/// <summary>
/// Reads a show's display routing.
/// </summary>
internal static class ShowDisplayTargets
{
    /// <summary>
    /// Returns whether any video-capable cue has an empty
    /// <see cref="IDisplayCue.DisplayIds"/> (default secondary routing), and the
    /// specific display ids that cues route to.
    /// </summary>
    public static (bool AllSecondary, HashSet<string> Specific) Collect(Show show)
    {
        ArgumentNullException.ThrowIfNull(show);
        // Ids that differ only in case count as one display.
        var specific = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allSecondary = false;
        foreach (var cue in Enumerate(show))
        {
            if (cue is not IDisplayCue d) continue;
            if (d.DisplayIds.Count == 0)
            {
                allSecondary = true;
            }
            else
            {
                foreach (var id in d.DisplayIds)
                {
                    // Blank ids are skipped rather than treated as secondary routing. A cue whose
                    // ids are all blank adds to neither result.
                    if (!string.IsNullOrWhiteSpace(id)) specific.Add(id);
                }
            }
        }

        return (allSecondary, specific);
    }

    private static IEnumerable<Cue> Enumerate(Show show)
    {
        foreach (var list in show.CueLists)
        {
            foreach (var cue in CueTreeEditor.Flatten(list.Cues)) yield return cue;
        }

        foreach (var cue in show.Cart)
        {
            // Cart cues go through the same flattening as cue lists, one cart entry at a time.
            foreach (var d in CueTreeEditor.Flatten([cue])) yield return d;
        }
    }
}
