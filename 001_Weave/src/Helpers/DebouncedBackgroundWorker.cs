namespace Weave.Helpers;

/// <summary>
/// Runs <c>work</c> once signals stop arriving for a short while; a new signal cancels the wait or run before it.
/// </summary>
public sealed class DebouncedBackgroundWorker(Func<CancellationToken, Task> work) : IDisposable
{
    private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(300);
    private CancellationTokenSource? _cts;

    public void Signal()
    {
        var cts = new CancellationTokenSource();
        // Swap first, then cancel the previous source, so only the newest signal's token stays
        // live; running work sees cancellation only through its token.
        Interlocked.Exchange(ref _cts, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                // Work starts only after 300 ms pass with no newer Signal.
                await Task.Delay(Delay, cts.Token);
                await work(cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public void Dispose() => Interlocked.Exchange(ref _cts, null)?.Cancel();
}
