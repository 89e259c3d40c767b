namespace ClaudeUsageViewer;

/// <summary>
/// The hover popup beside the tray icon: both windows' lines, shown without taking activation and
/// without a taskbar entry. With compact set it is the base of CompactUsageForm, a small window of
/// its own.
/// </summary>
internal class UsagePopupForm : ThemedForm
{
    private readonly bool _compact;
    private readonly Label _fiveHour = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _fiveHourReset = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _weekly = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _weeklyReset = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly TableLayoutPanel _layout;

    public UsagePopupForm(bool compact = false)
    {
        _compact = compact;
        Text = "Claude Usage";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = compact;
        TopMost = !compact;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Yu Gothic UI", 9f);
        ClientSize = new Size(272, 124);
        // The 1 px padding leaves the edge free for the border drawn in OnPaint.
        Padding = new Padding(1);
        _layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 8), ColumnCount = 1, RowCount = 4 };
        foreach (var (label, height, size) in new[] { (_fiveHour, 32, 13f), (_fiveHourReset, 22, 9f), (_weekly, 32, 13f), (_weeklyReset, 22, 9f) })
        {
            label.Font = new Font("Yu Gothic UI", size, size > 9f ? FontStyle.Bold : FontStyle.Regular);
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            _layout.Controls.Add(label);
        }
        Controls.Add(_layout);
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
        _fiveHour.Text = presentation.FiveHourSummary;
        _fiveHour.ForeColor = Palette.QuotaColor(presentation.FiveHourRemaining);
        _fiveHourReset.Text = presentation.FiveHourReset;
        _weekly.Text = presentation.WeeklySummary;
        _weeklyReset.Text = presentation.WeeklyReset;
    }

    protected override void OnPaletteChanged()
    {
        _fiveHourReset.ForeColor = Palette.Muted;
        _weeklyReset.ForeColor = Palette.Muted;
    }

    public void ShowAt(Rectangle trayBounds)
    {
        Bounds = PlacePopup(Size, trayBounds, Screen.FromRectangle(trayBounds).WorkingArea);
        Show();
    }

    /// <summary>Throws when a line's text does not fit its label.</summary>
    public void VerifyLayout()
    {
        _layout.PerformLayout();
        foreach (var label in new[] { _fiveHour, _fiveHourReset, _weekly, _weeklyReset })
        {
            var needed = TextRenderer.MeasureText(label.Text, label.Font);
            if (needed.Width > label.ClientSize.Width || needed.Height > label.ClientSize.Height)
            {
                throw new InvalidOperationException($"Popup text does not fit: {label.Text}");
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
        using var pen = new Pen(Palette.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
