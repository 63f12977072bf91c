/*
 * Lists the known displays, and Refresh reloads the list.
 */
namespace AVCue.Core.Video;

public interface IDisplayCatalog
{
    IReadOnlyList<DisplayInfo> Displays { get; }

    void Refresh();
}
