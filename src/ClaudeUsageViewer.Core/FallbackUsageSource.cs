namespace ClaudeUsageViewer.Core;

/// <summary>
/// Tries its sources in order; the first success wins. A success after a failure carries the first
/// failure's message as its FallbackReason, and when all fail the first failure is thrown.
/// </summary>
public sealed class FallbackUsageSource(params IUsageSource[] sources) : IUsageSource
{
    public async Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        Exception? firstFailure = null;
        foreach (var source in sources)
        {
            try
            {
                var snapshot = await source.ReadAsync(cancellationToken).ConfigureAwait(false);
                return firstFailure is null ? snapshot : snapshot with { FallbackReason = firstFailure.Message };
            }
            // Once cancellation is requested, whatever a source throws ends the read.
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                firstFailure ??= exception;
            }
        }
        throw firstFailure!;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var source in sources)
        {
            await source.DisposeAsync().ConfigureAwait(false);
        }
    }
}
