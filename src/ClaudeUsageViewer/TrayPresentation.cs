/*
 * Builds the tray icon's text from a usage snapshot: a remaining-percentage summary and a reset
 * line for the five-hour and weekly windows, plus a multi-line tooltip. A window's figures are
 * used only when the fetch has not failed, the snapshot reports no error for that window and the
 * window is fresh at the given time. Otherwise its figures fall back to placeholders.
 */
using System.Globalization;

using ClaudeUsageViewer.Core;

namespace ClaudeUsageViewer;

internal sealed record TrayPresentation(
    int? FiveHourRemaining,
    string FiveHourSummary,
    string FiveHourReset,
    string WeeklySummary,
    string WeeklyReset,
    string ToolTip)
{
    public static TrayPresentation Create(
        UsageSnapshot? snapshot,
        bool failed,
        bool demo,
        DateTimeOffset now)
    {
        // A failure, a window error, a missing window or a stale window all give null. The
        // formatters then print placeholders, and FiveHourRemaining is null.
        var fiveHour = !failed
            && snapshot?.FiveHourError is null
            && snapshot?.FiveHour?.IsFresh(now) is true
            ? snapshot.FiveHour
            : null;
        var weekly = !failed
            && snapshot?.WeeklyError is null
            && snapshot?.Weekly?.IsFresh(now) is true
            ? snapshot.Weekly
            : null;
        var prefix = demo ? "[デモ] " : "";
        var fiveHourPercent = FormatPercent(fiveHour);
        var weeklyPercent = FormatPercent(weekly);
        var fiveHourReset = FormatReset(fiveHour);
        var weeklyReset = FormatReset(weekly);
        var title = demo ? "Claude Usage Limits [DEMO]" : "Claude Usage Limits";
        // PadLeft(3) right-aligns the percentages so both lines match in width. For example, 5
        // becomes "  5" and the placeholder becomes " --".
        var toolTip =
            $"{title}\n5h: {fiveHourPercent.PadLeft(3)}% | Reset: {FormatTooltipReset(fiveHour)}\n1w: {weeklyPercent.PadLeft(3)}% | Reset: {FormatTooltipReset(weekly)}";

        return new TrayPresentation(
            fiveHour?.RemainingPercent,
            $"{prefix}5時間枠：残り {fiveHourPercent}%",
            fiveHourReset,
            $"{prefix}1週間枠：残り {weeklyPercent}%",
            weeklyReset,
            toolTip);
    }

    private static string FormatPercent(UsageWindow? window) =>
        window?.RemainingPercent.ToString(CultureInfo.InvariantCulture) ?? "--";

    private static string FormatReset(UsageWindow? window) =>
        window?.ResetsAt is { } resetsAt
            ? $"リセット：{resetsAt.ToLocalTime():MM/dd HH:mm}"
            : "リセット：不明";

    /// <summary>
    /// Uses the invariant culture. The placeholder has the same shape as a formatted date, so the
    /// tooltip keeps its layout.
    /// </summary>
    private static string FormatTooltipReset(UsageWindow? window) =>
        window?.ResetsAt is { } resetsAt
            ? resetsAt.ToLocalTime().ToString("MM/dd HH:mm", CultureInfo.InvariantCulture)
            : "--/-- --:--";
}
