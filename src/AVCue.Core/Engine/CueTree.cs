using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.Core.Engine;

internal static class CueTree
{
    /// <summary>
    /// The number of media players a Go will start for <paramref name="cue"/>, bounded to the
    /// first runnable batch. A cue with a pre-wait counts none; <paramref name="startAt"/> is the
    /// child a group resumes from, so counting begins there.
    /// </summary>
    public static int CountMediaCues(Cue cue, Cue? startAt = null)
    {
        if (cue.PreWait > TimeSpan.Zero)
        {
            return 0;
        }

        return CountImmediateMedia(cue, startAt);
    }

    /// <summary>
    /// The number of media cues whose start is the instant this cue triggers: a media cue
    /// itself, or the first runnable batch a group starts. Cues behind a pre-wait inside the
    /// group are not counted, since their starts come later.
    /// </summary>
    public static int CountImmediateMedia(Cue cue, Cue? startAt = null)
    {
        return cue switch
        {
            GroupCue group => CountFirstBatch(group.Children, startAt),
            AudioCue or VideoCue or ImageCue => 1,
            _ => 0
        };
    }

    private static int CountFirstBatch(IReadOnlyList<Cue> children, Cue? startAt)
    {
        var start = 0;
        if (startAt is not null)
        {
            for (var index = 0; index < children.Count; index++)
            {
                var child = children[index];
                if (ReferenceEquals(child, startAt))
                {
                    start = index;
                    break;
                }

                if (child is GroupCue group && CueTreeEditor.IsDescendant(group, startAt))
                {
                    start = index;
                    break;
                }
            }
        }

        var count = 0;
        for (var index = start; index < children.Count; index++)
        {
            count += CountMediaCues(children[index], startAt);
            if (children[index].ContinueMode != ContinueMode.Simultaneous)
            {
                break;
            }
        }

        return count;
    }
}
