using System.Text.Json;

namespace ClaudeUsageViewer;

internal sealed record AppSettings
{
    public string ClaudeProfileDirectory { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    public int RefreshIntervalSeconds { get; init; } = 60;
    public ThemeMode Theme { get; init; } = ThemeMode.System;
    public bool NotifyFiveHourReset { get; init; } = true;
    public bool NotifyWeeklyReset { get; init; } = true;

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ClaudeUsageViewer",
        "settings.json");

    public void Save(string? path = null)
    {
        path = Path.GetFullPath(path ?? SettingsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name beside the target keeps the later move on the same volume, and
        // two saves running at once never write to the same file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // The target is replaced only after the whole JSON has been written, so a failed write
            // leaves the previous settings file in place.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // A temporary file remains here only if writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
