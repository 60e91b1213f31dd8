/*
 * Drives the settings window: the constructor copies the phrase hotkeys, settings hotkeys and
 * toggles out of AppConfig.Instance into observable collections that the view edits. SaveSettings
 * rejects duplicate hotkeys; otherwise it copies the collections back into AppConfig, re-registers
 * the hotkeys, saves and closes. ShowEditorWindow opens the single-hotkey editor, which writes to
 * AppConfig itself, and then refreshes the local entry from AppConfig.
 */
using PrisaTo.Common;
using PrisaTo.Models;
using PrisaTo.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PrisaTo.ViewModels
{
    public partial class SettingsViewModel : ObservableObject
    {
        private readonly System.Windows.Window _owner;

        [ObservableProperty]
        private int _historyCount = 0;

        // 자주사용하는 문구 단축키
        [ObservableProperty]
        private ObservableCollection<PhraseHotkey> _frequentPhrases = [];

        // 설정 단축키
        [ObservableProperty]
        private ObservableCollection<SettingsHotkey> _settingsHotkeys = [];

        // 설정 토글
        [ObservableProperty]
        private ObservableCollection<SettingsToggle> _settingsToggles = [];

        public event Action? RequestClose;

        public SettingsViewModel(Window window)
        {
            _owner = window;
            LoadSettings();
        }

        /// <summary>
        /// Each entry is rebuilt as a new object, so edits in this window leave AppConfig untouched
        /// until SaveSettings copies them back.
        /// </summary>
        private void LoadSettings()
        {
            FrequentPhrases = new(AppConfig.Instance.FrequentPhrases
                .Select(x => new PhraseHotkey(x.RegPhrase, x.RegHotkey, x.PhraseData, x.HotkeyData)));
            SettingsHotkeys = new(AppConfig.Instance.SettingsHotkeys
                .Select(x => new SettingsHotkey(x.RegistryKey, x.Description, x.Hotkey, x.Action)));
            SettingsToggles = new(AppConfig.Instance.SettingsToggles
                .Select(x => new SettingsToggle(x.RegistryKey, x.Description, x.IsEnabled)));
            HistoryCount = AppConfig.Instance.HistoryCount;
            Logger.LogInformation("[Settings] Load settings");
        }

        [RelayCommand]
        private void Close() => RequestClose?.Invoke();

        // 설정 저장
        [RelayCommand]
        private void SaveSettings()
        {
            // Two entries on one hotkey would leave one of them silently dead, so nothing is saved.
            if (HotkeyManager.DuplicateHotkey(FrequentPhrases, SettingsHotkeys, out var duplicateHotkeys))
            {
                // Lists each clashing hotkey on its own line and returns before anything is copied
                // or registered.
                MessageDialog.Show(Properties.Resources.PrisaTo, Properties.Resources.HotkeyDuplicateMsg, string.Join("\n", duplicateHotkeys), Properties.Resources.Ok, _owner);
                return;
            }

            try
            {
                // 자주 사용하는 문구
                AppConfig.Instance.FrequentPhrases = new(FrequentPhrases
                    .Select(x => new PhraseHotkey(x.RegPhrase, x.RegHotkey, x.PhraseData, x.HotkeyData)));

                // 설정 단축키도 복사해서 저장
                AppConfig.Instance.SettingsHotkeys = new(SettingsHotkeys
                    .Select(x => new SettingsHotkey(x.RegistryKey, x.Description, x.Hotkey, x.Action)));

                // 설정 토글도 복사해서 저장
                AppConfig.Instance.SettingsToggles = new(SettingsToggles
                    .Select(x => new SettingsToggle(x.RegistryKey, x.Description, x.IsEnabled)));

                AppConfig.Instance.RegisterAllHotkeys(); // 저장 후 단축키 재등록
                AppConfig.Instance.SaveSettings();

                MessageDialog.Show(Properties.Resources.PrisaTo, Properties.Resources.SaveCompleteMsg, "", Properties.Resources.Ok, _owner);
                Close();
            }
            catch (Exception ex)
            {
                // The exception text is shown as the sub-message. AppConfig may already hold the
                // copied lists at this point, since the copies are made before registration and
                // saving.
                MessageDialog.Show(Properties.Resources.PrisaTo, Properties.Resources.ErrorOccurred, ex.Message, Properties.Resources.Ok, _owner);
                Close(); // 오류가 있어나도 무조건 종료
            }
        }

        // 빠른 문구 추가
        [RelayCommand]
        private void AddPhrase()
        {
            // A new phrase starts with all four fields empty, for the user to fill in.
            FrequentPhrases?.Add(new(string.Empty, string.Empty, string.Empty, string.Empty));
        }

        // 빠른 문구 삭제
        [RelayCommand]
        private void RemovePhrase(PhraseHotkey phrase)
        {
            FrequentPhrases?.Remove(phrase);
        }

        // 단축키 설정 팝업 창
        [RelayCommand]
        private void ShowEditorWindow(SettingsHotkey hotkey)
        {
            var vm = new HotkeyEditorViewModel(hotkey);

            // The dialog is owned by whichever window is active, and Owner stays null if none is.
            var currentWindow = Application.Current.Windows
                    .OfType<Window>().FirstOrDefault(x => x.IsActive);
            var editorWindow = new HotkeyEditorWindow()
            {
                Owner = currentWindow,
                DataContext = vm
            };

            // Setting DialogResult ends ShowDialog with that value, so a true raised by Save
            // becomes the true checked below.
            vm.RequestClose += (result) =>
            {
                editorWindow.DialogResult = result;
                editorWindow.Close();
            };

            if (editorWindow.ShowDialog() == true)
            {
                // Window.DialogResult = true이면 갱신해준다.
                var appSettings = AppConfig.Instance.SettingsHotkeys
                            .FirstOrDefault(x => x.RegistryKey == hotkey.RegistryKey);

                // Save in the editor already wrote the new hotkey into AppConfig, so only the
                // local copy's Hotkey is refreshed from it, and other unsaved edits in this window
                // are kept.
                var settingKey = SettingsHotkeys
                            .FirstOrDefault(x => x.RegistryKey == hotkey.RegistryKey);
                if (appSettings != null && settingKey != null)
                    settingKey.Hotkey = appSettings.Hotkey;
            }
        }
    }
}
