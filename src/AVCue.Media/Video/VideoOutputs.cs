using AVCue.Core.Video;

namespace AVCue.Media.Video;

/// <summary>What an image or video session does to all the outputs it draws on; a failing output is skipped.</summary>
internal static class VideoOutputs
{
    /// <summary>Redraws the last frame at <paramref name="opacity"/>.</summary>
    public static void ApplyOpacity(this IVideoOutputSession[] outputs, float opacity)
    {
        foreach (var output in outputs)
        {
            // Each output is tried on its own, so one failure leaves the others updated.
            try
            {
                output.Opacity = opacity;
                output.Refresh();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Unhooks <paramref name="onPreempted"/> and disposes each output: once its present thread is idle
    /// while the session still owned the picture, else at once after clearing it.
    /// </summary>
    public static void Release(this IVideoOutputSession[] outputs, EventHandler onPreempted, bool deferUntilPresentThreadIdle)
    {
        foreach (var output in outputs)
        {
            try
            {
                // Unhooking and disposal happen under one try per output, so a failure still
                // leaves the rest to be released.
                output.Preempted -= onPreempted;
                if (deferUntilPresentThreadIdle) output.DisposeDeferred();
                else
                {
                    // The picture is cleared only on immediate disposal.
                    output.Clear();
                    output.Dispose();
                }
            }
            catch (Exception) { }
        }
    }
}
