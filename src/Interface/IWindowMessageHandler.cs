using System;

namespace PrisaTo.Interface
{
    /// <summary>
    /// A handler that MessageDispatcher calls for each window message; returning true stops the
    /// handlers after it.
    /// </summary>
    public interface IWindowMessageHandler
    {
        bool OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);
    }
}
