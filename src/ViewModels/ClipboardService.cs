/*
 * Turns the Win32 clipboard-update notification into the static ClipboardChanged event.
 * RegisterClipboard and UnregisterClipboard add and remove a window as a clipboard format
 * listener. OnWindowMessage raises the event with a null sender for message 0x031D and marks it
 * handled.
 */
using System.Windows;
using System.Windows.Interop;
using System;
using PrisaTo.External;

namespace PrisaTo.ViewModels
{
    public class ClipboardService : Interface.IWindowMessageHandler
    {
        public static ClipboardService Instance { get; } = new ClipboardService();
        public static event EventHandler? ClipboardChanged;

        private HwndSource? _hwndSource;
        private IntPtr _windowHandle;

        // Initialize(윈도우) 메서드로 외부에서 윈도우 주입
        public void Initialize(Window window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));

            // EnsureHandle creates the handle even if the window has not been shown. The register
            // methods use their own hwnd argument, not this stored handle.
            _windowHandle = new WindowInteropHelper(window).EnsureHandle();
            _hwndSource = HwndSource.FromHwnd(_windowHandle);
        }

        public void RegisterClipboard(IntPtr hwnd)
        {
            User32.AddClipboardFormatListener(hwnd);
        }

        public void UnregisterClipboard(IntPtr hwnd)
        {
            User32.RemoveClipboardFormatListener(hwnd);
        }

        public bool OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x031D) // WM_CLIPBOARDUPDATE
            {
                ClipboardChanged?.Invoke(null, EventArgs.Empty);
                handled = true;
                return true;
            }
            return false;
        }
    }
}
