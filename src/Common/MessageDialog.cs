/*
 * Wraps the app's modal MessageWindow, defaulting its owner to the application's main window.
 */
using System;
using System.Windows;
using PrisaTo.Properties;
using PrisaTo.Windows;

namespace PrisaTo.Common;

public static class MessageDialog
{
    /// <summary>
    /// Any exception while building or showing the dialog is logged and swallowed, so callers get
    /// no signal of failure.
    /// </summary>
    public static void Show(string title, string message, string subMessage = "",
        string okText = "확인", Window? owner = null)
    {
        try
        {
            title ??= Resources.PrisaTo;
            var dialog = new MessageWindow(title, message, subMessage, okText)
            {
                Owner = owner ?? Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Logger.LogError("[MessageDialog] Error showing message dialog", ex);
        }
    }

    /// <summary>
    /// Unlike Show, exceptions propagate and a null title is passed through; a dialog closed
    /// without a result counts as false, so the result is never null.
    /// </summary>
    public static bool? ShowConfirm(string title, string message, string subMessage = "",
        string okText = "확인", string cancelText = "취소", Window? owner = null)
    {
        var dialog = new MessageWindow(title, message, subMessage, okText, cancelText)
        {
            Owner = owner ?? Application.Current?.MainWindow
        };
        return dialog.ShowDialog() ?? false;
    }
}
