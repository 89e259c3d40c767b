namespace ClaudeUsageViewer.Tests;

public sealed class SettingsTests : IDisposable
{
    private const string Organization = "11111111-1111-4111-8111-111111111111";
    private readonly string _path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName, "settings.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_path)!, true);

    private static T Find<T>(Control parent, string name) where T : Control =>
        (T)parent.Controls.Find(name, true).Single();

    private static Button SaveButton(Form form) => Find<Button>(form, "SaveSettings");

    [Fact]
    public void DialogSavesWhatWasEdited() => UiThread.Run(() =>
    {
        using var dialog = new SettingsForm(new AppSettings(), _path);
        dialog.Show();
        Find<TextBox>(dialog, "ClaudeProfileDirectory").Text = "/profiles/claude";
        Find<TextBox>(dialog, "OrganizationId").Text = Organization;
        Find<TextBox>(dialog, "RefreshIntervalSeconds").Text = "120";
        Find<CheckBox>(dialog, "NotifyWeeklyReset").Checked = false;
        Descendants(dialog).OfType<ThemeComboBox>().Single().SelectedIndex = 2;
        // The theme is previewed on the dialog before it is saved.
        Assert.Equal(ThemePalette.DarkPalette.Background, dialog.BackColor);
        SaveButton(dialog).PerformClick();

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        var expected = new AppSettings
        {
            ClaudeProfileDirectory = "/profiles/claude",
            OrganizationId = Organization,
            RefreshIntervalSeconds = 120,
            Theme = ThemeMode.Dark,
            NotifyWeeklyReset = false
        };
        Assert.Equal(expected, dialog.Settings);
        Assert.Equal(expected, AppSettings.Load(out var warning, _path));
        Assert.Null(warning);
    });

    [Fact]
    public void DialogRefusesInvalidInputAndKeepsTheFile() => UiThread.Run(() =>
    {
        new AppSettings { RefreshIntervalSeconds = 90 }.Save(_path);
        var saved = File.ReadAllText(_path);
        using var dialog = new SettingsForm(AppSettings.Load(out _, _path), _path);
        dialog.Show();
        var error = Descendants(dialog).OfType<Label>().Last();

        Find<TextBox>(dialog, "OrganizationId").Text = "my-organization";
        SaveButton(dialog).PerformClick();
        Assert.Contains("組織ID", error.Text);

        Find<TextBox>(dialog, "OrganizationId").Text = "";
        Find<TextBox>(dialog, "RefreshIntervalSeconds").Text = "301";
        SaveButton(dialog).PerformClick();
        Assert.Contains("更新間隔", error.Text);

        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.Equal(saved, File.ReadAllText(_path));
    });

    [Fact]
    public void LoadReplacesEachUnusableValueWithItsDefault()
    {
        AppSettings Load(string? json)
        {
            if (json is not null)
            {
                File.WriteAllText(_path, json);
            }
            var settings = AppSettings.Load(out var warning, _path);
            Assert.Equal(json is not null, warning is not null);
            return settings;
        }

        Assert.Equal(new AppSettings(), Load(null));
        Assert.Equal(new AppSettings(), Load("{ not json"));
        Assert.Equal(new AppSettings(), Load("[1, 2]"));
        Assert.Equal(
            new AppSettings { ClaudeProfileDirectory = "/kept", Theme = ThemeMode.Light },
            Load("""{"ClaudeProfileDirectory":"/kept","Theme":1,"OrganizationId":"x","RefreshIntervalSeconds":29,"NotifyFiveHourReset":"no","NotifyWeeklyReset":null}"""));
        Assert.Equal(new AppSettings { RefreshIntervalSeconds = 300 }, Load("""{"RefreshIntervalSeconds":300,"Theme":3}"""));
    }

    [Fact]
    public void DarkThemePaintsTheDetailsWindow() => UiThread.Run(() =>
    {
        using var details = new DetailsForm(false, ThemeMode.Dark);
        var palette = ThemePalette.DarkPalette;

        Assert.Equal(palette.Background, details.BackColor);
        Assert.All(Descendants(details).Where(control => control.Tag is "surface"), panel => Assert.Equal(palette.Surface, panel.BackColor));
        Assert.All(Descendants(details).OfType<Button>(), button => Assert.Equal((palette.Surface, palette.Text), (button.BackColor, button.ForeColor)));

        details.SetTheme(ThemeMode.System);
        Assert.Equal(ThemedForm.ResolvePalette(ThemeMode.System).Background, details.BackColor);
        Assert.Same(palette, ThemedForm.ResolvePalette(ThemeMode.System, () => true));
        Assert.Same(ThemePalette.Light, ThemedForm.ResolvePalette(ThemeMode.System, () => false));
    });

    internal static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}
