// Stand-in for the NHotkey.Wpf package, which no registry here serves. Written from PrisaTo's
// callers: global hotkeys through user32 RegisterHotKey on a hidden message window.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace NHotkey
{
    public class HotkeyEventArgs : EventArgs
    {
    }
}

namespace NHotkey.Wpf
{
    public class HotkeyManager
    {
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_NOREPEAT = 0x4000;

        private static readonly Lazy<HotkeyManager> _current = new(() => new HotkeyManager());
        public static HotkeyManager Current => _current.Value;

        private readonly HwndSource _source;
        private readonly Dictionary<string, (int Id, EventHandler<HotkeyEventArgs> Handler)> _hotkeys = new();
        private int _nextId = 1;

        private HotkeyManager()
        {
            // A window without WS_VISIBLE receives WM_HOTKEY without ever showing.
            _source = new HwndSource(0, 0, 0, 0, 0, "HotkeyManager", IntPtr.Zero);
            _source.AddHook(WndProc);
        }

        public void AddOrReplace(string name, Key key, ModifierKeys modifiers, EventHandler<HotkeyEventArgs> handler)
        {
            Remove(name);
            int id = _nextId++;
            // WPF's ModifierKeys flags have the same values as Windows' MOD_ flags.
            if (!RegisterHotKey(_source.Handle, id, (uint)modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Hotkey {modifiers}+{key} could not be registered.");
            }
            _hotkeys[name] = (id, handler);
        }

        public void Remove(string name)
        {
            if (_hotkeys.Remove(name, out var entry))
            {
                UnregisterHotKey(_source.Handle, entry.Id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY)
            {
                // The handler is found first, because it may change the registrations itself.
                var handler = _hotkeys.Values.FirstOrDefault(h => h.Id == wParam.ToInt32()).Handler;
                if (handler != null)
                {
                    handler(this, new HotkeyEventArgs());
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
