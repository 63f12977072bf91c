using System.Globalization;

namespace AVCue.Core.Cues;

public static class CueSorter
{
    public static void Sort(IList<Cue> cues, CueSortField field, bool descending)
    {
        ArgumentNullException.ThrowIfNull(cues);
        SortLevel(cues, field, descending);
    }

    private static void SortLevel(IList<Cue> cues, CueSortField field, bool descending)
    {
        if (cues.Count > 1)
        {
            var comparer = Comparer<Cue>.Create((left, right) => Compare(left, right, field));
            var sorted = descending
                ? cues.OrderByDescending(static cue => cue, comparer).ToList()
                : cues.OrderBy(static cue => cue, comparer).ToList();
            cues.Clear();
            foreach (var cue in sorted)
            {
                cues.Add(cue);
            }
        }

        foreach (var group in cues.OfType<GroupCue>())
        {
            SortLevel(group.Children, field, descending);
        }
    }

    private static int Compare(Cue left, Cue right, CueSortField field) => field switch
    {
        CueSortField.Number => CompareNumbers(left.Number, right.Number),
        CueSortField.Type => CompareText(left.TypeLabel, right.TypeLabel),
        CueSortField.Name => CompareNames(left, right),
        CueSortField.PreWait => left.PreWait.CompareTo(right.PreWait),
        CueSortField.PostWait => left.PostWait.CompareTo(right.PostWait),
        CueSortField.Continue => left.ContinueMode.CompareTo(right.ContinueMode),
        _ => 0
    };

    private static int CompareNames(Cue left, Cue right)
    {
        var result = CompareText(left.Name, right.Name);
        return result == 0 ? CompareNumbers(left.Number, right.Number) : result;
    }

    private static int CompareText(string? left, string? right)
        => string.Compare(left ?? string.Empty, right ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);

    private static int CompareNumbers(string left, string right)
    {
        var hasLeft = TryParseNumber(left, out var leftNumber);
        var hasRight = TryParseNumber(right, out var rightNumber);
        if (hasLeft && hasRight)
        {
            var result = leftNumber.CompareTo(rightNumber);
            if (result != 0)
            {
                return result;
            }
        }
        else if (hasLeft != hasRight)
        {
            return hasLeft ? -1 : 1;
        }

        return CompareText(left, right);
    }

    private static bool TryParseNumber(string text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
