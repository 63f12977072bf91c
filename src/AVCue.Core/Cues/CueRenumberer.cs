using System.Globalization;
using AVCue.Core.Show;

namespace AVCue.Core.Cues;

public static class CueRenumberer
{
    public static int Apply(IReadOnlyList<Cue> cues, int start, int increment)
    {
        ArgumentNullException.ThrowIfNull(cues);
        if (increment <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(increment), "The increment must be greater than zero.");
        }

        var oldNumbers = new Dictionary<Guid, string>();
        CaptureOldNumbers(cues, oldNumbers);
        var renumbered = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var value = start;
        var count = AssignNumbers(cues, ref value, increment, renumbered, oldNumbers);
        if (renumbered.Count == 0)
        {
            return count;
        }

        foreach (var cue in CueTreeEditor.Flatten(cues))
        {
            if (cue is GotoCue gotoCue)
            {
                if (!string.IsNullOrWhiteSpace(gotoCue.TargetCueNumber) &&
                    renumbered.TryGetValue(gotoCue.TargetCueNumber, out var number))
                {
                    gotoCue.TargetCueNumber = number;
                }

                continue;
            }

            if (cue is StopCue stopCue)
            {
                if (!string.IsNullOrWhiteSpace(stopCue.TargetCueNumber) &&
                    renumbered.TryGetValue(stopCue.TargetCueNumber, out var number))
                {
                    stopCue.TargetCueNumber = number;
                }

                continue;
            }

            if (cue is VolumeCue volumeCue &&
                !string.IsNullOrWhiteSpace(volumeCue.TargetCueNumber) &&
                renumbered.TryGetValue(volumeCue.TargetCueNumber, out var targetNumber))
            {
                volumeCue.TargetCueNumber = targetNumber;
            }
        }

        return count;
    }

    private static int AssignNumbers(
        IReadOnlyList<Cue> cues,
        ref int value,
        int increment,
        Dictionary<string, string> renumbered,
        Dictionary<Guid, string> oldNumbers)
    {
        var count = 0;
        foreach (var cue in cues)
        {
            var number = value.ToString(CultureInfo.InvariantCulture);
            value += increment;
            var oldNumber = oldNumbers.TryGetValue(cue.Id, out var previous) ? previous : string.Empty;
            if (!string.IsNullOrWhiteSpace(oldNumber) && !renumbered.ContainsKey(oldNumber))
            {
                renumbered[oldNumber] = number;
            }

            cue.Number = number;
            count++;
            if (cue is GroupCue group && group.Children.Count > 0)
            {
                count += AssignNumbers(group.Children, ref value, increment, renumbered, oldNumbers);
            }
        }

        return count;
    }

    private static void CaptureOldNumbers(IReadOnlyList<Cue> cues, Dictionary<Guid, string> numbers)
    {
        foreach (var cue in cues)
        {
            numbers[cue.Id] = cue.Number;
            if (cue is GroupCue group)
            {
                CaptureOldNumbers(group.Children, numbers);
            }
        }
    }
}
