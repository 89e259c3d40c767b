using System.Text.Json;

namespace ClaudeUsageViewer.Core;

/// <summary>
/// The Claude desktop app's own record of the usage it last saw, usage-history.jsonl in its
/// profile: the newest line for the organization (any when none is set).
/// </summary>
public sealed class ClaudeUsageHistorySource(string profile, string organizationId) : IUsageSource
{
    public Task<UsageSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(ClaudeWebUsageSource.ProfileDirectory(profile), "usage-history.jsonl");
        UsageSnapshot? newest = null;
        if (File.Exists(path))
        {
            foreach (var line in UsageApi.SharedLines(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    var recordedAt = root.GetProperty("recorded_at").GetDateTimeOffset();
                    if ((organizationId.Length == 0
                            || string.Equals(UsageApi.Text(root, "organization_id"), organizationId, StringComparison.OrdinalIgnoreCase))
                        && !(newest?.RecordedAt >= recordedAt))
                    {
                        newest = UsageApi.Parse(root, "usage-history", recordedAt, DateTimeOffset.UtcNow, recordedAt);
                    }
                }
                catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
                {
                    // A line that is not a record is skipped.
                }
            }
        }
        return Task.FromResult(newest ?? throw new UsageUnavailableException("Claudeデスクトップに利用状況の記録がありません。"));
    }

    public ValueTask DisposeAsync() => default;
}
