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
    /// Figures this old are no longer shown as current. The program refreshes at least every five
    /// minutes, so only a long pause (sleep) or an old desktop record leaves them this old.
    /// </summary>
    public static readonly TimeSpan MaximumAge = TimeSpan.FromHours(1);

    /// <summary>
    /// A reset time equal to or before <paramref name="now"/> means the figures belong to a window
    /// that has already ended; figures observed <see cref="MaximumAge"/> or more ago are expired too.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) =>
        (ResetsAt is not { } resetsAt || resetsAt > now) && now - ObservedAt < MaximumAge;
}
