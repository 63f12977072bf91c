/*
 * Builds selectable display entries, labelling each with its name, resolution and a primary
 * marker.
 */
using AVCue.Core.Video;

namespace AVCue.App.ViewModels;

public sealed record DisplayChoice(string Id, string Name, bool IsPrimary, bool IsMissing = false)
{
    public static DisplayChoice From(DisplayInfo display) =>
        new(display.Id, $"{display.Name} — {display.Width}×{display.Height}" + (display.IsPrimary ? " (primary)" : string.Empty), display.IsPrimary);

    /// <summary>
    /// Keeps the given id, flags it missing and never primary.
    /// </summary>
    public static DisplayChoice Missing(string id) => new(id, "Missing display", false, true);
}
