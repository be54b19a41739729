/*
 * The system-wide Ctrl+Alt+L. Install registers it on a message-only window of this thread, and
 * each WM_HOTKEY for it calls pressed; Dispose unregisters it and destroys the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace PingQi.Platform;

public sealed class HotKey(Action pressed) : IDisposable
{
    private const int Id = 1, WmHotKey = 0x0312;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000, KeyL = 0x4C;
    /// <summary>HWND_MESSAGE: a window that only receives messages.</summary>
    private static readonly IntPtr MessageOnly = new(-3);
    private HwndSource? source;

    public void Install()
    {
        source = new HwndSource(new HwndSourceParameters("PingQi hot key") { WindowStyle = 0, ParentWindow = MessageOnly });
        source.AddHook(OnMessage);
        RegisterHotKey(source.Handle, Id, ModControl | ModAlt | ModNoRepeat, KeyL);
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmHotKey || wParam.ToInt32() != Id) return IntPtr.Zero;
        handled = true;
        pressed();
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (source is null) return;
        UnregisterHotKey(source.Handle, Id);
        source.Dispose();
        source = null;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
