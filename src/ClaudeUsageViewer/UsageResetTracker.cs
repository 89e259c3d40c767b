using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer;

/// <summary>
/// Notices when a usage window has started anew: its last known reset time has passed and a later
/// snapshot shows a later reset time. The first snapshot seen is only a baseline.
/// </summary>
internal sealed class UsageResetTracker
{
    private DateTimeOffset? _fiveHourReset;
    private DateTimeOffset? _weeklyReset;

    /// <summary>The remaining percentage of each window that reset in this snapshot, else null.</summary>
    public (int? FiveHour, int? Weekly) Observe(UsageSnapshot snapshot, DateTimeOffset now) =>
        (Observe(ref _fiveHourReset, snapshot.FiveHour, now), Observe(ref _weeklyReset, snapshot.Weekly, now));

    public void Clear()
    {
        _fiveHourReset = null;
        _weeklyReset = null;
    }

    private static int? Observe(ref DateTimeOffset? known, UsageWindow? window, DateTimeOffset now)
    {
        if (window?.ResetsAt is not { } resetsAt)
        {
            return null;
        }
        var reset = known <= now && resetsAt > known;
        known = resetsAt;
        return reset ? window.RemainingPercent : null;
    }
}
