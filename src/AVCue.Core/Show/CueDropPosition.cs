/*
 * Position of a drop relative to a target cue: before it, after it, or inside it.
 */
namespace AVCue.Core.Show;

public enum CueDropPosition
{
    Before,
    After,
    Inside
}
