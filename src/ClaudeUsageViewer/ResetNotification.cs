namespace ClaudeUsageViewer;

/// <summary>
/// The balloon for the windows that reset in one read, one line each, for the windows whose switch
/// is on.
/// </summary>
internal sealed record ResetNotification(string Title, string Body)
{
    public static ResetNotification? Create((int? FiveHour, int? Weekly) observation, AppSettings settings, bool demo)
    {
        var lines = new List<string>();
        if (observation.FiveHour is { } fiveHour && settings.NotifyFiveHourReset)
        {
            lines.Add($"5時間枠がリセットされました。残り：{fiveHour}%");
        }
        if (observation.Weekly is { } weekly && settings.NotifyWeeklyReset)
        {
            lines.Add($"1週間枠がリセットされました。残り：{weekly}%");
        }
        return lines.Count == 0
            ? null
            : new ResetNotification(demo ? "Claude Usage Limits [DEMO]" : "Claude Usage Limits", string.Join("\n", lines));
    }
}
