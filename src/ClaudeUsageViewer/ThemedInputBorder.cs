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
        editor.GotFocus += (_, _) => Invalidate();
        editor.LostFocus += (_, _) => Invalidate();
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Height = editor.PreferredHeight + 10;
        Controls.Add(editor);
    }

    /// <summary>The box is centred with an 8 px inset, leaving the edges to the border.</summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        _editor.SetBounds(8, (Height - _editor.Height) / 2, Width - 16, _editor.Height);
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
