using System.Drawing.Drawing2D;

namespace ClaudeUsageViewer;

/// <summary>
/// Draws the tray icon: the number in white on the colour of its band (10% or less, 20% or less,
/// other, unknown), in bold type narrowed to fit, so "100" and "--" stay legible at 16 px.
/// </summary>
internal static class IconRenderer
{
    public static Bitmap RenderBitmap(string text, int? remaining, int size)
    {
        var bitmap = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var background = new SolidBrush(ThemePalette.Light.QuotaColor(remaining)))
        {
            graphics.FillRectangle(background, 0, 0, size, size);
        }

        // The text is drawn as a path so it can be centred on its ink and narrowed: wide text such
        // as "100" is narrowed to fit instead of made smaller, so it stays tall. Each character
        // follows the ink of the one before it after a gap of 1/16 of the icon, so "--" stays two
        // dashes at 16 px.
        using var path = new GraphicsPath();
        foreach (var character in text)
        {
            var left = path.PointCount == 0 ? 0 : path.GetBounds().Right + size / 16f;
            path.AddString(character.ToString(), FontFamily.GenericSansSerif, (int)FontStyle.Bold, size * 0.8f, new PointF(left, 0), StringFormat.GenericTypographic);
        }
        var ink = path.GetBounds();
        using var placement = new Matrix();
        placement.Translate(size / 2f, size / 2f);
        placement.Scale(Math.Min(1f, (size - 2) / ink.Width), 1f);
        placement.Translate(-ink.X - ink.Width / 2, -ink.Y - ink.Height / 2);
        path.Transform(placement);
        graphics.FillPath(Brushes.White, path);
        return bitmap;
    }

    public static Icon Create(string text, int? remaining)
    {
        using var bitmap = RenderBitmap(text, remaining, SystemInformation.SmallIconSize.Width);
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
