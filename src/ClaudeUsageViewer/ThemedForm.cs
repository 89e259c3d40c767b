using Microsoft.Win32;

namespace ClaudeUsageViewer;

/// <summary>
/// A form that paints itself and its controls with a theme palette. Controls tagged "surface" and
/// input controls take the Surface colour; everything else shows the form's background.
/// </summary>
internal class ThemedForm : Form
{
    public ThemePalette Palette { get; private set; } = ThemePalette.Light;

    public void SetTheme(ThemeMode mode)
    {
        Palette = ResolvePalette(mode);
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Apply(Controls);
        OnPaletteChanged();
        Invalidate(true);
    }

    /// <summary>Runs after the palette has been applied, for colours a form sets itself.</summary>
    protected virtual void OnPaletteChanged()
    {
    }

    /// <summary>
    /// System follows Windows' AppsUseLightTheme setting, light when it is absent.
    /// </summary>
    public static ThemePalette ResolvePalette(ThemeMode mode, Func<bool>? systemIsDark = null) => mode switch
    {
        ThemeMode.Light => ThemePalette.Light,
        ThemeMode.Dark => ThemePalette.DarkPalette,
        _ => (systemIsDark ?? SystemIsDark)() ? ThemePalette.DarkPalette : ThemePalette.Light
    };

    private static bool SystemIsDark() => Registry.GetValue(
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        "AppsUseLightTheme",
        1) is 0;

    private void Apply(Control.ControlCollection controls)
    {
        foreach (Control control in controls)
        {
            control.ForeColor = Palette.Text;
            if (control.Tag is "surface" || control is TextBoxBase or ComboBox or ThemedInputBorder)
            {
                control.BackColor = Palette.Surface;
            }
            if (control is Button button)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Palette.Surface;
                button.FlatAppearance.BorderColor = Palette.Border;
                button.FlatAppearance.MouseOverBackColor = Palette.Track;
            }
            else if (control is ComboBox combo)
            {
                combo.FlatStyle = FlatStyle.Flat;
            }
            Apply(control.Controls);
        }
    }
}
