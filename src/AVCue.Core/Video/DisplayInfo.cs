namespace AVCue.Core.Video;

/// <summary>One display of the desktop, in virtual-screen coordinates.</summary>
public sealed record DisplayInfo(string Id, string Name, int BoundsX, int BoundsY, int Width, int Height, bool IsPrimary);
