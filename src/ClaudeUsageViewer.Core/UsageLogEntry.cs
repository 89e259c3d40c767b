namespace ClaudeUsageViewer.Core;

/// <summary>
/// Message-level usage record recovered from local logs.
/// </summary>
/// <param name="Key">Stable message/request key, or a source-local fallback.</param>
/// <param name="Timestamp">UTC timestamp of the message.</param>
/// <param name="Model">Raw model name from logs.</param>
/// <param name="InputTokens">Fresh input tokens.</param>
/// <param name="CacheWrite5mTokens">Ephemeral 5-minute cache-write tokens.</param>
/// <param name="CacheWrite1hTokens">One-hour cache-write tokens.</param>
/// <param name="CacheReadTokens">Cache-read tokens.</param>
/// <param name="OutputTokens">Output tokens.</param>
/// <param name="Fast">Whether the usage was served by the fast path.</param>
public sealed record UsageLogEntry(
    string Key,
    DateTimeOffset Timestamp,
    string Model,
    long InputTokens,
    long CacheWrite5mTokens,
    long CacheWrite1hTokens,
    long CacheReadTokens,
    long OutputTokens,
    bool Fast = false,
    bool UsOnly = false)
{
    /// <summary>
    /// Derived rather than stored, so the total always matches its two parts and never goes stale;
    /// for example, 1,200 five-minute plus 300 one-hour tokens gives 1,500. Code that needs
    /// per-tier figures must read the parts.
    /// </summary>
    public long CacheWriteTokens => CacheWrite5mTokens + CacheWrite1hTokens;
}
