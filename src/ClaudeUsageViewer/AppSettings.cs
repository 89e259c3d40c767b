/*
 * Holds the user's settings as an immutable record that is kept as indented JSON under the local
 * application data folder. Load reads each property on its own, so one bad value falls back to its
 * default while the rest are kept. A missing file gives the defaults, and a broken file gives the
 * defaults with a warning for the caller to show. Save writes a temporary file and then moves it
 * over the settings file. The two static validators set the ranges that Load accepts.
 */
using System.Text.Json;

namespace ClaudeUsageViewer;

internal sealed record AppSettings
{
    public string ClaudeProfileDirectory { get; init; } = "";
    public string OrganizationId { get; init; } = "";
    /// <summary>
    /// Load accepts this only in the 30 to 300 second range that IsValidInterval checks.
    /// </summary>
    public int RefreshIntervalSeconds { get; init; } = 60;
    /// <summary>
    /// Written and read as the enum's integer value, because Load accepts only numbers that name a
    /// ThemeMode member.
    /// </summary>
    public ThemeMode Theme { get; init; } = ThemeMode.System;
    public bool NotifyFiveHourReset { get; init; } = true;
    public bool NotifyWeeklyReset { get; init; } = true;

    /// <summary>
    /// Worked out again on every access, so Load and Save with no path both use the same file.
    /// </summary>
    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ClaudeUsageViewer",
        "settings.json");

    /// <summary>Empty (any organization) or a GUID.</summary>
    public static bool IsValidOrganizationId(string value) => value.Length == 0 || Guid.TryParse(value, out _);

    /// <summary>
    /// Both ends are inclusive: 30 and 300 pass, while 29 and 301 fail.
    /// </summary>
    public static bool IsValidInterval(int seconds) => seconds is >= 30 and <= 300;

    /// <summary>
    /// A missing file gives the defaults silently. Unreadable JSON gives the defaults, and each
    /// value that cannot be used gives its own default; both set <paramref name="warning"/>.
    /// </summary>
    public static AppSettings Load(out string? warning, string? path = null)
    {
        warning = null;
        path ??= SettingsPath;
        var defaults = new AppSettings();
        if (!File.Exists(path))
        {
            return defaults;
        }

        try
        {
            // The parsed document is disposed when the try block ends.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A root that is valid JSON but not an object, such as an array, is sent to the catch
            // below, so every value falls back to its default.
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException();
            }

            // Set by the Read local function that captures it; it stays true once any value is
            // rejected.
            var invalid = false;
            // A value that is present but unusable is replaced by its default and noted.
            T Read<T>(string name, T fallback, Func<JsonElement, bool> valid, Func<JsonElement, T> value)
            {
                // Property names must match the property names exactly, as Save writes them; an
                // absent property takes its default without a warning.
                if (!root.TryGetProperty(name, out var element))
                {
                    return fallback;
                }
                var usable = valid(element);
                invalid |= !usable;
                return usable ? value(element) : fallback;
            }
            // TryGetInt32 rejects fractions such as 60.5 and numbers outside the int range, so
            // they count as invalid and GetInt32 never throws on them.
            bool IsInteger(JsonElement element) => element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out _);
            bool IsBoolean(JsonElement element) => element.ValueKind is JsonValueKind.True or JsonValueKind.False;
            var settings = new AppSettings
            {
                ClaudeProfileDirectory = Read(nameof(ClaudeProfileDirectory), defaults.ClaudeProfileDirectory,
                    element => element.ValueKind == JsonValueKind.String, element => element.GetString()!),
                OrganizationId = Read(nameof(OrganizationId), defaults.OrganizationId,
                    element => element.ValueKind == JsonValueKind.String && IsValidOrganizationId(element.GetString()!), element => element.GetString()!),
                RefreshIntervalSeconds = Read(nameof(RefreshIntervalSeconds), defaults.RefreshIntervalSeconds,
                    element => IsInteger(element) && IsValidInterval(element.GetInt32()), element => element.GetInt32()),
                Theme = Read(nameof(Theme), defaults.Theme,
                    element => IsInteger(element) && Enum.IsDefined(typeof(ThemeMode), element.GetInt32()), element => (ThemeMode)element.GetInt32()),
                NotifyFiveHourReset = Read(nameof(NotifyFiveHourReset), defaults.NotifyFiveHourReset, IsBoolean, element => element.GetBoolean()),
                NotifyWeeklyReset = Read(nameof(NotifyWeeklyReset), defaults.NotifyWeeklyReset, IsBoolean, element => element.GetBoolean())
            };
            // Set only when a property was present but unusable; absent properties alone give no
            // warning.
            if (invalid)
            {
                warning = "設定ファイルに使えない値があったため、その項目は既定値を使用しています。";
            }
            return settings;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            warning = "設定ファイルを読み込めないため、既定の設定を使用しています。";
            return defaults;
        }
    }

    public void Save(string? path = null)
    {
        // Making the path absolute means GetDirectoryName returns a real folder even for a bare
        // file name, so CreateDirectory gets a directory it can create.
        path = Path.GetFullPath(path ?? SettingsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix keeps the temporary file in the target folder and separate from any
        // other save.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // The settings file is replaced only after the full content has been written.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a good move the temporary file no longer exists; this only removes leftovers
            // when the write or the move throws, and the exception still propagates.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
