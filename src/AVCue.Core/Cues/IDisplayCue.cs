/*
 * Implemented by cues that target displays, and exposes their mutable list of display ids.
 */
namespace AVCue.Core.Cues;

public interface IDisplayCue
{
    List<string> DisplayIds { get; }
}
