using AVCue.Core.Cues;

namespace AVCue.Core.Show;

public sealed class CueList
{
    /// <summary>
    /// Format "n" gives 32 hex digits without dashes.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Name { get; set; } = "Main";
    public List<Cue> Cues { get; set; } = [];

    /// <summary>
    /// Finds the top-level cue with the given id.
    /// </summary>
    public Cue? FindById(Guid id) => Cues.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Finds the top-level cue with the given cue number (case-insensitive); among duplicate
    /// numbers the earliest one wins.
    /// </summary>
    public Cue? FindByNumber(string number)
        => Cues.FirstOrDefault(c => string.Equals(c.Number, number, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Groups count as well as the cues inside them, at every depth. A top-level group with two
    /// children gives 3.
    /// </summary>
    public int CountAllCues() => CountCues(this.Cues);

    private static int CountCues(IEnumerable<Cue> cues)
    {
        var n = 0;
        foreach (var cue in cues)
        {
            n++;
            if (cue is GroupCue g)
                n += CountCues(g.Children);
        }

        return n;
    }
}
