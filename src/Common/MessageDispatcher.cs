/*
 * Fans one window's Win32 messages out to registered handlers. Initialize hooks the window's
 * HwndSource, and WndProc offers each message to handlers in registration order until one returns
 * true.
 */
using PrisaTo.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;

namespace PrisaTo.Common;

public class MessageDispatcher : IDisposable
{
    private readonly List<IWindowMessageHandler> _handlers = new();
    private HwndSource? _hwndSource;

    public void Initialize(Window window)
    {
        if (window is null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        // Creates the native handle if needed, so hooking works before the window is shown.
        var windowHandle = new WindowInteropHelper(window).EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(windowHandle);
        AddHook(_hwndSource);
    }

    public void AddHook(HwndSource source)
    {
        source?.AddHook(WndProc);
    }

    public void RemoveHook(HwndSource source)
    {
        source?.RemoveHook(WndProc);
    }

    public void RegisterHandler(IWindowMessageHandler handler)
    {
        if (!_handlers.Contains(handler))
            _handlers.Add(handler);
    }

    public void UnregisterHandler(IWindowMessageHandler handler)
    {
        _handlers.Remove(handler);
    }

    /// <summary>
    /// Always returns zero; handlers set handled. Registering or unregistering from inside a
    /// handler changes the list mid-enumeration and throws.
    /// </summary>
    public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        foreach (var handler in _handlers)
        {
            if (handler.OnWindowMessage(hwnd, msg, wParam, lParam, ref handled))
                break;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // Only the Initialize source is unhooked here.
        if (_hwndSource != null)
        {
            RemoveHook(_hwndSource);
            _hwndSource = null;
        }
        _handlers.Clear();
    }
}
