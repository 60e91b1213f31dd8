/*
 * Holds one saved phrase and its hotkey, plus the registry value names for each. The hotkey text
 * is parsed into Key and Modifiers once, at construction.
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
    /// 자주 쓰는 문구 
    /// </summary>
    public partial class PhraseHotkey : ObservableObject
    {
        [ObservableProperty]
        private string _regPhrase = string.Empty;
        [ObservableProperty]
        private string _regHotkey = string.Empty;
        [ObservableProperty]
        private string _phraseData = string.Empty; // message
        [ObservableProperty]
        private string _hotkeyData = string.Empty; // key+modifier
        [ObservableProperty]
        private Key _key = Key.None;
        [ObservableProperty]
        private ModifierKeys _modifiers = ModifierKeys.None;

        public PhraseHotkey(string regKeyPhrase, string regKeyHotkey, string phrase, string hotkey)
        {
            this._regPhrase = regKeyPhrase;
            this._regHotkey = regKeyHotkey;
            this._phraseData = phrase;
            this._hotkeyData = hotkey;
            // The backing fields are written directly, so no change notifications fire. The parse
            // result is discarded, and later changes to HotkeyData do not re-parse.
            HotkeyManager.TryParseHotkey(_hotkeyData, out _key, out _modifiers);
        }

        /// <summary>
        /// "Ctrl+Shift+V" gives ["Ctrl", "Shift", "V"], and an empty string gives one empty
        /// element.
        /// </summary>
        public List<string> HotkeyParts => HotkeyData?.Split('+').ToList() ?? new List<string>();
    }
}
