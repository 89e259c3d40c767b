namespace ClaudeUsageViewer;

/// <summary>
/// The hover popup beside the tray icon: both windows' lines, shown without taking activation and
/// without a taskbar entry. With compact set it is the base of CompactUsageForm, a small window of
/// its own. The lines are painted on the form itself, with no child controls, so every point of
/// the compact window reaches its own hit test and drags it.
/// </summary>
internal class UsagePopupForm : ThemedForm
{
    private static readonly Font Summary = new("Yu Gothic UI", 13f, FontStyle.Bold);
    private static readonly Font Reset = new("Yu Gothic UI", 9f);
    private const TextFormatFlags LineFormat = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;

    private readonly bool _compact;
    private TrayPresentation? _presentation;

    public UsagePopupForm(bool compact = false)
    {
        _compact = compact;
        Text = "Claude Usage";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = compact;
        TopMost = !compact;
        DoubleBuffered = true;
        ClientSize = new Size(272, 124);
        SetTheme(ThemeMode.System);
    }

    protected override bool ShowWithoutActivation => !_compact;

    public void SetPresentation(TrayPresentation presentation, ThemeMode theme)
    {
        // The theme is applied again only when it resolves to another palette.
        if (ResolvePalette(theme) != Palette)
        {
            SetTheme(theme);
        }
        _presentation = presentation;
        Invalidate();
    }

    public void ShowAt(Rectangle trayBounds)
    {
        Bounds = PlacePopup(Size, trayBounds, Screen.FromRectangle(trayBounds).WorkingArea);
        Show();
    }

    /// <summary>
    /// The four lines, top to bottom: five-hour summary and reset, weekly summary and reset, each in
    /// its own row inside a 14 px margin.
    /// </summary>
    private IEnumerable<(string Text, Font Font, Color Color, Rectangle Row)> Lines()
    {
        var presentation = _presentation ?? TrayPresentation.Create(null, false, false, DateTimeOffset.UtcNow);
        var width = ClientSize.Width - 28;
        yield return (presentation.FiveHourSummary, Summary, Palette.QuotaColor(presentation.FiveHourRemaining), new Rectangle(14, 8, width, 32));
        yield return (presentation.FiveHourReset, Reset, Palette.Muted, new Rectangle(14, 40, width, 22));
        yield return (presentation.WeeklySummary, Summary, Palette.Text, new Rectangle(14, 62, width, 32));
        yield return (presentation.WeeklyReset, Reset, Palette.Muted, new Rectangle(14, 94, width, 22));
    }

    /// <summary>Throws when a line's text does not fit its row.</summary>
    public void VerifyLayout()
    {
        foreach (var (text, font, _, row) in Lines())
        {
            var needed = TextRenderer.MeasureText(text, font, row.Size, LineFormat);
            if (needed.Width > row.Width || needed.Height > row.Height)
            {
                throw new InvalidOperationException($"Popup text does not fit: {text}");
            }
        }
    }

    /// <summary>
    /// Above the anchor with the right edges lined up, or below it when there is no room above, and
    /// always moved inside the work area.
    /// </summary>
    public static Rectangle PlacePopup(Size size, Rectangle anchor, Rectangle workArea)
    {
        var x = anchor.Right - size.Width;
        var y = anchor.Top - size.Height - 8;
        if (y < workArea.Top)
        {
            y = anchor.Bottom + 8;
        }
        x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - size.Width));
        y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - size.Height));
        return new Rectangle(new Point(x, y), size);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        foreach (var (text, font, color, row) in Lines())
        {
            TextRenderer.DrawText(e.Graphics, text, font, row, color, LineFormat);
        }
        using var pen = new Pen(Palette.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
