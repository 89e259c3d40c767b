namespace ClaudeUsageViewer.Core;

/// <summary>
/// Per-day aggregate of token counts and estimated cost.
/// </summary>
/// <param name="Date">Local calendar day.</param>
/// <param name="InputTokens">Fresh input tokens.</param>
/// <param name="CacheWriteTokens">Cache-write tokens.</param>
/// <param name="CacheReadTokens">Cache-read tokens.</param>
/// <param name="OutputTokens">Output tokens.</param>
/// <param name="Messages">Distinct message keys observed.</param>
/// <param name="InputCost">USD cost of fresh input tokens.</param>
/// <param name="CacheWriteCost">USD cost of cache-write tokens.</param>
/// <param name="CacheReadCost">USD cost of cache-read tokens.</param>
/// <param name="OutputCost">USD cost of output tokens.</param>
public sealed record DailyUsage(
    DateOnly Date,
    long InputTokens,
    long CacheWriteTokens,
    long CacheReadTokens,
    long OutputTokens,
    int Messages,
    double InputCost,
    double CacheWriteCost,
    double CacheReadCost,
    double OutputCost)
{
    /// <summary>
    /// Computed on every read, so the total always equals the four parts. For example, 0.50 + 0.25
    /// + 0.10 + 1.15 gives 2.00, though double sums can carry small rounding error.
    /// </summary>
    public double Cost => InputCost + CacheWriteCost + CacheReadCost + OutputCost;
}
