/*
 * Adds a notification area icon for a given window and routes its clicks by subclassing that
 * window. The shell sends the callback message to the window, and the subclass procedure turns a
 * left-button release into the open callback and a right-button release into a popup menu, while
 * all other messages go on to the window. Both icons are loaded once, and SetTheme swaps between
 * them with a modify call. Dispose removes the icon, then the subclass, then the icon handles, and
 * after that SetTheme and Dispose do nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VelneRo.Services;

/// <summary>
/// The notification area icon. Its messages arrive through a subclass of the main window: a left
/// click opens the window, a right click shows the Open and Quit menu. The icon follows the
/// taskbar theme: a light glyph on a dark taskbar, a dark glyph on a light one.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    /// <summary>
    /// WM_APP + 1 falls in the range applications define for themselves, so it cannot clash with a
    /// system message the main window also receives.
    /// </summary>
    private const uint CallbackMessage = 0x8000 + 1;
    private const uint WM_LBUTTONUP = 0x0202;
    private const uint WM_RBUTTONUP = 0x0205;
    private const uint NIM_ADD = 0x0;
    private const uint NIM_MODIFY = 0x1;
    private const uint NIM_DELETE = 0x2;
    private const uint NIF_MESSAGE = 0x1;
    private const uint NIF_ICON = 0x2;
    private const uint NIF_TIP = 0x4;
    private const uint MF_STRING = 0x0;
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_RETURNCMD = 0x100;
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x10;
    private const uint LR_DEFAULTSIZE = 0x40;
    /// <summary>
    /// The shell identifies the icon by this window handle and ID together, so add, modify and
    /// delete must all pass the same pair, and CreateData always does.
    /// </summary>
    private const uint IconId = 1;
    /// <summary>
    /// Identifies this subclass on the window; RemoveWindowSubclass needs the same procedure and
    /// the same ID to find it.
    /// </summary>
    private const nuint SubclassId = 1;
    /// <summary>
    /// These are the IDs that TrackPopupMenu returns; 0 is left free, because a menu that is
    /// dismissed without a choice returns 0.
    /// </summary>
    private const int OpenCommandId = 1;
    private const int QuitCommandId = 2;

    private readonly nint _windowHandle;
    private readonly string _openWindowText;
    private readonly string _quitText;
    private readonly string _tooltip;
    private readonly Action _onOpenRequested;
    private readonly Action _onExitRequested;
    private readonly SubclassProc _subclassProc;
    private readonly nint _lightTaskbarIcon;
    private readonly nint _darkTaskbarIcon;
    private bool _isDarkTheme;
    private bool _isDisposed;

    public TrayIconService(
        nint windowHandle,
        string openWindowText,
        string quitText,
        string tooltip,
        bool initialIsDarkTheme,
        Action onOpenRequested,
        Action onExitRequested)
    {
        _windowHandle = windowHandle;
        _openWindowText = openWindowText;
        _quitText = quitText;
        _tooltip = tooltip;
        _isDarkTheme = initialIsDarkTheme;
        _onOpenRequested = onOpenRequested;
        _onExitRequested = onExitRequested;
        _lightTaskbarIcon = LoadIcon("TrayIconLight.ico");
        _darkTaskbarIcon = LoadIcon("TrayIconDark.ico");

        // Kept in a field so the delegate lives as long as the subclass that calls it.
        _subclassProc = OnWindowMessage;
        // Subclassing comes before the icon is added so that the window can already handle the
        // icon's callback messages once the icon exists.
        SetWindowSubclass(_windowHandle, _subclassProc, SubclassId, 0);

        NOTIFYICONDATAW data = CreateData();
        Shell_NotifyIconW(NIM_ADD, ref data);
    }

    private delegate nint SubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);

    /// <summary>
    /// Asking for the theme that is already set sends nothing to the shell; for example, calling
    /// SetTheme(true) twice makes only one modify call.
    /// </summary>
    public void SetTheme(bool isDark)
    {
        if (_isDisposed || _isDarkTheme == isDark)
        {
            return;
        }

        _isDarkTheme = isDark;
        NOTIFYICONDATAW data = CreateData();
        Shell_NotifyIconW(NIM_MODIFY, ref data);
    }

    /// <summary>
    /// The icon is deleted before the subclass is removed, and the icon handles are destroyed last,
    /// once the shell no longer shows them.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        NOTIFYICONDATAW data = CreateData();
        Shell_NotifyIconW(NIM_DELETE, ref data);
        RemoveWindowSubclass(_windowHandle, _subclassProc, SubclassId);
        DestroyIcon(_lightTaskbarIcon);
        DestroyIcon(_darkTaskbarIcon);
    }

    /// <summary>
    /// Every shell call gets the full structure with the message, icon and tooltip flags set, so a
    /// modify also resends the tooltip and the callback message. cbSize tells the shell which
    /// layout of the structure it is given.
    /// </summary>
    private NOTIFYICONDATAW CreateData()
    {
        return new NOTIFYICONDATAW
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _windowHandle,
            uID = IconId,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = CallbackMessage,
            hIcon = _isDarkTheme ? _darkTaskbarIcon : _lightTaskbarIcon,
            szTip = _tooltip,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };
    }

    /// <summary>
    /// Runs for every message the main window receives. For the icon's callback, lParam holds the
    /// mouse message that happened over the icon. Only the two button releases are handled and
    /// return 0, so presses, moves and double clicks pass on to DefSubclassProc like every other
    /// message.
    /// </summary>
    private nint OnWindowMessage(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData)
    {
        if (uMsg == CallbackMessage)
        {
            switch ((uint)lParam)
            {
                case WM_LBUTTONUP:
                    _onOpenRequested();
                    return 0;
                case WM_RBUTTONUP:
                    ShowMenu();
                    return 0;
            }
        }

        return DefSubclassProc(hWnd, uMsg, wParam, lParam);
    }

    /// <summary>
    /// Builds a fresh menu each time and destroys it in finally, even if a callback throws. With
    /// TPM_RETURNCMD the chosen item's ID comes back as the result instead of being posted as a
    /// command message, so the callbacks run here, after the menu has closed.
    /// </summary>
    private void ShowMenu()
    {
        nint menu = CreatePopupMenu();
        try
        {
            AppendMenuW(menu, MF_STRING, OpenCommandId, _openWindowText);
            AppendMenuW(menu, MF_STRING, QuitCommandId, _quitText);
            GetCursorPos(out POINT cursor);
            // The window must be in the foreground, or the menu stays open after a click elsewhere.
            SetForegroundWindow(_windowHandle);
            int command = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, cursor.X, cursor.Y, 0, _windowHandle, 0);

            if (command == OpenCommandId)
            {
                _onOpenRequested();
            }
            else if (command == QuitCommandId)
            {
                _onExitRequested();
            }
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    private static nint LoadIcon(string fileName)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
        return LoadImageW(0, path, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
    }

    /// <summary>
    /// Laid out field by field as the shell's Unicode NOTIFYICONDATAW, with inline strings of 128,
    /// 256 and 64 characters; the single uVersion field stands in for the union of timeout and
    /// version. The order and sizes must stay as they are, because cbSize is taken from this
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIconW(uint dwMessage, ref NOTIFYICONDATAW lpData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass, nuint dwRefData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveWindowSubclass(nint hWnd, SubclassProc pfnSubclass, nuint uIdSubclass);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string lpNewItem);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint hMenu, uint uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint hIcon);
}
