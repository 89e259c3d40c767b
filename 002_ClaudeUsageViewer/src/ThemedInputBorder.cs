namespace ClaudeUsageViewer;

/// <summary>
/// Hosts one borderless text box and draws its 1 px border in the form's palette: Muted while the
/// box has focus, Border otherwise.
/// </summary>
internal sealed class ThemedInputBorder : Control
{
    private readonly TextBox _editor;

    public ThemedInputBorder(TextBox editor)
    {
        _editor = editor;
        editor.BorderStyle = BorderStyle.None;
        editor.Dock = DockStyle.Fill;
        editor.GotFocus += (_, _) => Invalidate();
        editor.LostFocus += (_, _) => Invalidate();
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Padding = new Padding(8, 6, 8, 4);
        Height = editor.PreferredHeight + Padding.Vertical;
        Controls.Add(editor);
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        _editor.BackColor = BackColor;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var palette = FindForm() is ThemedForm form ? form.Palette : ThemePalette.Light;
        e.Graphics.Clear(BackColor);
        using var pen = new Pen(_editor.Focused ? palette.Muted : palette.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
