namespace AVCue.Core.Engine;

/// <summary>
/// One-shot rendezvous that opens once every participant of a parallel batch has joined.
/// </summary>
public sealed class CueStartGate
{
    private readonly TimeProvider _time;
    private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _sync = new();
    private int _remaining;
    private long _releasedAt;
    private bool _released;

    public CueStartGate(int participants, TimeProvider? time = null)
    {
        if (participants < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(participants));
        }

        _time = time ?? TimeProvider.System;
        _remaining = participants;
        if (participants == 0)
        {
            Release();
        }
    }

    public bool IsReleased
    {
        get
        {
            lock (_sync)
            {
                return _released;
            }
        }
    }

    /// <summary>
    /// Time elapsed since the gate released, or zero if it has not released yet.
    /// </summary>
    public TimeSpan SinceReleased
    {
        get
        {
            lock (_sync)
            {
                return _released ? _time.GetElapsedTime(_releasedAt) : TimeSpan.Zero;
            }
        }
    }

    public async Task JoinAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (!_released)
            {
                _remaining--;
                if (_remaining <= 0)
                {
                    Release();
                }
            }
        }

        if (cancellationToken.CanBeCanceled)
        {
            await _opened.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _opened.Task.ConfigureAwait(false);
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken) =>
        cancellationToken.CanBeCanceled ? _opened.Task.WaitAsync(cancellationToken) : _opened.Task;

    public void Fail(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        _opened.TrySetException(error);
    }

    private void Release()
    {
        lock (_sync)
        {
            if (_released)
            {
                return;
            }

            _released = true;
            _releasedAt = _time.GetTimestamp();
            _opened.TrySetResult();
        }
    }
}
