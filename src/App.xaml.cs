/*
 * Runs the app as a single instance per user session. The first process takes a named mutex and
 * listens on a named pipe. A later process sends SHOW over that pipe and quits, and the first
 * instance answers by placing and raising its main window. Startup sets the culture, window style,
 * tray icon, hotkeys and modules in a fixed order, and OnExit tears them down. _isShuttingDown,
 * set first in OnExit, keeps pipe messages away from windows during teardown, and two handlers log
 * unhandled exceptions and show a dialog.
 */
using PrisaTo.Common;
using PrisaTo.Module;
using PrisaTo.Services;
using PrisaTo.ViewModels;
using H.NotifyIcon;
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PrisaTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Name of the mutex every instance tries to create; with no Global\ prefix it is scoped to
        /// the current user session, so instances in other sessions do not see each other.
        /// </summary>
        private const string MUTEX_NAME = "PrisaToMutex";
        /// <summary>
        /// Upper bound for a second instance's pipe connect; after 1000 ms the cancellation aborts
        /// the wait and the message counts as not sent.
        /// </summary>
        private const int PIPE_TIMEOUT_MS = 1000;

        private Mutex? _mutex;
        /// <summary>
        /// True only when this process created the mutex, which is also when the constructor grants
        /// ownership; ReleaseMutex reads it to avoid taking the mutex a second time.
        /// </summary>
        private bool _ownsMutex = false;
        private NamedPipeServerService? _serverService;
        /// <summary>
        /// Set as the first step of OnExit and checked by the pipe handler, so a late SHOW does not
        /// reach windows that are being torn down.
        /// </summary>
        private bool _isShuttingDown = false;
        /// <summary>
        /// Order matters: logging comes first so every later step can log, and the mutex check
        /// comes before the pipe, hotkeys and tray, so a second instance sets up none of them. Any
        /// exception ends startup through Shutdown.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                Logger.InitializeLogger();

                string? version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                Logger.LogInformation($"Application Start - Version : [{version}]");

                // A second instance only forwards SHOW and quits, whether or not the send worked.
                if (!TryAcquireMutex())
                {
                    if (SendMessageToExistingInstance())
                    {
                        Logger.LogInformation("Message sent to existing instance");
                    }
                    else
                    {
                        Logger.LogWarning("Failed to send message to existing instance");
                    }
                    Shutdown();
                    return;
                }

                StartPipeServer();

                // Set before any window is built, because these compatibility preferences cannot
                // be changed once they are in use.
                FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;

                // Applies to every thread that has not set its own culture, so formatting does not
                // depend on the OS settings.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ko-KR");
                CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ko-KR");

                External.Shell32.SetAppUserModelID("DrariLix.PrisaTo");

                // base.OnStartup raises the Startup event, so any attached Startup handler runs
                // here; the code below reads MainWindow, so it has to exist by this point.
                base.OnStartup(e);
                // Implicit styles keyed by typeof(Window) are not applied to subclasses such as
                // MainWindow, so this makes the app's Window style the default Style for every
                // Window type. FindResource throws if that style is missing, which ends startup
                // through the catch below.
                FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(FindResource(typeof(Window))));

                InitializeTrayIcon();

                AppConfig.Instance.RegisterAllHotkeys();

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                ALUpdateModule.Instance.Init("PrisaTo");

                ALSTSModule.Instance.Initialize("PrisaTo");

                // When started with --hide the window is not visible, so this action is skipped
                // here and runs later when a SHOW message arrives.
                if (MainWindow.IsVisible)
                {
                    ALSTSModule.Instance?.ExecuteAction("clip_beta_01");
                }

                Logger.LogInformation("Application startup completed successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Application startup failed: {ex.Message}", ex);
                Shutdown();
            }
        }

        private bool TryAcquireMutex()
        {
            try
            {
                // initiallyOwned is granted only when the mutex is newly created; an existing
                // mutex is opened without ownership, so createdNew alone decides the result.
                _mutex = new Mutex(true, MUTEX_NAME, out bool createdNew);
                _ownsMutex = createdNew;

                if (createdNew)
                {
                    Logger.LogInformation("Mutex acquired successfully");
                    return true;
                }
                else
                {
                    Logger.LogInformation("Another instance is already running");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // A failure to create the mutex is treated like another instance running, so this
                // process forwards SHOW and exits.
                Logger.LogError($"Failed to acquire mutex: {ex.Message}", ex);
                return false;
            }
        }

        private bool SendMessageToExistingInstance()
        {
            try
            {
                // The pipe is write-only from this side.
                using var pipeClient = new NamedPipeClientStream(".", NamedPipeServerService.PipeName, PipeDirection.Out);
                using var cancellationTokenSource = new CancellationTokenSource(PIPE_TIMEOUT_MS);

                // Wait() rethrows a timeout or a connect failure as an AggregateException, which
                // the catch below logs before returning false.
                pipeClient.ConnectAsync(cancellationTokenSource.Token).Wait();
                using var writer = new StreamWriter(pipeClient)
                {
                    AutoFlush = true
                };

                // AutoFlush pushes the line through the pipe at once. It is sent upper-case, and
                // the receiver lower-cases before comparing, so SHOW matches.
                writer.WriteLine("SHOW");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to send message to existing instance: {ex.Message}");
                return false;
            }
        }

        private void StartPipeServer()
        {
            try
            {
                // The handler is attached before Start, so a message arriving right after the
                // server starts already has a subscriber.
                _serverService = new NamedPipeServerService();
                _serverService.MessageReceived += OnPipeMessageReceived;
                _serverService.Start();
                Logger.LogInformation("pipe server started successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to start pipe server: {ex.Message}", ex);
                // Rethrown so OnStartup's catch shuts the app down rather than running without the
                // single-instance channel.
                throw;
            }
        }

        private void OnPipeMessageReceived(object? sender, string message)
        {
            if (_isShuttingDown)
            {
                return;
            }

            try
            {
                // Any message other than show, in any letter case, is ignored.
                if (message.ToLower() == "show")
                {
                    // Window members belong to the UI thread, so the work is marshalled there;
                    // Invoke blocks the calling thread until it finishes.
                    Dispatcher.Invoke(() =>
                    {
                        if (MainWindow == null)
                        {
                            return;
                        }

                        WindowPositionManager.PosTopRightToMouseMonitor(MainWindow, 10, 10);
                        MainWindow.Show();
                        MainWindow.Activate();
                        // Toggling Topmost on and off lifts the window above others once and then
                        // restores normal z-order.
                        MainWindow.Topmost = true;
                        MainWindow.Topmost = false;
                        MainWindow.Focus();

                        ALSTSModule.Instance?.ExecuteAction("clip_beta_01");
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to handle pipe message: {ex.Message}", ex);
            }
        }

        private void InitializeTrayIcon()
        {
            try
            {
                // Both keys must exist in the application resources with these types; otherwise
                // the cast or lookup throws, the catch logs it, and startup goes on without a tray
                // icon.
                var trayVM = (TrayIconViewModel)Resources["TrayVM"];
                var trayIcon = (TaskbarIcon)Resources["TrayIcon"];

                trayVM.TrayIcon = trayIcon;
                // A TaskbarIcon kept in resources is never loaded into a tree, so it appears only
                // when created here.
                trayIcon.ForceCreate(false);
                // On right-button release, the icon's context menu is opened with Absolute
                // placement. When no menu is set, the click does nothing.
                trayVM.TrayIcon.TrayRightMouseUp += (s, args) =>
                {
                    var ctrl = trayVM.TrayIcon.ContextMenu;
                    if (ctrl == null)
                    {
                        return;
                    }

                    ctrl.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
                    ctrl.IsOpen = true;
                };

                Logger.LogInformation("Tray icon initialized successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to initialize tray icon: {ex.Message}", ex);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Set before anything else so pipe messages arriving during teardown are dropped.
            _isShuttingDown = true;

            try
            {
                Logger.LogInformation("Application shutdown started");

                // Hotkeys are released and settings saved before the pipe, tray and mutex go away.
                // An exception at any step skips every step after it, including the log flush.
                AppConfig.Instance.UnregisterAllHotkeys();
                AppConfig.Instance.SaveSettings();

                CleanupPipeServer();

                CleanupTrayIcon();

                ReleaseMutex();

                Logger.LogInformation("Application shutdown completed");
                // Drains the async log buffer; nothing logged after this reaches the file.
                Logger.CloseAndFlush();

                base.OnExit(e);
            }
            catch (Exception)
            {
            }
        }

        private void CleanupPipeServer()
        {
            if (_serverService != null)
            {
                try
                {
                    // Unsubscribed first so no message reaches OnPipeMessageReceived while the
                    // server is disposing.
                    _serverService.MessageReceived -= OnPipeMessageReceived;
                    // The returned task is discarded, so the catches below only see exceptions
                    // raised before DisposeAsync first yields, and the field is cleared right
                    // away.
                    _ = _serverService.DisposeAsync();
                }
                catch (OperationCanceledException)
                {
                    Logger.LogInformation("Pipe server cancellation completed");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to dispose pipe server: {ex.Message}", ex);
                }
                finally
                {
                    _serverService = null;
                }
            }
        }

        private void CleanupTrayIcon()
        {
            try
            {
                var trayVM = (TrayIconViewModel)Resources["TrayVM"];
                if (trayVM?.TrayIcon != null)
                {
                    trayVM.TrayIcon.Dispose();
                    trayVM.TrayIcon = null;
                    Logger.LogInformation("Tray icon disposed successfully");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to dispose tray icon: {ex.Message}", ex);
            }
        }

        private void ReleaseMutex()
        {
            if (_mutex == null)
            {
                return;
            }

            try
            {
                bool mutexWasOwned = false;
                try
                {
                    // OnExit runs on the UI thread, the same thread that created the mutex with
                    // ownership. The mutex is reentrant, so WaitOne(0) is only tried when it is not
                    // already owned; otherwise it would raise the count to two for one release.
                    mutexWasOwned = _ownsMutex || _mutex.WaitOne(0);

                    if (mutexWasOwned)
                    {
                        _mutex.ReleaseMutex();
                        Logger.LogInformation("Mutex released successfully");
                    }
                    else
                    {
                        Logger.LogInformation("Mutex was not owned by this thread");
                    }
                }
                catch (ApplicationException ex) when (ex.Message.Contains("unsynchronized"))
                {
                    Logger.LogInformation("Mutex was already released or not owned");
                }
                catch (ObjectDisposedException)
                {
                    Logger.LogInformation("Mutex was already disposed");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Mutex 해제 중 예상치 못한 오류: {ex.Message}");
            }
            finally
            {
                try
                {
                    // Runs whatever happened above, and clearing the field makes a repeat call
                    // return at the null check.
                    _mutex.Dispose();
                    _mutex = null;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Mutex Dispose 중 오류: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Setting Handled in finally keeps the dispatcher running even if the dialog itself
        /// throws; only an explicit false from ShowConfirm shuts the app down.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Logger.LogError("Dispatcher unhandled exception", e.Exception);
            try
            {
                if (MessageDialog.ShowConfirm("알클립", "처리되지 않은 오류가 발생했습니다.\n프로그램을 계속 실행하시겠습니까?", $"오류 내용: {e.Exception.Message}", "확인", "종료") == false)
                {
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error while displaying error dialog", ex);
            }
            finally
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Covers exceptions outside the dispatcher. This event cannot stop the process from
        /// terminating, so it only logs and shows a dialog; an ExceptionObject that is not an
        /// Exception is ignored.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                Logger.LogError("Current domain unhandled exception", ex);
                try
                {
                    // The title comes from resources and may be null, while the button text falls
                    // back to Ok.
                    MessageDialog.Show(TryFindResource("PrisaTo") as string, "치명적인 오류가 발생했습니다.\n", $"오류 내용: {ex.Message}", TryFindResource("Ok") as string ?? "Ok");
                }
                catch
                {
                    // Ignored
                }
            }
        }

        /// <summary>
        /// Arguments are matched case-insensitively, and unknown ones are ignored. --uninstall
        /// turns auto-run off and returns at once without creating a window; --hide creates the
        /// window but keeps it hidden and off the taskbar.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool isSilentMode = false;

            foreach (string arg in e.Args)
            {
                switch (arg.ToLower())
                {
                    case "--hide":
                        isSilentMode = true;
                        break;
                    case "--uninstall":
                        // The toggle goes off too, or OnExit's SaveSettings would write the
                        // startup entry back.
                        foreach (var toggle in AppConfig.Instance.SettingsToggles)
                        {
                            if (toggle.RegistryKey == "AutoRunOnStartup")
                            {
                                toggle.IsEnabled = false;
                            }
                        }
                        RegistryHelper.SetAutoRunOnStartup(false);
                        Application.Current.Shutdown();
                        return;
                }
            }

            // The window is built even in silent mode, so its constructor's clipboard registration
            // is active while it stays hidden.
            MainWindow = new MainWindow();
            if (isSilentMode)
            {
                MainWindow.ShowInTaskbar = false;
                MainWindow.Hide();
                return;
            }

            MainWindow.Show();
        }
    }
}
