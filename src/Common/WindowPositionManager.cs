using PrisaTo.External;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace PrisaTo.Common;

/// <summary>
/// Places windows on the monitor under the mouse or below the text caret. Screen positions come in
/// device pixels and are turned into WPF units with the window's DPI.
/// </summary>
public static class WindowPositionManager
{
    public static void PosTopRightToMouseMonitor(Window window, double offsetX = 10, double offsetY = 10)
    {
        User32.GetCursorPos(out var cursor);
        var workArea = GetWorkArea(cursor);
        var dpi = VisualTreeHelper.GetDpi(window);

        window.Left = workArea.Right / dpi.DpiScaleX - GetWidth(window) - offsetX;
        window.Top = workArea.Top / dpi.DpiScaleY + offsetY;
    }

    /// <summary>
    /// Just below the caret of the foreground window, or at the mouse pointer when no caret is
    /// found, kept inside that monitor's work area.
    /// </summary>
    public static void PositionAtCaretSmart(Window window)
    {
        var info = new User32.GUITHREADINFO { cbSize = Marshal.SizeOf<User32.GUITHREADINFO>() };
        uint threadId = User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), out _);

        User32.POINT point;
        if (User32.GetGUIThreadInfo(threadId, ref info) && info.hwndCaret != IntPtr.Zero)
        {
            point = new User32.POINT { X = info.rcCaret.Left, Y = info.rcCaret.Bottom };
            User32.ClientToScreen(info.hwndCaret, ref point);
        }
        else
        {
            User32.GetCursorPos(out point);
        }

        var workArea = GetWorkArea(point);
        var dpi = VisualTreeHelper.GetDpi(window);
        double left = point.X / dpi.DpiScaleX;
        double top = point.Y / dpi.DpiScaleY;
        double right = workArea.Right / dpi.DpiScaleX;
        double bottom = workArea.Bottom / dpi.DpiScaleY;

        window.Left = Math.Max(workArea.Left / dpi.DpiScaleX, Math.Min(left, right - GetWidth(window)));
        window.Top = Math.Max(workArea.Top / dpi.DpiScaleY, Math.Min(top, bottom - GetHeight(window)));
    }

    private static User32.RECT GetWorkArea(User32.POINT point)
    {
        var monitor = User32.MonitorFromPoint(point, User32.MONITOR_DEFAULTTONEAREST);
        var info = new User32.MONITORINFO { cbSize = Marshal.SizeOf<User32.MONITORINFO>() };
        if (!User32.GetMonitorInfo(monitor, ref info))
        {
            throw new InvalidOperationException("GetMonitorInfo failed.");
        }
        return info.rcWork;
    }

    // A window never shown has no ActualWidth yet, so its set size is used instead.
    private static double GetWidth(Window window) => window.ActualWidth > 0 ? window.ActualWidth : (double.IsNaN(window.Width) ? 0 : window.Width);

    private static double GetHeight(Window window) => window.ActualHeight > 0 ? window.ActualHeight : (double.IsNaN(window.Height) ? 0 : window.Height);
}
