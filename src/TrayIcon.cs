/*
 * Shows a notification-area icon through a hidden, zero-size popup HwndSource that receives all of
 * its messages. The constructor creates and hooks that window, loads an icon, adds the tray entry
 * and registers Ctrl+Alt+V. The public Action properties are still null at that point. WndProc
 * reads them at dispatch time, so handlers set after construction still take effect. It routes
 * icon clicks, the hotkey and Explorer's TaskbarCreated broadcast. Dispose undoes the steps in
 * reverse: it unregisters the hotkey, deletes the icon only if it was added, then destroys the
 * window.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Orate.UI;

namespace Orate;

/// <summary>
/// The tray icon (notification area): opens Home on left-click, a menu on
/// right-click, pastes the last dictation when its hotkey fires, and revives
/// itself when Explorer restarts (TaskbarCreated). Win32 rather than a
/// reference: WPF has no first-party tray, and a hidden window taking one
/// message source is the whole implementation.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = 0x8001;   // WM_APP + 1
    /// <summary>
    /// The same id is used to register the hotkey, to match it in WM_HOTKEY's wParam, and to
    /// unregister it.
    /// </summary>
    private const int PasteHotkeyId = 1;
    private readonly HwndSource _window;
    private readonly nint _icon;
    /// <summary>
    /// Records whether the last NIM_ADD succeeded, so Dispose deletes only an icon the shell
    /// actually holds.
    /// </summary>
    private bool _added;

    public Action? OnOpen { get; set; }
    public Action? OnAddWords { get; set; }
    public Action? OnPasteLast { get; set; }
    public Action? OnCheckForUpdates { get; set; }
    public Action? OnQuit { get; set; }

    public TrayIcon()
    {
        _window = new HwndSource(new HwndSourceParameters("Orate tray")
        {
            Width = 0,
            Height = 0,
            WindowStyle = unchecked((int)0x80000000)   // WS_POPUP, never shown
        });
        _window.AddHook(WndProc);

        // The app's own icon at small size, else the stock one.
        const uint imageIcon = 1;
        var size = GetSystemMetrics(49);   // SM_CXSMICON
        // Loads resource 32512 from the exe's own module; if the exe has no such icon the call
        // returns zero and the stock system icon is used instead.
        _icon = LoadImage(GetModuleHandle(null), 32512 /* IDI_APPLICATION */,
                          imageIcon, size, size, 0);
        if (_icon == nint.Zero) _icon = LoadIcon(nint.Zero, 32512);

        Add();
        // MOD_NOREPEAT makes a held chord fire once, not once per auto-repeat.
        if (!RegisterHotKey(_window.Handle, PasteHotkeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, 0x56 /* V */))
            Log.Error("app", "Ctrl+Alt+V is taken by another app; paste-last is only in the tray menu.");
    }

    public void Dispose()
    {
        // Runs even when registration failed; that call simply has no hotkey to remove.
        UnregisterHotKey(_window.Handle, PasteHotkeyId);
        if (_added)
        {
            var data = Data();
            Shell_NotifyIcon(NIM_DELETE, ref data);
        }
        _window.Dispose();
    }

    // --- Shell_NotifyIcon -------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        /// <summary>
        /// Set from Marshal.SizeOf so the shell can tell which layout it was given; the field order
        /// and fixed string lengths must match the Win32 struct.
        /// </summary>
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    private const uint NIM_ADD = 0, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, nint name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// A field initializer runs before the constructor body, so this id is known before the hook
    /// sees its first message.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");

    /// <summary>
    /// The shell identifies the icon by hWnd plus uID, so NIM_DELETE in Dispose matches the icon
    /// that Add created.
    /// </summary>
    private NOTIFYICONDATA Data() => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
        hWnd = _window.Handle,
        uID = 1,
        uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
        uCallbackMessage = CallbackMessage,
        hIcon = _icon,
        szTip = "Orate",
    };

    private void Add()
    {
        var data = Data();
        // Also re-run after an Explorer restart, when this result replaces the earlier one.
        _added = Shell_NotifyIcon(NIM_ADD, ref data);
    }

    // --- messages ---------------------------------------------------------

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == CallbackMessage)
        {
            // Without a NIM_SETVERSION call, lParam carries the mouse message itself; other
            // events, such as mouse moves, match no case.
            switch ((int)lParam)
            {
                case 0x0202:   // WM_LBUTTONUP
                    OnOpen?.Invoke();
                    break;
                case 0x0205:   // WM_RBUTTONUP
                    ShowMenu();
                    break;
            }
            // Every callback message is marked handled, including the ones that match no case.
            handled = true;
        }
        else if (message == 0x0312 && (int)wParam == PasteHotkeyId)   // WM_HOTKEY
        {
            OnPasteLast?.Invoke();
            handled = true;
        }
        else if (message == _taskbarCreated)   // Explorer restarted
            Add();
        return 0;
    }

    private void ShowMenu()
    {
        SetForegroundWindow(_window.Handle);   // or the menu won't dismiss
        // Each entry takes the handler's value at the moment the menu is built; a null handler is
        // passed as it is.
        Ui.ShowMenu(null,
        [
            new Ui.MenuEntry("Home", OnOpen),
            new Ui.MenuEntry("Add more words", OnAddWords),
            new Ui.MenuEntry("Paste last dictation (Ctrl+Alt+V)", OnPasteLast),
            Ui.MenuEntry.Separator,
            new Ui.MenuEntry("Check for updates…", OnCheckForUpdates),
            Ui.MenuEntry.Separator,
            new Ui.MenuEntry("Quit", OnQuit),
        ], PlacementMode.Bottom);
    }
}
