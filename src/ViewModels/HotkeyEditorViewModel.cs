/*
 * Edits one settings hotkey in a modal dialog: the constructor splits the stored parts into four
 * modifier flags and one selected key, the view binds to those properties, and Save rebuilds a
 * plus-joined string from them. A cancelled or unchanged edit raises RequestClose with false. A
 * changed edit is registered through HotkeyManager, written into the matching AppConfig entry and
 * saved before RequestClose fires with true. The caller wires RequestClose to the window's
 * DialogResult and then reads the updated AppConfig entry.
 */
using PrisaTo.Common;
using PrisaTo.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NHotkey;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PrisaTo.ViewModels
{
    public partial class HotkeyEditorViewModel : ObservableObject
    {
        private string RegistryKey { get; }
        private Action HotkeyAction { get; }
        /// <summary>
        /// Used only by Save to spot an edit that changed nothing.
        /// </summary>
        private string OriginalHotkey { get; } // 기존 설정단축키

        // 사용자가 반환받을 값
        public string NewHotkey { get; private set; }

        [ObservableProperty] private bool _ctrl;
        [ObservableProperty] private bool _alt;
        [ObservableProperty] private bool _shift;
        [ObservableProperty] private bool _win;
        [ObservableProperty] private string _selectedKey;
        [ObservableProperty] private bool _isError;
        [ObservableProperty] private string _errorMsg;

        // ComboBox용 키 리스트 (A~Z, 0~9, F1~F12, 특수키)
        public ObservableCollection<string> KeyList { get; } = new(
            Enumerable.Range(65, 26).Select(i => ((char)i).ToString())
            .Concat(Enumerable.Range(0, 10).Select(i => i.ToString()))
            .Concat(new[] { "-", "=", "[", "]", ";", "'", ",", ".", "/", "~" })
            .Concat(Enumerable.Range(1, 12).Select(i => $"F{i}")));

        public HotkeyEditorViewModel(SettingsHotkey settings)
        {
            RegistryKey = settings.RegistryKey;
            HotkeyAction = settings.Action;
            OriginalHotkey = settings.Hotkey;

            // Each part sets its own flag, and any part that is not a modifier becomes the
            // selected key. With several such parts the last one wins, and a key missing from
            // KeyList falls back to KeyList[0], which is "A" because the list starts at character
            // code 65.
            foreach (var key in settings.HotkeyParts)
            {
                if (key.Equals("Ctrl", StringComparison.OrdinalIgnoreCase))
                    Ctrl = true;
                else if (key.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                    Alt = true;
                else if (key.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                    Shift = true;
                else if (key.Equals("Win", StringComparison.OrdinalIgnoreCase))
                    Win = true;
                else
                    SelectedKey = KeyList.Contains(key) ? key : KeyList[0];
            }
        }

        // 요청 외부(Window)로 지속적으로 값을 반환하여 Window를 닫아준다
        // 값이 정상일 경우 Window.DialogResult = true 하여 외부로 값을 전달한다.
        public event Action<bool>? RequestClose;

        [RelayCommand]
        private void Save()
        {
            var parts = new List<string>();
            if (Ctrl) parts.Add("Ctrl");
            if (Alt) parts.Add("Alt");
            if (Shift) parts.Add("Shift");
            if (Win) parts.Add("Win");
            if (!string.IsNullOrEmpty(SelectedKey)) parts.Add(SelectedKey);

            // A valid hotkey needs at least one modifier plus a key: Ctrl with K gives two parts
            // and passes, while K alone, Ctrl alone, or Ctrl with Alt and no key fails.
            if (parts.Count < 2 || string.IsNullOrEmpty(SelectedKey))
            {
                ErrorMsg = Properties.Resources.HotkeyErrorMsg;
                IsError = true;
                return;
            }

            // 단축키 만들기
            NewHotkey = string.Join("+", parts);

            // 단축키 비교 후 변경하지 않았으면 저장하지 않고 닫기
            var isEqualOld = string.Equals(OriginalHotkey, NewHotkey, StringComparison.OrdinalIgnoreCase);
            // Parts are always joined in Ctrl, Alt, Shift, Win order, so the comparison ignores
            // case but not order. A match closes with false, and nothing is registered or saved.
            if(isEqualOld)
            {
                RequestClose?.Invoke(false); 
                return;
            }

            // 변경한 경우..
            // 새로 등록
            if (HotkeyManager.RegisterHotkey(RegistryKey, NewHotkey, HotkeyAction))
            {
                // 기존 등록 해제
                HotkeyManager.UnregisterHotkey(RegistryKey);
                var settingRegistryKey = $"Settings_{RegistryKey}";
                HotkeyManager.UnregisterHotkey(settingRegistryKey);

                // 설정 단축키 재등록 및 저장
                HotkeyManager.RegisterHotkey(settingRegistryKey, NewHotkey, HotkeyAction);

                // Only the AppConfig entry with the same RegistryKey is changed, then the whole
                // list is saved. The caller copies this value back into its own list after a true
                // result.
                var targetHotkey = AppConfig.Instance.SettingsHotkeys.FirstOrDefault(h => 
                                        h.RegistryKey == RegistryKey);
                if (targetHotkey != null)
                {
                    targetHotkey.Hotkey = NewHotkey;
                    RegistryHelper.SaveSettingsHotkey(AppConfig.Instance.SettingsHotkeys);
                }
                RequestClose?.Invoke(true);
            }
            else
            {
                // Registration under RegistryKey failed, so the dialog stays open with the error
                // shown, and NewHotkey keeps the rejected value.
                ErrorMsg = Properties.Resources.HotkeyExistMsg;
                IsError = true;
            }
        }

        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke(false);
    }
}
