using System.Globalization;
using System.Net;
using System.Text.Json;

namespace ClaudeUsageViewer.Core;

/// <summary>
/// What the usage sources share: the usage JSON that claude.ai, api.anthropic.com and the Claude
/// desktop record all use, and the GET that fetches it.
/// </summary>
internal static class UsageApi
{
    /// <summary>The address in <paramref name="variable"/>, else the public one.</summary>
    internal static string BaseUrl(string variable, string publicUrl) =>
        (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } configured ? configured : publicUrl).TrimEnd('/');

    /// <summary>
    /// Sends the request and reads its usage. 401 and 403 mean the login is not accepted, and no
    /// connection at all is something the user can check too.
    /// </summary>
    internal static async Task<UsageSnapshot> GetAsync(
        HttpClient client,
        HttpRequestMessage request,
        string source,
        string loginMessage,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new UsageUnavailableException("Claudeのサーバーに接続できません。ネットワーク接続を確認してください。");
        }

        using (response)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UsageUnavailableException(loginMessage);
            }
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var now = DateTimeOffset.UtcNow;
            return Parse(document.RootElement, source, now, now);
        }
    }

    /// <summary>
    /// Reads "five_hour" and "seven_day"; a window that is null or missing gets its own error.
    /// </summary>
    internal static UsageSnapshot Parse(
        JsonElement root,
        string source,
        DateTimeOffset observedAt,
        DateTimeOffset fetchedAt,
        DateTimeOffset? recordedAt = null)
    {
        var fiveHour = Window(root, "five_hour", observedAt);
        var weekly = Window(root, "seven_day", observedAt);
        return new UsageSnapshot(
            source,
            fiveHour,
            weekly,
            fetchedAt,
            fiveHour is null ? "このアカウントから5時間枠が返されませんでした。" : null,
            weekly is null ? "このアカウントから1週間枠が返されませんでした。" : null,
            recordedAt);
    }

    private static UsageWindow? Window(JsonElement root, string name, DateTimeOffset observedAt) =>
        root.TryGetProperty(name, out var window)
        && window.ValueKind == JsonValueKind.Object
        && window.TryGetProperty("utilization", out var utilization)
        && utilization.ValueKind == JsonValueKind.Number
            ? new UsageWindow(
                (int)Math.Round(utilization.GetDouble()),
                Text(window, "resets_at") is { } resetsAt ? DateTimeOffset.Parse(resetsAt, CultureInfo.InvariantCulture) : null,
                observedAt)
            : null;

    /// <summary>The lines of a file that its app may be appending to while it is read.</summary>
    internal static IEnumerable<string> SharedLines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    internal static string? Text(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
