/*
 * Holds the application's settings in a lazily created singleton. The private constructor fills
 * the phrase hotkeys, settings hotkeys and toggles with defaults, then hands those same
 * collections to RegistryHelper to load stored values. SaveSettings writes the collections back
 * and applies the AutoRunOnStartup toggle. RegisterAllHotkeys and UnregisterAllHotkeys pass the
 * collections to HotkeyManager. Loading, saving and hotkey errors are logged, not thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PrisaTo.Common;
using PrisaTo.Models;
using PrisaTo.Module;
using PrisaTo.Properties;

namespace PrisaTo.ViewModels
{
    /// <summary>
    /// 앱 전체 구성 상태 및 환경설정 ViewModel (싱글톤)
    /// </summary>
    public partial class AppConfig : ObservableObject
    {
        // 싱글톤 Lazy 인스턴스
        private static readonly Lazy<AppConfig> _instance = new(() => new AppConfig());
        /// <summary>
        /// The first access runs the constructor and therefore the registry load. Lazy's default
        /// thread-safe mode builds at most one instance.
        /// </summary>
        public static AppConfig Instance => _instance.Value;
        /// <summary>
        /// Looked up in the application resources on every access, not cached.
        /// </summary>
        public static TrayIconViewModel TrayIconViewModel => (TrayIconViewModel)Application.Current.Resources["TrayVM"];
        
        // 빠른 입력 문구, 단축키 리스트
        [ObservableProperty]
        private ObservableCollection<PhraseHotkey> frequentPhrases = new();

        // 설정 단축키 리스트
        [ObservableProperty]
        private ObservableCollection<SettingsHotkey> settingsHotkeys = new();

        // 설정 토글 리스트 (자동 실행 설정)
        [ObservableProperty]
        private ObservableCollection<SettingsToggle> settingsToggles = new();

        /// <summary>
        /// LoadSetting sets this to 50 after loading. SaveSettings writes it under
        /// APP_REGISTRY_CONFIG.
        /// </summary>
        [ObservableProperty]
        private int historyCount = 50;

        /// <summary>
        /// Set to 10 at load and not written by SaveSettings.
        /// </summary>
        [ObservableProperty]
        private int favoritesCount = 10;

        /// <summary>
        /// Unlike the collections, this value is written to the registry as soon as
        /// SetLastTrayBalloonDate is called, not in SaveSettings.
        /// </summary>
        private string _lastTrayBalloonDate;
        
        // 기본 생성자: 레지스트리에서 초기화
        private AppConfig()
        {
            // LoadSetting catches its own errors, so the constructor never fails because of the
            // registry.
            LoadSetting();
            Logger.LogInformation("[Config] Load config");
        }

        public string GetLastTrayBalloonDate() => _lastTrayBalloonDate;

        public void SetLastTrayBalloonDate(string date)
        {
            _lastTrayBalloonDate = date;
            RegistryHelper.SetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_PATH, "LastTrayBalloonDate", _lastTrayBalloonDate);
        }


        /// <summary>
        /// 설정값을 레지스트리에서 로드
        /// </summary>
        private void LoadSetting()
        {
            try
            {
                // If this read throws, the default steps are skipped and the three collections
                // stay empty.
                _lastTrayBalloonDate = RegistryHelper.GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_PATH, "LastTrayBalloonDate");

                // 기본값을 먼저 설정
                SetDefaultFrequentPhrases();
                // Defaults are added first, so each Load call receives the already filled
                // collection rather than a new one.
                SetDefaultSettingsHotkeys();
                SetDefaultSettingsToggles();

                RegistryHelper.LoadFrequentPhrases(FrequentPhrases ??= new());
                RegistryHelper.LoadSettingsHotkey(SettingsHotkeys ??= new());
                RegistryHelper.LoadSettingsToggle(SettingsToggles ??= new());
                HistoryCount = 50;
                FavoritesCount = 10;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to load settings: {ex.Message}");
            }
        }

        /// <summary>
        /// 설정값을 레지스트리에 저장
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                RegistryHelper.SetRegIntFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, "HistoryCount", HistoryCount);
                RegistryHelper.SaveFrequentPhrases(FrequentPhrases ??= new());
                RegistryHelper.SaveSettingsHotkey(SettingsHotkeys ??= new());
                RegistryHelper.SaveSettingsToggle(SettingsToggles ??= new());
                // A toggle that is enabled gives SetAutoRunOnStartup(true, "--hide"). A missing
                // toggle or a null value gives false.
                bool? autoRun = SettingsToggles?.FirstOrDefault(x => x.RegistryKey == "AutoRunOnStartup")?.IsEnabled;
                RegistryHelper.SetAutoRunOnStartup(autoRun ?? false, "--hide");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to save settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Clear followed by Add keeps the same collection instance, so bindings to it stay
        /// attached. The three slots start with empty text on Shift+F1 to Shift+F3.
        /// </summary>
        private void SetDefaultFrequentPhrases()
        {
            (FrequentPhrases ??= new()).Clear();
            FrequentPhrases.Add(new PhraseHotkey("FrequentPhraseText1", "FrequentPhraseHotkey1", "", "Shift+F1"));
            FrequentPhrases.Add(new PhraseHotkey("FrequentPhraseText2", "FrequentPhraseHotkey2", "", "Shift+F2"));
            FrequentPhrases.Add(new PhraseHotkey("FrequentPhraseText3", "FrequentPhraseHotkey3", "", "Shift+F3"));
        }
        private void SetDefaultSettingsHotkeys()
        {
            (SettingsHotkeys ??= new()).Clear();
            // The action is built now and stored with the hotkey.
            SettingsHotkeys.Add(new SettingsHotkey("ShowPopupHotkey", Resources.ShowPopupHotkey, "Ctrl+Shift+E", CreateSettingsHotkeyAction("ShowPopupHotkey")));
        }
        private void SetDefaultSettingsToggles()
        {
            (SettingsToggles ??= new()).Clear();
            SettingsToggles.Add(new SettingsToggle("AutoRunOnStartup", Resources.AutoRunOnStartup));
        }

        /// <summary>
        /// 모든 단축키 등록
        /// </summary>
        public void RegisterAllHotkeys()
        {
            // Both registrations share one try, so if phrase registration throws, settings hotkeys
            // are not registered.
            try
            {
                // 자주 사용하는 문구 단축키 등록
                if (FrequentPhrases != null)
                {
                    HotkeyManager.RegisterFrequentPhraseHotkeys(FrequentPhrases);
                }

                // 설정창 단축키 등록
                if (SettingsHotkeys != null)
                {
                    HotkeyManager.RegisterSettingsHotkeys(SettingsHotkeys);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[AppConfig] Error registering hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// 모든 단축키 해제
        /// </summary>
        public void UnregisterAllHotkeys()
        {
            // As in registration, a throw in the first step skips the second.
            try
            {
                // 자주 사용하는 문구 단축키 해제
                if (FrequentPhrases != null)
                {
                    HotkeyManager.UnregisterFrequentPhraseHotkeys();
                }

                // 설정창 단축키 해제
                if (SettingsHotkeys != null)
                {
                    HotkeyManager.UnregisterSettingsHotkeys();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[AppConfig] Error unregistering hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// 설정 단축키 액션 생성
        /// </summary>
        /// <param name="settingRegKey">단축키 레지스트리 키</param>
        private static Action CreateSettingsHotkeyAction(string settingRegKey)
        {
            // Unknown keys return this no-op, so their hotkey does nothing when pressed.
            Action action = () => { };

            try
            {
                if (settingRegKey == "ShowPopupHotkey")
                {
                    // MainWindow is looked up when the hotkey fires, not when the action is built.
                    // If it is not a MainWindow, the action does nothing.
                    action = () =>
                    {
                        var win = Application.Current.MainWindow;
                        if (win is MainWindow mainWindowInstance)
                        {
                            // The window work is queued to the UI thread, and the action returns
                            // before it runs.
                            Application.Current.Dispatcher.BeginInvoke(() =>
                            {
                                Logger.LogDebug("open window");
                                // This early return also skips the ExecuteAction call at the end.
                                if (mainWindowInstance.IsVisible && mainWindowInstance.IsActive)
                                {
                                    return; // 이미 보이고 활성화되어 있음
                                }
                                else
                                {
                                    if (mainWindowInstance.IsVisible)
                                    {
                                        try
                                        {
                                            // The fallback only moves the window; it does not call
                                            // Activate.
                                            WindowPositionManager.PositionAtCaretSmart(mainWindowInstance);
                                            mainWindowInstance.Activate();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.LogError("failed to adjust window position : " + ex.Message);
                                            WindowPositionManager.PosTopRightToMouseMonitor(mainWindowInstance);
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // 항상 먼저 캐럿 위치 기준으로 시도
                                            WindowPositionManager.PositionAtCaretSmart(mainWindowInstance);
                                            // Positioning happens before Show so the window
                                            // appears at its target place. If Show fails, the
                                            // catch moves the window and shows it again.
                                            mainWindowInstance.Show();
                                            mainWindowInstance.Activate();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.LogError("창 표시 실패: " + ex.Message);
                                            WindowPositionManager.PosTopRightToMouseMonitor(mainWindowInstance);
                                            mainWindowInstance.Show();
                                            mainWindowInstance.Activate();
                                        }
                                    }
                                }
                                // ALSTS 로깅
                                ALSTSModule.Instance?.ExecuteAction("clip_beta_01");
                            });
                        }
                    };
                }
                else
                {
                    Logger.LogWarning($"[{settingRegKey}] Unknown settings hotkey action: {settingRegKey}");
                }
            }
            catch (Exception ex)
            {
                // Only guards building the action; exceptions raised while it runs are not caught
                // here.
                Logger.LogError($"[{settingRegKey}] Failed to execute settings hotkey action: {ex.Message}");
            }

            return action;
        }
    }
}
