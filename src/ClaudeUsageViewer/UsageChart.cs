/*
 * Draws a horizontally scrollable stacked bar chart with one slot per day. Series stack in list
 * order, and the value axis is scaled to the largest day total. SetData replaces the data and
 * keeps the scroll position, or stays pinned to the right end if the view was already there. Every
 * scroll path goes through Offset, which clamps the value and raises Scrolled: thumb drag, track
 * paging, wheel, keys and resize. Sibling charts line up their plots by reading NeededAxisWidth
 * and assigning a shared AxisWidth. Hovering a day shows the describe callback's text as a
 * tooltip.
 */
namespace ClaudeUsageViewer;

using System.ComponentModel;
using System.Drawing.Drawing2D;

using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

internal sealed class UsageChart : Control
{
    /// <summary>
    /// One stacked layer. Values is indexed like the day list, and missing or negative entries
    /// count as zero.
    /// </summary>
    internal sealed record Series(string Name, Color Color, double[] Values);

    private IReadOnlyList<DateOnly> _days = Array.Empty<DateOnly>();
    private IReadOnlyList<Series> _series = Array.Empty<Series>();
    private Func<double, string> _axisFormat = v => v.ToString("N0");
    private Func<double, string>? _labelFormat;
    private Func<int, string>? _describe;
    private ThemePalette _palette = ThemePalette.Light;
    /// <summary>
    /// Pixels scrolled from the content's left edge. _atEnd records whether the view sits at the
    /// right end, so it can stay there when the width or data changes.
    /// </summary>
    private int _offset;
    private bool _atEnd = true;
    private readonly ToolTip _tip = new() { InitialDelay = 200, ReshowDelay = 100 };
    private int _hover = -1;
    /// <summary>
    /// Mouse X where a thumb drag began, and the offset at that moment. _dragFrom is null when no
    /// drag is in progress.
    /// </summary>
    private int? _dragFrom;
    private int _dragOffset;

    public UsageChart()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// Mono's Windows Forms has no Control.LogicalToDeviceUnits, so there the value stays as it is
    /// (96 DPI); on .NET Framework the control's own scaling applies.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) =>
        (int?)typeof(Control).GetMethod(nameof(LogicalToDeviceUnits), [typeof(int)])?.Invoke(this, [value]) ?? value;

    /// <summary>Width of one day's slot.</summary>
    private int Slot => LogicalToDeviceUnits(44);

    /// <summary>Scroll track height.</summary>
    private int ScrollHeight => LogicalToDeviceUnits(10);

    internal IReadOnlyList<Series> Data => _series;

    public void SetData(IReadOnlyList<DateOnly> days, IReadOnlyList<Series> series,
        Func<double, string> axisFormat, Func<double, string>? labelFormat, Func<int, string>? describe)
    {
        _days = days;
        _series = series;
        _axisFormat = axisFormat;
        _labelFormat = labelFormat;
        _describe = describe;
        // The setter clamps int.MaxValue down to MaxOffset; this is how the code means "scroll to
        // the end" throughout.
        Offset = _atEnd ? int.MaxValue : _offset;
        Invalidate();
    }

