namespace ClaudeUsageViewer.Core;

/// <summary>
/// Something that can read the current usage windows.
/// </summary>
public interface IUsageSource : IAsyncDisposable
{
    Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken);
}
