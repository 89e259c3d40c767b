namespace ClaudeUsageViewer.Core;

/// <summary>
/// Both usage windows from one read of a source.
/// </summary>
/// <param name="Source">Name of the source that produced the snapshot.</param>
/// <param name="FiveHour">The five-hour window, or null when it was not returned.</param>
/// <param name="Weekly">The weekly window, or null when it was not returned.</param>
/// <param name="FetchedAt">When the read finished.</param>
/// <param name="FiveHourError">Why the five-hour window is missing, shown to the user.</param>
/// <param name="WeeklyError">Why the weekly window is missing, shown to the user.</param>
/// <param name="RecordedAt">When the Claude desktop app recorded the figures, for its record.</param>
/// <param name="FallbackReason">Why an earlier source could not be used.</param>
public sealed record UsageSnapshot(
    string Source,
    UsageWindow? FiveHour,
    UsageWindow? Weekly,
    DateTimeOffset FetchedAt,
    string? FiveHourError = null,
    string? WeeklyError = null,
    DateTimeOffset? RecordedAt = null,
    string? FallbackReason = null);