    public void SetPalette(ThemePalette palette)
    {
        _palette = palette;
        Invalidate();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Offset
    {
        get => _offset;
        set
        {
            // _atEnd is updated before the early return, so a call that lands on the current end
            // still pins the view. When nothing scrolls, MaxOffset is 0, so _atEnd becomes true.
            var clamped = Math.Clamp(value, 0, MaxOffset);
            _atEnd = clamped >= MaxOffset;
            if (clamped == _offset) return;
            _offset = clamped;
            Invalidate();
            Scrolled?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? Scrolled;

    /// <summary>Whole content width.</summary>
    private int ContentWidth => _days.Count * Slot;

    /// <summary>
    /// Example: 30 days at 44-pixel slots make 1320 pixels of content. With a 600-pixel plot, the
    /// offset ranges from 0 to 720. The result is 0 when the content fits, which hides the scroll
    /// bar.
    /// </summary>
    private int MaxOffset => Math.Max(0, ContentWidth - Plot.Width);
    private bool Scrollable => MaxOffset > 0;

    private double Maximum
    {
        get
        {
            var sum = 0.0;
            for (var i = 0; i < _days.Count; i++) sum = Math.Max(sum, Total(i));
            // Falls back to 1 when every total is zero, so value / max in OnPaint never divides by
            // zero.
            return sum > 0 ? sum : 1;
        }
    }

    /// <summary>Width of the fixed value column on the left, as agreed between sibling charts.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int AxisWidth
    {
        get => _axisWidth;
        set
        {
            _axisWidth = value;
            // Keep whatever edge was in view rather than jumping.
            Offset = _atEnd ? int.MaxValue : _offset;
            Invalidate();
        }
    }

    private int _axisWidth;

    /// <summary>Width the value labels need, so sibling charts can line their plots up.</summary>
    internal int NeededAxisWidth
    {
        get
        {
            // Measures the three values the axis actually labels (0, half and max), then adds a
            // 10-logical-pixel gap.
            var widest = new[] { 0.0, Maximum / 2, Maximum }.Max(v => TextRenderer.MeasureText(_axisFormat(v), Font).Width);
            return widest + LogicalToDeviceUnits(10);
        }
    }

    private double Total(int index)
    {
        var sum = 0.0;
        foreach (var series in _series)
            if (index < series.Values.Length) sum += Math.Max(0, series.Values[index]);
        return sum;
    }

    private Rectangle Plot
    {
        get
        {
            var fontH = TextRenderer.MeasureText("0", Font).Height;
            // The value column is never narrower than this chart's own labels need, even if the
            // shared AxisWidth is smaller.
            var left = Math.Max(AxisWidth, NeededAxisWidth);
            // With total labels on, this reserves a full text line above the tallest bar. Without
            // them, it reserves half a line, so the top axis label is not clipped.
            var labelHeight = _labelFormat is null ? fontH / 2 + LogicalToDeviceUnits(4) : fontH + LogicalToDeviceUnits(6);
            // Space below the plot holds the day labels, two gaps and the scroll track.
            var axisHeight = fontH + LogicalToDeviceUnits(10) + ScrollHeight + LogicalToDeviceUnits(4);
            return new Rectangle(left, labelHeight, Math.Max(1, Width - left - LogicalToDeviceUnits(8)),
                Math.Max(1, Height - labelHeight - axisHeight));
        }
    }

    private Rectangle Track
    {
        get
        {
            var plot = Plot;
            return new Rectangle(plot.Left, Height - ScrollHeight - LogicalToDeviceUnits(2), plot.Width, ScrollHeight);
        }
    }

    private Rectangle Thumb
    {
        get
        {
            var track = Track;
            // The thumb's width is the visible share of the content, with a minimum of 30 logical
            // pixels. Example: a 600-pixel track, 600-pixel plot and 1320-pixel content give a
            // width of 272. That leaves 328 pixels of travel, so offset 360 of 720 puts the thumb
            // 164 pixels in.
            var width = Math.Max(LogicalToDeviceUnits(30), track.Width * Plot.Width / Math.Max(1, ContentWidth));
            var travel = track.Width - width;
            var x = track.Left + (int)((long)travel * _offset / Math.Max(1, MaxOffset));
            return new Rectangle(x, track.Top, width, track.Height);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_days.Count == 0) return;

        var plot = Plot;
        var max = Maximum;
        // Maps a value to a pixel row: 0 is the plot bottom and max is the plot top. Values beyond
        // that range are clamped.
        int Y(double value) => plot.Bottom - (int)Math.Round(plot.Height * Math.Clamp(value / max, 0, 1));

        var slot = Slot;
        var barWidth = (int)(slot * 0.62);
        var fontH = TextRenderer.MeasureText("0", Font).Height;

        void Axis(double value)
        {
            TextRenderer.DrawText(g, _axisFormat(value), Font, new Rectangle(0, Y(value) - fontH / 2, plot.Left - LogicalToDeviceUnits(8), fontH),
                _palette.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        foreach (var v in new[] { 0.0, max / 2, max }) Axis(v);

        // Bars and labels scroll; the value column stays put.
        var clip = g.Save();
        // Clips to the plot's columns over the full height. Scrolled bars, totals and day labels
        // then stay out of the fixed value column.
        g.SetClip(new Rectangle(plot.Left, 0, plot.Width, Height));
        for (var i = 0; i < _days.Count; i++)
        {
            var x = plot.Left + i * slot - _offset;
            // Skips days whose slot lies entirely outside the visible plot.
            if (x + slot < plot.Left || x > plot.Right) continue;

            if (i == _hover)
            {
                // A translucent wash of the border colour marks the hovered day, with a lighter
                // alpha in the dark theme.
                using var hover = new SolidBrush(Color.FromArgb(_palette.Dark ? 28 : 40, _palette.Border));
                g.FillRectangle(hover, x, plot.Top, slot, plot.Height);
            }

            var barLeft = x + (slot - barWidth) / 2;
            double stack = 0;
            foreach (var series in _series)
            {
                var value = i < series.Values.Length ? Math.Max(0, series.Values[i]) : 0;
                if (value <= 0) continue;
                var top = Y(stack + value);
                // Each segment is at least 1 pixel tall, so tiny nonzero values stay visible. It
                // is drawn upward from the current stack top.
                var height = Math.Max(1, Y(stack) - top);
                using var brush = new SolidBrush(series.Color);
                g.FillRectangle(brush, barLeft, Y(stack) - height, barWidth, height);
                stack += value;
            }

            if (_labelFormat is not null)
            {
                // The label box is two slots wide and centred on this slot, so text wider than a
                // slot is not cut off.
                TextRenderer.DrawText(g, _labelFormat(stack), Font,
                    new Rectangle(x - slot / 2, Y(stack) - fontH - LogicalToDeviceUnits(2), slot * 2, fontH),
                    _palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
            }

            var day = _days[i];
            TextRenderer.DrawText(g, $"{day.Month}/{day.Day}", Font,
                new Rectangle(x - slot / 2, plot.Bottom + LogicalToDeviceUnits(6), slot * 2, fontH), _palette.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.NoPadding);
        }

        // The grid lines and scroll bar are drawn after the bars, so they paint over them.
        g.Restore(clip);

        using (var grid = new Pen(Color.FromArgb(_palette.Dark ? 110 : 130, _palette.Muted)) { DashStyle = DashStyle.Dash })
        {
            g.DrawLine(grid, plot.Left, Y(max), plot.Right, Y(max));
            g.DrawLine(grid, plot.Left, Y(max / 2), plot.Right, Y(max / 2));
        }

        using (var baseline = new Pen(_palette.Border))
            g.DrawLine(baseline, plot.Left, plot.Bottom, plot.Right, plot.Bottom);

        // The scroll bar appears only when the content is wider than the plot.
        if (!Scrollable) return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var track = new SolidBrush(_palette.Track)) FillRounded(g, track, Track);
        // The thumb turns darker while it is being dragged.
        using (var thumb = new SolidBrush(_dragFrom is null ? _palette.Border : _palette.Muted))
            FillRounded(g, thumb, Thumb);
    }

    /// <summary>Fills a rectangle with fully rounded ends.</summary>
    private static void FillRounded(Graphics g, Brush brush, Rectangle bounds)
    {
        // Both ends are semicircles whose diameter is the rectangle's height. The left arc sweeps
        // from 90 to 270 degrees and the right arc from 270 to 90.
        var d = bounds.Height;
        using var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, d, d, 90, 180);
        path.AddArc(bounds.Right - d, bounds.Top, d, d, 270, 180);
        path.CloseFigure();
        g.FillPath(brush, path);
    }

    private int IndexAt(Point point)
    {
        var plot = Plot;
        // Returns -1 left or right of the plot and below the day-label row. Anywhere above that,
        // the whole column counts as its day.
        if (point.X < plot.Left || point.X > plot.Right
            || point.Y > plot.Bottom + TextRenderer.MeasureText("0", Font).Height + LogicalToDeviceUnits(8)) return -1;
        // Adds the scroll offset to convert a screen X into a content X before dividing by the
        // slot width.
        var index = (point.X - plot.Left + _offset) / Slot;
        return index >= 0 && index < _days.Count ? index : -1;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (!Scrollable || e.Button != MouseButtons.Left) return;
        var hit = Track;
        hit.Inflate(0, LogicalToDeviceUnits(4));   // a little easier to grab than the bar itself
        if (!hit.Contains(e.Location)) return;

        var thumb = Thumb;
        if (!thumb.Contains(e.Location))
        {
            // Clicking the track outside the thumb scrolls by one plot width toward the click.
            Offset += (e.X < thumb.Left ? -1 : 1) * Plot.Width;   // page, not snap
            return;
        }

        _dragFrom = e.X;
        _dragOffset = _offset;
        // Capturing the mouse keeps move and up events coming while the pointer is outside the
        // control during a drag.
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is { } from)
        {
            var travel = Track.Width - Thumb.Width;
            // Scales pointer movement to the offset, so moving the thumb across its whole travel
            // spans the whole MaxOffset. The value is computed from the drag start each time, so
            // rounding does not build up.
            if (travel > 0) Offset = _dragOffset + (int)((long)(e.X - from) * MaxOffset / travel);
            return;
        }

        var index = IndexAt(e.Location);
        // Repaints and resets the tooltip only when the hovered day changes. A null text clears
        // the tooltip.
        if (index == _hover) return;
        _hover = index;
        Invalidate();
        _tip.SetToolTip(this, index >= 0 && _describe is not null ? _describe(index) : null);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragFrom is null) return;
        _dragFrom = null;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover < 0) return;
        _hover = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // A positive delta moves toward the start and a negative one toward the end, three days
        // per event whatever the delta's size.
        Offset -= Math.Sign(e.Delta) * Slot * 3;
    }

    /// <summary>
    /// Claiming these keys makes Windows Forms deliver them to OnKeyDown instead of using them for
    /// focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is (Keys.Left or Keys.Right or Keys.Home or Keys.End) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Left: Offset -= Slot; break;
            case Keys.Right: Offset += Slot; break;
            case Keys.Home: Offset = 0; break;
            case Keys.End: Offset = int.MaxValue; break;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Re-clamps the offset because MaxOffset depends on the plot width. A view at the right
        // end stays there.
        Offset = _atEnd ? int.MaxValue : _offset;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is created and owned by this control, so it is disposed here.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
