/*
 * States of a cue. This enum has no JSON converter, so it serializes as numbers.
 */
namespace AVCue.Core.Engine;

public enum CueState
{
    Idle,
    PreWait,
    Running,
    PostWait,
    Paused,
    Failed
}
