namespace ClaudeUsageViewer.Core;

/// <summary>
/// Daily usage from local logs, with the models that had no known price.
/// </summary>
public sealed record UsageLogReport(IReadOnlyList<DailyUsage> Days, IReadOnlyList<string> UnpricedModels);
