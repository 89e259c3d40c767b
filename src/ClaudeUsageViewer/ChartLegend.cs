namespace ClaudeUsageViewer;

using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;

/// <summary>A single shared series key, shown once for every chart above it.</summary>
internal sealed class ChartLegend : Control
{
    /// <summary>
    /// Items are drawn left to right in order with no wrapping. Any that run past the width are
    /// clipped.
    /// </summary>
    private IReadOnlyList<(string Name, Color Color)> _items = Array.Empty<(string, Color)>();
    private ThemePalette _palette = ThemePalette.Light;

    public ChartLegend()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// Mono's Windows Forms has no Control.LogicalToDeviceUnits, so there the value stays as it is
    /// (96 DPI); on .NET Framework the control's own scaling applies.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) =>
        (int?)typeof(Control).GetMethod(nameof(LogicalToDeviceUnits), [typeof(int)])?.Invoke(this, [value]) ?? value;

    /// <summary>
    /// Items and palette are set together so the legend repaints once.
    /// </summary>
    public void SetItems(IReadOnlyList<(string Name, Color Color)> items, ThemePalette palette)
    {
        _items = items;
        _palette = palette;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(BackColor);
        var x = 0;
        var swatch = LogicalToDeviceUnits(10);
        foreach (var (name, color) in _items)
        {
            using (var brush = new SolidBrush(color))
                e.Graphics.FillRectangle(brush, x, (Height - swatch) / 2, swatch, swatch);
            x += swatch + LogicalToDeviceUnits(6);
            var textWidth = TextRenderer.MeasureText(name, Font).Width;
            // The rectangle is exactly the measured text width, with NoPadding, so the name is not
            // cut. A 16 px gap then separates it from the next swatch.
            TextRenderer.DrawText(e.Graphics, name, Font, new Rectangle(x, 0, textWidth, Height),
                _palette.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += textWidth + LogicalToDeviceUnits(16);
        }
    }
}
