using System.Runtime.InteropServices;

namespace ClaudeUsageViewer;

/// <summary>
/// The notification area icon, registered with the shell through Shell_NotifyIconW with
/// NOTIFYICON_VERSION_4, so the shell reports hovering (NIN_POPUPOPEN, NIN_POPUPCLOSE) for the rich
/// popup. The shell's callbacks arrive in a hidden NativeWindow.
/// </summary>
internal sealed class NativeTrayIcon : IDisposable
{
    private const int NimAdd = 0;
    private const int NimModify = 1;
    private const int NimDelete = 2;
    private const int NimSetVersion = 4;
    private const int NifMessage = 0x01;
    private const int NifIcon = 0x02;
    private const int NifTip = 0x04;
    private const int NifInfo = 0x10;
    private const int NiifInfo = 0x01;
    private const int NotifyIconVersion4 = 4;
    private const int CallbackMessage = 0x8000 + 1;
    internal const int NinPopupOpen = 0x406;
    internal const int NinPopupClose = 0x407;
    internal const int WmLButtonUp = 0x202;
    internal const int WmContextMenu = 0x7B;

    private readonly CallbackWindow _window;
    private readonly uint _id;
    private Icon? _icon;
    private string _text = "";
    private bool _visible;

    public NativeTrayIcon(bool demo, bool verification)
    {
        // Demo and verification runs have their own ids, so they never replace a normal icon.
        _id = verification ? 3u : demo ? 2u : 1u;
        _window = new CallbackWindow(this);
    }

    public event EventHandler? PopupOpening;
    public event EventHandler? PopupClosing;
    public event MouseEventHandler? MouseClick;

    public ContextMenuStrip? ContextMenuStrip { get; set; }

    public bool Registered { get; private set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            Update();
        }
    }

    public Icon? Icon
    {
        get => _icon;
        set
        {
            _icon = value;
            Update();
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            // The presentation sets the same text every second; the shell hears only a change.
            if (value == _text)
            {
                return;
            }
            _text = value;
            Update();
        }
    }

    /// <summary>
    /// Adds the icon once it is visible and has an image, modifies it while registered, and deletes
    /// it when hidden, so the shell never keeps an entry without an image.
    /// </summary>
    private void Update()
    {
        var data = Data(NifMessage | NifIcon | NifTip);
        if (_visible && _icon is not null)
        {
            if (Registered)
            {
                Shell_NotifyIconW(NimModify, ref data);
            }
            else if (Registered = Shell_NotifyIconW(NimAdd, ref data))
            {
                data.Version = NotifyIconVersion4;
                Shell_NotifyIconW(NimSetVersion, ref data);
            }
        }
        else if (!_visible && Registered)
        {
            Shell_NotifyIconW(NimDelete, ref data);
            Registered = false;
        }
    }

    /// <summary>The icon's rectangle on screen, or the cursor when the shell cannot tell.</summary>
    public Rectangle GetBounds()
    {
        var identifier = new NotifyIconIdentifier
        {
            Size = Marshal.SizeOf<NotifyIconIdentifier>(),
            Window = _window.Handle,
            Id = _id
        };
        return Registered && Shell_NotifyIconGetRect(ref identifier, out var rect) == 0
            ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
            : new Rectangle(Cursor.Position, Size.Empty);
    }

    /// <summary>Shows a balloon; true when the shell accepted it.</summary>
    public bool ShowNotification(string title, string body)
    {
        if (!Registered)
        {
            return false;
        }
        var data = Data(NifInfo);
        data.InfoTitle = title;
        data.Info = body;
        data.InfoFlags = NiifInfo;
        return Shell_NotifyIconW(NimModify, ref data);
    }

    /// <summary>Handles one notification code exactly as the shell's callback does.</summary>
    public void DispatchNotification(int code)
    {
        switch (code)
        {
            case NinPopupOpen:
                PopupOpening?.Invoke(this, EventArgs.Empty);
                break;
            case NinPopupClose:
                PopupClosing?.Invoke(this, EventArgs.Empty);
                break;
            case WmLButtonUp:
                MouseClick?.Invoke(this, new MouseEventArgs(MouseButtons.Left, 1, Cursor.Position.X, Cursor.Position.Y, 0));
                break;
            case WmContextMenu:
                ContextMenuStrip?.Show(Cursor.Position);
                break;
        }
    }

    public void Dispose()
    {
        Visible = false;
        try
        {
            _window.DestroyHandle();
        }
        catch (InvalidCastException)
        {
            // Mono's X11 driver takes every window it destroys for a control's and fails on a bare
            // NativeWindow; the hidden window then stays until the process ends.
        }
    }

    private NotifyIconData Data(int flags) => new()
    {
        Size = Marshal.SizeOf<NotifyIconData>(),
        Window = _window.Handle,
        Id = _id,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = _icon?.Handle ?? IntPtr.Zero,
        // The shell keeps at most 127 characters; the marshaller cuts longer text.
        Tip = _text
    };

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(int message, ref NotifyIconData data);

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out NativeRect iconLocation);

    /// <summary>NOTIFYICONDATAW.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int Size;
        public IntPtr Window;
        public uint Id;
        public int Flags;
        public int CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public int State;
        public int StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public int Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public int InfoFlags;
        public Guid GuidItem;
        public IntPtr BalloonIcon;
    }

    /// <summary>NOTIFYICONIDENTIFIER.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NotifyIconIdentifier
    {
        public int Size;
        public IntPtr Window;
        public uint Id;
        public Guid GuidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>Receives the shell's callback message; its low word is the notification code.</summary>
    private sealed class CallbackWindow : NativeWindow
    {
        private readonly NativeTrayIcon _owner;

        public CallbackWindow(NativeTrayIcon owner)
        {
            _owner = owner;
            CreateHandle(new CreateParams { Caption = "Claude Usage Viewer tray" });
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == CallbackMessage)
            {
                _owner.DispatchNotification((int)((long)message.LParam & 0xFFFF));
            }
            else
            {
                base.WndProc(ref message);
            }
        }
    }
}
