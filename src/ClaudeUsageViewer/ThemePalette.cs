namespace ClaudeUsageViewer;

/// <summary>
/// The colours of one theme. QuotaColor uses the tray icon's bands: 10% or less low, 20% or less
/// medium, otherwise normal, and neutral when the value is unknown.
/// </summary>
internal sealed class ThemePalette
{
    public static readonly ThemePalette Light = new(
        false,
        Color.FromArgb(247, 249, 252),
        Color.White,
        Color.FromArgb(28, 28, 28),
        Color.FromArgb(96, 100, 108),
        Color.FromArgb(208, 213, 221),
        Color.FromArgb(226, 231, 238),
        Color.FromArgb(196, 43, 28),
        Color.FromArgb(188, 104, 0),
        Color.FromArgb(16, 124, 16));

    public static readonly ThemePalette DarkPalette = new(
        true,
        Color.FromArgb(32, 32, 32),
        Color.FromArgb(45, 45, 45),
        Color.FromArgb(240, 240, 240),
        Color.FromArgb(168, 168, 168),
        Color.FromArgb(78, 78, 78),
        Color.FromArgb(62, 62, 62),
        Color.FromArgb(255, 107, 96),
        Color.FromArgb(252, 185, 0),
        Color.FromArgb(108, 203, 95));

    private readonly Color _medium;
    private readonly Color _normal;

    private ThemePalette(bool dark, Color background, Color surface, Color text, Color muted, Color border, Color track, Color red, Color medium, Color normal)
    {
        Dark = dark;
        Background = background;
        Surface = surface;
        Text = text;
        Muted = muted;
        Border = border;
        Track = track;
        Red = red;
        _medium = medium;
        _normal = normal;
    }

    public bool Dark { get; }
    public Color Background { get; }
    public Color Surface { get; }
    public Color Text { get; }
    public Color Muted { get; }
    public Color Border { get; }
    public Color Track { get; }
    public Color Red { get; }

    public Color QuotaColor(int? remaining) => remaining switch
    {
        null => Muted,
        <= 10 => Red,
        <= 20 => _medium,
        _ => _normal
    };
}
