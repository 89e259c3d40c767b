/*
 * Small popup window that can be dragged from any point, because every hit test is answered as
 * caption. Right clicks and keyboard menu requests open a context menu with an always-on-top
 * toggle and a close command. Caption double clicks are swallowed. VerifyInteraction sends real
 * window messages to check dragging, the menu and the toggle, and saves a picture of the menu.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ClaudeUsageViewer;

internal sealed class CompactUsageForm : UsagePopupForm
{
    /// <summary>
    /// Win32 message and hit-test codes used by WndProc and the self-check.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int WmContextMenu = 0x007B;
    private const int WmNcRButtonUp = 0x00A5;
    private const int WmNcLButtonDblClk = 0x00A3;
    private const int HtCaption = 2;

    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Starts unchecked, and its text suffix is kept in step with TopMost by the CheckedChanged
    /// handler.
    /// </summary>
    private readonly ToolStripMenuItem _alwaysOnTop = new("常に最前面で表示：OFF") { CheckOnClick = true };
    private readonly ToolStripMenuItem _close = new("閉じる");

    public CompactUsageForm() : base(true)
    {
        MinimizeBox = false;
        MaximizeBox = false;
        // CheckOnClick flips Checked, which raises this handler; it applies TopMost and then
        // rewrites the ON or OFF suffix from the result.
        _alwaysOnTop.CheckedChanged += (_, _) =>
        {
            TopMost = _alwaysOnTop.Checked;
            _alwaysOnTop.Text = "常に最前面で表示：" + (TopMost ? "ON" : "OFF");
        };
        _close.Click += (_, _) => Close();
        _menu.Items.AddRange([_alwaysOnTop, _close]);
        ContextMenuStrip = _menu;
    }

    protected override void WndProc(ref Message message)
    {
        switch (message.Msg)
        {
            // Answering caption for every point lets Windows start a drag from anywhere, which is
            // why right clicks arrive as non-client messages below.
            case WmNcHitTest:
                message.Result = new IntPtr(HtCaption);
                break;
            case WmContextMenu or WmNcRButtonUp:
                // Does nothing while the menu is already open, so the menu is not shown a second
                // time.
                if (!_menu.Visible)
                {
                    // An lParam of -1 means the menu was asked for from the keyboard with no
                    // cursor position, so the menu is centred on the window.
                    var screen = message.Msg == WmContextMenu && message.LParam == new IntPtr(-1)
                        ? PointToScreen(new Point(Width / 2, Height / 2))
                        : Cursor.Position;
                    // Show takes client coordinates, so the screen point is converted back.
                    _menu.Show(this, PointToClient(screen));
                }
                break;
            // Swallowed so a double click, which Windows treats as a caption double click here,
            // has no effect.
            case WmNcLButtonDblClk:
                break;
            default:
                base.WndProc(ref message);
                break;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Throws InvalidOperationException at the first step that fails. It needs a created handle and
    /// an existing outputDirectory, and it leaves the toggle back at OFF.
    /// </summary>
    internal void VerifyInteraction(string outputDirectory)
    {
        if (TopMost || _alwaysOnTop.Checked)
        {
            throw new InvalidOperationException("Compact window must start with topmost OFF.");
        }

        // Checks the two top corners, the left middle and the bottom-right corner.
        foreach (var point in new[] { new Point(1, 1), new Point(Width - 2, 1), new Point(10, Height / 2), new Point(Width - 2, Height - 2) })
        {
            var screen = PointToScreen(point);
            // Packs the point as WM_NCHITTEST expects, with X in the low 16 bits and Y in the high
            // bits; screen point (100, 200) gives 100 | 200 << 16 = 13107300.
            var lParam = new IntPtr(screen.X & 0xffff | screen.Y << 16);
            if (SendMessage(Handle, WmNcHitTest, IntPtr.Zero, lParam) != new IntPtr(HtCaption))
            {
                throw new InvalidOperationException("Compact window is not draggable over its entire area.");
            }
        }

        // Uses the keyboard path, so the menu opens centred on the window.
        _ = SendMessage(Handle, WmContextMenu, Handle, new IntPtr(-1));
        if (!_menu.Visible)
        {
            throw new InvalidOperationException("Compact context menu did not open.");
        }

        // Lets pending painting finish before the menu is captured.
        _menu.Update();
        using (var menuImage = new Bitmap(_menu.Width, _menu.Height))
        {
            _menu.DrawToBitmap(menuImage, new Rectangle(Point.Empty, _menu.Size));
            menuImage.Save(Path.Combine(outputDirectory, "compact-menu.png"), ImageFormat.Png);
        }
        _menu.Close();
        // Clicks twice to check ON and then OFF, which leaves the window as it started.
        _alwaysOnTop.PerformClick();
        if (!TopMost || !_alwaysOnTop.Checked || _alwaysOnTop.Text?.EndsWith("ON", StringComparison.Ordinal) != true)
        {
            throw new InvalidOperationException("Topmost ON failed.");
        }

        _alwaysOnTop.PerformClick();
        if (TopMost || _alwaysOnTop.Checked || _alwaysOnTop.Text?.EndsWith("OFF", StringComparison.Ordinal) != true)
        {
            throw new InvalidOperationException("Topmost OFF failed.");
        }
    }

    internal void VerifyCloseCommand() => _close.PerformClick();

    /// <summary>
    /// The menu is disposed here explicitly after the base form is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _menu.Dispose();
        }
    }
}
