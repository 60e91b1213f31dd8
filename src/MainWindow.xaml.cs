/*
 * The main window, which lives for the whole app. Its constructor forces software rendering,
 * creates the window handle early, and registers ClipboardService with a MessageDispatcher and
 * with that handle. Closing is turned into hiding, and OnClosed undoes the registrations, empties
 * the cache folder and exits the modules.
 */
using PrisaTo.Common;
using PrisaTo.Module;
using PrisaTo.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace PrisaTo
{
    public partial class MainWindow : Window
    {
        private readonly MessageDispatcher _dispatcher = new MessageDispatcher();

        /// <summary>
        /// EnsureHandle creates the HWND without showing the window, so the clipboard service can
        /// register it even when the app starts hidden.
        /// </summary>
        public MainWindow()
        {
            // ProcessRenderMode is process-wide, so this turns off hardware rendering for every
            // window, and it is set before InitializeComponent.
            SetRenderMode(RenderMode.SoftwareOnly);
            InitializeComponent();

            var windowHelper = new WindowInteropHelper(this);
            var handle = windowHelper.EnsureHandle();

            _dispatcher.Initialize(this);
            _dispatcher.RegisterHandler(ClipboardService.Instance);
            ClipboardService.Instance.RegisterClipboard(handle);
            Loaded += MainWindow_Loaded;
            // CheckEULA runs every time the window becomes visible, not just the first time.
            IsVisibleChanged += (s, e) =>
            {

                if (IsVisible == true)
                {
                    ALUpdateModule.Instance.CheckEULA();
                }
            };

            Logger.LogInformation("MainWindow initialized.");
        }
        /// <summary>
        /// Close requests are cancelled and turned into hiding, so the window, its handle and its
        /// clipboard registration stay alive.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void SetRenderMode(RenderMode mode)
        {
            RenderOptions.ProcessRenderMode = mode;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PositionWindow();
            Activate();
            Focus();
            ClipboardView.ClipboardListBox.Focus();
        }

        private void PositionWindow()
        {
            try
            {
                WindowPositionManager.PosTopRightToMouseMonitor(this, 10, 10);
            }
            catch (Exception ex)
            {
                Logger.LogError($"윈도우 위치 설정 실패: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Favorites loading stops first, the handler is unregistered before the dispatcher is
        /// disposed, and the clipboard unregistration uses the same HWND obtained in the
        /// constructor.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            (ClipboardView.DataContext as ClipboardViewModel)?.CancelFavoritesLoading();

            _dispatcher.UnregisterHandler(ClipboardService.Instance);
            _dispatcher?.Dispose();
            ClipboardService.Instance.UnregisterClipboard(new WindowInteropHelper(this).Handle);

            CleanupCacheFiles();

            ALUpdateModule.Instance.Exit();
            ALSTSModule.Instance.Exit();
            base.OnClosed(e);
        }

        private void window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    Hide();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Deletes only files directly inside the cache folder, not subfolders. A file that fails
        /// is logged and skipped, and the logged count is of files found, not files deleted.
        /// </summary>
        private void CleanupCacheFiles()
        {
            try
            {
                var cacheFolder = PathHelper.GetCacheFolder();
                if (Directory.Exists(cacheFolder))
                {
                    var files = Directory.GetFiles(cacheFolder);
                    foreach (var file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogWarning($"Failed to delete cache file {file}: {ex.Message}");
                        }
                    }
                    Logger.LogInformation($"Cleaned up {files.Length} cache files");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to cleanup cache files: {ex.Message}", ex);
            }
        }
    }
}
