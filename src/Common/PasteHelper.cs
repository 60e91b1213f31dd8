/*
 * Types a text phrase into the focused application by putting it on the clipboard and simulating
 * Ctrl+V with InputSimulator. The key helpers translate the WPF key types used by hotkey parsing
 * into InputSimulator codes, with NONAME meaning unsupported. CopyAndPasteHotKey releases the keys
 * of the triggering combination before pasting, and uses a flag so overlapping triggers are
 * dropped.
 */
using PrisaTo.Models;
using System.Collections.Generic;
using System.Threading;
using WindowsInput;
using WindowsInput.Native;

namespace PrisaTo.Common;

public static class PasteHelper
{
    /// <summary>
    /// Holds 0 when idle, and 1 while a paste runs and for 200 ms after it; it is set atomically by
    /// Interlocked.Exchange.
    /// </summary>
    private static int isProcessingPaste = 0;

    /// <summary>
    /// Matches a single modifier flag only; a combination such as Control|Shift falls to the
    /// default and returns NONAME, never null.
    /// </summary>
    public static VirtualKeyCode? ModifierToVirtualKeyCode(System.Windows.Input.ModifierKeys modifier)
    {
        switch (modifier)
        {
            case System.Windows.Input.ModifierKeys.Control:
                return VirtualKeyCode.CONTROL;
            case System.Windows.Input.ModifierKeys.Alt:
                return VirtualKeyCode.MENU; // Alt key is VK_MENU
            case System.Windows.Input.ModifierKeys.Shift:
                return VirtualKeyCode.SHIFT;
            case System.Windows.Input.ModifierKeys.Windows:
                return VirtualKeyCode.LWIN;
            default:
                return VirtualKeyCode.NONAME; // Use NONAME instead of null
        }
    }

    public static VirtualKeyCode KeyToVirtualKeyCode(System.Windows.Input.Key key)
    {
        if (key >= System.Windows.Input.Key.A && key <= System.Windows.Input.Key.Z)
        {
            // Relies on both enums numbering these ranges contiguously: Key.C is two past Key.A,
            // giving VK_A + 2 = VK_C.
            return (VirtualKeyCode)((int)VirtualKeyCode.VK_A + (key - System.Windows.Input.Key.A));
        }
        if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9)
        {
            return (VirtualKeyCode)((int)VirtualKeyCode.VK_0 + (key - System.Windows.Input.Key.D0));
        }
        if (key >= System.Windows.Input.Key.NumPad0 && key <= System.Windows.Input.Key.NumPad9)
        {
            return (VirtualKeyCode)((int)VirtualKeyCode.NUMPAD0 + (key - System.Windows.Input.Key.NumPad0));
        }
        if (key >= System.Windows.Input.Key.F1 && key <= System.Windows.Input.Key.F24)
        {
            return (VirtualKeyCode)((int)VirtualKeyCode.F1 + (key - System.Windows.Input.Key.F1));
        }
        switch (key)
        {
            case System.Windows.Input.Key.Return:
                return VirtualKeyCode.RETURN;
            case System.Windows.Input.Key.Escape:
                return VirtualKeyCode.ESCAPE;
            case System.Windows.Input.Key.Space:
                return VirtualKeyCode.SPACE;
            case System.Windows.Input.Key.Tab:
                return VirtualKeyCode.TAB;
            case System.Windows.Input.Key.Left:
                return VirtualKeyCode.LEFT;
            case System.Windows.Input.Key.Right:
                return VirtualKeyCode.RIGHT;
            case System.Windows.Input.Key.Up:
                return VirtualKeyCode.UP;
            case System.Windows.Input.Key.Down:
                return VirtualKeyCode.DOWN;
            case System.Windows.Input.Key.Insert:
                return VirtualKeyCode.INSERT;
            case System.Windows.Input.Key.Delete:
                return VirtualKeyCode.DELETE;
            case System.Windows.Input.Key.Home:
                return VirtualKeyCode.HOME;
            case System.Windows.Input.Key.End:
                return VirtualKeyCode.END;
            case System.Windows.Input.Key.PageUp:
                return VirtualKeyCode.PRIOR;
            case System.Windows.Input.Key.PageDown:
                return VirtualKeyCode.NEXT;
            case System.Windows.Input.Key.Back:
                return VirtualKeyCode.BACK;
            default:
                return VirtualKeyCode.NONAME; // Use NONAME instead of null
        }
    }

    /// <summary>
    /// Each set flag adds its key in the fixed order Control, Alt, Shift, Windows, with Windows
    /// mapped to the left Windows key; None gives an empty list.
    /// </summary>
    public static List<VirtualKeyCode> ModifiersToVirtualKeyCodes(System.Windows.Input.ModifierKeys modifiers)
    {
        var keyCodes = new List<VirtualKeyCode>();

        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            keyCodes.Add(VirtualKeyCode.CONTROL);
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
            keyCodes.Add(VirtualKeyCode.MENU); // Alt key is VK_MENU
        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            keyCodes.Add(VirtualKeyCode.SHIFT);

        if (modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows))
            keyCodes.Add(VirtualKeyCode.LWIN);

        return keyCodes;
    }

    public static void CopyAndPasteHotKey(string phrase, System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers)
    {
        // Exchange sets the flag and returns the old value in one step, so of two
        // near-simultaneous triggers only the first proceeds.
        if (Interlocked.Exchange(ref isProcessingPaste, 1) == 1)
        {
            Logger.LogDebug($@"Previous paste was not completed");
            return;
        }

        try
        {
            var sim = new InputSimulator();

            // Convert and get the key codes
            var virtualKey = KeyToVirtualKeyCode(key);
            var modifierKeys = ModifiersToVirtualKeyCodes(modifiers);

            // Unsupported keys return before the clipboard is touched; the finally block still
            // schedules the flag reset.
            if (virtualKey == VirtualKeyCode.NONAME)
            {
                return;
            }

            // Copy phrase to clipboard; on failure nothing is pasted, so stale content is not sent
            if (!Util.TrySetClipboard(phrase))
            {
                Logger.LogDebug($@"failed");
                return;
            }

            // Wait for the clipboard to be set
            sim.Keyboard.Sleep(50);

            // Send key up for the specified key
            sim.Keyboard.KeyUp(virtualKey);
            sim.Keyboard.Sleep(50);

            // Send key up for the modifiers
            foreach (var modifier in modifierKeys)
            {
                // The hotkey's modifiers are released so the simulated Ctrl+V is not read as, say,
                // Ctrl+Alt+V while the user still holds Alt.
                sim.Keyboard.KeyUp(modifier);
                sim.Keyboard.Sleep(50);
            }

            // Paste the content using Ctrl+V
            sim.Keyboard.Sleep(100);
            // For Ctrl+Shift+1 the waits before this keystroke total 50 + 50 + 50 + 50 + 100 = 300
            // ms, all blocking the calling thread.
            sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V);
            sim.Keyboard.Sleep(50);
        }
        finally
        {
            // 200ms 후에 다시 실행 가능하도록 비동기 처리
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Runs on every exit path, including early returns, so a skipped or failed paste
                // also reopens the gate, 200 ms later on a pool thread.
                Thread.Sleep(200);
                isProcessingPaste = 0;
            });
        }
    }

    /// <summary>
    /// Sends Ctrl+V alone, without the gate, clipboard step or key releases.
    /// </summary>
    public static void SendPasteHotKey()
    {
        var sim = new InputSimulator();
        sim.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V);
    }
}
