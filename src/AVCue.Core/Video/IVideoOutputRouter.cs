/*
 * Turns a list of display ids into the matching video output objects.
 */
namespace AVCue.Core.Video;

public interface IVideoOutputRouter
{
    IReadOnlyList<IVideoOutput> Resolve(IReadOnlyList<string> displayIds);
}
