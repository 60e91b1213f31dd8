/*
 * One application hotkey setting: a registry value name, a description, the action to run, and
 * hotkey text. Each time the text is assigned, the Hotkey setter re-parses it into Key and
 * Modifiers.
 */
using PrisaTo.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace PrisaTo.Models
{
    /// <summary>
    /// 애플리케이션 단축키 설정 모델
    /// </summary>
    public partial class SettingsHotkey: ObservableObject
    {
        [ObservableProperty]
        private string _registryKey = string.Empty; // 레지스트리 키
        [ObservableProperty]
        private string _description = string.Empty; // 기능에 대한 설명
        [ObservableProperty]
        private Key _key = Key.None;
        [ObservableProperty]
        private ModifierKeys _modifiers = ModifierKeys.None;
        [ObservableProperty]
        Action _action;

        public string Hotkey
        {
            get => _hotkey;
            set
            {                
                // Parsing runs on every assignment, even when the value is unchanged. Key and
                // Modifiers take the parser's output whether or not it succeeded.
                HotkeyManager.TryParseHotkey(value, out Key parsedKey, out ModifierKeys parsedModifiers);
                Key = parsedKey;
                Modifiers = parsedModifiers;
                // HotkeyParts is re-announced only when the text actually changes.
                if (SetProperty(ref _hotkey, value)) OnPropertyChanged(nameof(HotkeyParts));
            }
        }

        private string _hotkey = string.Empty;

        public SettingsHotkey(string registryKey, string description, string hotkey, Action action)
        {
            this._registryKey = registryKey;
            this._description = description;
            // Assigning through the property rather than the field makes the constructor fill Key
            // and Modifiers too.
            Hotkey = hotkey;
            this._action = action;
        }

        /// <summary>
        /// "Alt+F1" gives ["Alt", "F1"].
        /// </summary>
        public List<string> HotkeyParts => Hotkey?.Split('+').ToList() ?? new List<string>();
    }
}
