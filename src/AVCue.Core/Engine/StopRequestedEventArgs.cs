namespace AVCue.Core.Engine;

public sealed class StopRequestedEventArgs : EventArgs
{
    public StopRequestedEventArgs(string targetCueListId, string sourceCueListId)
    {
        TargetCueListId = targetCueListId;
        SourceCueListId = sourceCueListId;
    }

    public string TargetCueListId { get; }

    public string SourceCueListId { get; }
}
