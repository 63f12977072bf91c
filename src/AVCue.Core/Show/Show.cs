using AVCue.Core.Cues;

namespace AVCue.Core.Show;

/// <summary>
/// The show document: its cue lists and its cart.
/// </summary>
public sealed class Show
{
    public int FormatVersion { get; set; } = 1;
    public string Name { get; set; } = "Untitled show";
    /// <summary>
    /// FindCueList matches Id exactly and case-sensitively. The first list wins when ids repeat.
    /// </summary>
    public List<CueList> CueLists { get; set; } = [];
    public List<Cue> Cart { get; set; } = [];

    /// <summary>The cue list with the given id.</summary>
    public CueList? FindCueList(string id)
        => CueLists.FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.Ordinal));
}
