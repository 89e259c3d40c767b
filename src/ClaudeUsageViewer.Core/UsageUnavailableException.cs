namespace ClaudeUsageViewer.Core;

/// <summary>
/// Usage cannot be read for a reason the user can act on; the message is shown as is.
/// </summary>
public sealed class UsageUnavailableException(string message) : Exception(message);
