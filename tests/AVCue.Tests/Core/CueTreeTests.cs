using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.Tests.Core;

public sealed class CueTreeTests
{
    [Fact]
    public void RenumberNumbersTheTreeInOrderAndTargetsFollow()
    {
        var first = new AudioCue { Number = "x" };
        var child = new AudioCue { Number = "b" };
        var jump = new GotoCue { Number = "j", TargetCueNumber = "B" };
        var group = new GroupCue { Number = "g", Children = [child, jump] };
        var stop = new StopCue { TargetCueNumber = "x" };
        var volume = new VolumeCue { TargetCueNumber = "b" };

        Assert.Equal(6, CueRenumberer.Apply([first, group, stop, volume], 10, 5));

        Assert.Equal(["10", "15", "20", "25", "30", "35"], new Cue[] { first, group, child, jump, stop, volume }.Select(cue => cue.Number));
        Assert.Equal(("20", "10", "20"), (jump.TargetCueNumber, stop.TargetCueNumber, volume.TargetCueNumber));
    }

    [Fact]
    public void RenumberRefusesAnIncrementBelowOne() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => CueRenumberer.Apply([new AudioCue { Number = "1" }], 1, 0));

    [Fact]
    public void SortPutsNumbersBeforeTextAndSortsInsideGroups()
    {
        var group = new GroupCue { Number = "1", Children = [new AudioCue { Number = "3" }, new AudioCue { Number = "1.5" }] };
        List<Cue> cues = [new AudioCue { Number = "b" }, new AudioCue { Number = "10" }, group, new AudioCue { Number = "2" }];

        CueSorter.Sort(cues, CueSortField.Number, descending: false);

        Assert.Equal(["1", "2", "10", "b"], cues.Select(cue => cue.Number));
        Assert.Equal(["1.5", "3"], group.Children.Select(cue => cue.Number));
    }

    [Fact]
    public void MoveRefusesAGroupIntoItsOwnSubtree()
    {
        var inner = new GroupCue();
        var outer = new GroupCue { Children = [inner] };
        List<Cue> root = [outer];

        Assert.False(CueTreeEditor.Move(root, outer, inner, CueDropPosition.Inside));

        Assert.Same(outer, Assert.Single(root));
        Assert.Same(inner, Assert.Single(outer.Children));
    }

    [Fact]
    public void MoveInsideAppendsToTheGroup()
    {
        var cue = new AudioCue();
        var first = new AudioCue();
        var group = new GroupCue { Children = [first] };
        List<Cue> root = [cue, group];

        Assert.True(CueTreeEditor.Move(root, cue, group, CueDropPosition.Inside));

        Assert.Equal([group], root);
        Assert.Equal([first, cue], group.Children);
    }
}
