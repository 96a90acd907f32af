/*
 * Wraps the Win32 and DWM calls that WPF windows use to hide from screen capture, leave the
 * taskbar, get dark or frosted frames and rounded corners, and receive global hotkeys. Each helper
 * gets the window handle through WindowInteropHelper, and all but SetDarkTitleBar create the
 * handle if it is missing. Hotkeys need RegisterShortcuts to run first: it stores the window
 * handle and hooks its message loop. After that, AddHotkey and RemoveHotkey register further IDs
 * on that window through the shared Hotkeys table.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Melrivan;

/// <summary>Win32 and DWM calls: capture exclusion, window style, backdrop, frame and global hotkeys.</summary>
internal static class Native
{
    public const uint WDA_NONE = 0;
    public const uint WDA_MONITOR = 1;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    const uint MOD_ALT = 0x1;
    const uint MOD_CONTROL = 0x2;
    const uint MOD_NOREPEAT = 0x4000;
    const int WM_HOTKEY = 0x0312;

    /// <summary>
    /// RegisterShortcuts sets this. Until then it is zero, so AddHotkey fails and RemoveHotkey only
    /// drops the table entry.
    /// </summary>
    static nint _hotkeyWindow;
    /// <summary>
    /// Maps a hotkey ID to its action. The message hook reads it for each WM_HOTKEY.
    /// </summary>
    static readonly Dictionary<int, Action> Hotkeys = new();

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool GetWindowDisplayAffinity(nint hwnd, out uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll")]
    static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>Only for a window that already has a handle.</summary>
    public static void SetDarkTitleBar(Window window, bool dark)
    {
        // Unlike EnsureHandle, Handle doesn't create a handle, so before the window has one this
        // does nothing.
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        int value = dark ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int)); } catch { }   // DWMWA_USE_IMMERSIVE_DARK_MODE
    }

    /// <summary>Keeps the window out of screenshots and recordings; falls back to a black box where exclusion isn't supported. Returns the affinity in effect.</summary>
    public static uint SetHiddenFromCapture(Window window, bool hidden)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        // If exclusion fails while hiding, this falls back to WDA_MONITOR. A failed call while
        // unhiding gets no fallback.
        if (!SetWindowDisplayAffinity(hwnd, hidden ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE) && hidden)
            SetWindowDisplayAffinity(hwnd, WDA_MONITOR);
        // The affinity is read back so callers learn which mode took effect; a failed read gives
        // WDA_NONE.
        return GetWindowDisplayAffinity(hwnd, out uint affinity) ? affinity : WDA_NONE;
    }

    public static void HidePopupFromCapture(Visual popupContent, bool hidden)
    {
        // A popup gets its own HwndSource only once it is open, so before that nothing is set.
        if (PresentationSource.FromVisual(popupContent) is HwndSource source)
            SetWindowDisplayAffinity(source.Handle, hidden ? WDA_EXCLUDEFROMCAPTURE : WDA_NONE);
    }

    /// <summary>Adds WS_EX_TOOLWINDOW and drops WS_EX_APPWINDOW, so the window stays off the taskbar and Alt+Tab.</summary>
    public static void MakeToolWindow(Window window)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        SetWindowLong(hwnd, -20, (GetWindowLong(hwnd, -20) | 0x80) & ~0x40000);
    }

    /// <summary>Acrylic backdrop on Windows 11 22H2 and later; false where it isn't available.</summary>
    public static bool MakeFrosted(Window window)
    {
        // Builds below 22621 return false, so callers can fall back.
        if (Environment.OSVersion.Version.Build < 22621) return false;
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        try
        {
            int dark = 0;
            // Dark mode is turned off before the backdrop is applied.
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
            int backdrop = 3;                                                           // DWMSBT_TRANSIENTWINDOW
            // A nonzero HRESULT means the backdrop was refused.
            if (DwmSetWindowAttribute(hwnd, 38, ref backdrop, sizeof(int)) != 0) return false;   // DWMWA_SYSTEMBACKDROP_TYPE
            var target = HwndSource.FromHwnd(hwnd)?.CompositionTarget;
            // A transparent composition background lets the system backdrop show through what WPF
            // draws.
            if (target is not null) target.BackgroundColor = Colors.Transparent;
            return true;
        }
        catch { return false; }
    }

    public static void SetDarkFrame(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        int value = dark ? 1 : 0;
        try { DwmSetWindowAttribute(hwnd, 20, ref value, sizeof(int)); } catch { }
    }

    public static void RoundCorners(Window window)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        int preference = 2;                                                             // DWMWCP_ROUND
        try { DwmSetWindowAttribute(hwnd, 33, ref preference, sizeof(int)); } catch { } // DWMWA_WINDOW_CORNER_PREFERENCE
    }

    /// <summary>Registers the fixed Ctrl+Alt shortcuts on the window; returns the ones another app already holds.</summary>
    public static List<string> RegisterShortcuts(Window window, Action answerNow, Action startStop, Action showHide, Action answerToo)
    {
        var hwnd = _hotkeyWindow = new WindowInteropHelper(window).EnsureHandle();
        // WM_HOTKEY carries the registered ID in wParam. A matching ID runs its action and marks
        // the message handled, and all other messages pass on.
        HwndSource.FromHwnd(hwnd).AddHook((nint h, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if (msg == WM_HOTKEY && Hotkeys.TryGetValue(wParam.ToInt32(), out var action))
            {
                action();
                handled = true;
            }
            return IntPtr.Zero;
        });

        var failed = new List<string>();

        void Register(int id, uint vk, string name, Action action)
        {
            // The action is stored even when registration fails, and the name of a failed shortcut
            // is reported back. MOD_NOREPEAT keeps a held key from firing again.
            Hotkeys[id] = action;
            if (!RegisterHotKey(hwnd, id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, vk)) failed.Add(name);
        }

        Register(1, 0x0D, "Ctrl+Alt+Enter", answerNow);
        Register(2, 0x4C, "Ctrl+Alt+L", startStop);
        Register(3, 0xDC, "Ctrl+Alt+\\", showHide);
        Register(4, 0x4B, "Ctrl+Alt+K", answerToo);
        return failed;
    }

    public static bool AddHotkey(int id, int mods, int vk, Action action)
    {
        if (_hotkeyWindow == IntPtr.Zero) return false;
        Hotkeys[id] = action;
        // MOD_NOREPEAT is added to the caller's modifiers, and the result is whether
        // RegisterHotKey succeeded.
        return RegisterHotKey(_hotkeyWindow, id, (uint)mods | MOD_NOREPEAT, (uint)vk);
    }

    public static void RemoveHotkey(int id)
    {
        if (_hotkeyWindow != IntPtr.Zero) UnregisterHotKey(_hotkeyWindow, id);
        Hotkeys.Remove(id);
    }
}
