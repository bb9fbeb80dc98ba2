namespace ValleNor.Launcher.Infrastructure;

/// <summary>
/// Runs its work now and then every interval until cancelled. <see cref="RequestRefresh"/> runs it early,
/// unless the last run began less than the minimum gap ago.
/// </summary>
public sealed class RefreshLoop
{
    private readonly Func<CancellationToken, Task> _work;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _minGap;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private DateTime _lastRunUtc = DateTime.MinValue;

    public RefreshLoop(Func<CancellationToken, Task> work, TimeSpan interval, TimeSpan minGap)
    {
        _work = work;
        _interval = interval;
        _minGap = minGap;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            _lastRunUtc = DateTime.UtcNow;
            await _work(cancellationToken);
            await _wake.WaitAsync(_interval, cancellationToken);
        }
    }

    public void RequestRefresh()
    {
        if (DateTime.UtcNow - _lastRunUtc < _minGap || _wake.CurrentCount > 0)
        {
            return;
        }

        _wake.Release();
    }
}
