namespace ClaudeUsageViewer.Core;

/// <summary>
/// One usage limit window as reported by a source.
/// </summary>
/// <param name="UsedPercent">Share of the window already used.</param>
/// <param name="ResetsAt">When the window starts anew, if known.</param>
/// <param name="ObservedAt">When the figures were taken.</param>
public sealed record UsageWindow(int UsedPercent, DateTimeOffset? ResetsAt, DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Kept within 0..100, so a source reporting 130% used still gives 0.
    /// </summary>
    public int RemainingPercent => Math.Clamp(100 - UsedPercent, 0, 100);

    /// <summary>
    /// A reset time equal to or before <paramref name="now"/> means the figures belong to a window
    /// that has already ended.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) => ResetsAt is not { } resetsAt || resetsAt > now;
}
