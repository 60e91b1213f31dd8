using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using PrisaTo.Common;
using System;
using System.Windows;

namespace PrisaTo.ViewModels
{
    /// <summary>
    /// The tray icon's view model, kept in App.xaml as "TrayVM"; App.InitializeTrayIcon hands it
    /// the icon.
    /// </summary>
    public partial class TrayIconViewModel : ObservableObject
    {
        [ObservableProperty]
        private TaskbarIcon? _trayIcon;

        public void ShowBalloonTip(string title, string message)
        {
            try
            {
                TrayIcon?.ShowNotification(title, message);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to show tray notification: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Shows the main window as the pipe's "SHOW" message does.
        /// </summary>
        [RelayCommand]
        private void ShowWindow()
        {
            var window = Application.Current.MainWindow;
            if (window == null)
            {
                return;
            }

            try
            {
                WindowPositionManager.PosTopRightToMouseMonitor(window, 10, 10);
            }
            catch (Exception ex)
            {
                Logger.LogError($"윈도우 위치 설정 실패: {ex.Message}", ex);
            }
            window.Show();
            window.Activate();
        }

        [RelayCommand]
        private void Exit() => Application.Current.Shutdown();
    }
}
