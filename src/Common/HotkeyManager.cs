/*
 * Registers system-wide shortcuts through NHotkey under caller-chosen names. It keeps its own
 * table from name to parsed combination, which it uses to refuse a combination already held by
 * another name and to remove hotkeys by name prefix. Text such as "Ctrl+Shift+F5" is parsed by
 * TryParseHotkey into a WPF Key and ModifierKeys. Phrase hotkeys are named "FrequentPhrase_" plus
 * RegPhrase and paste their text through PasteHelper; settings hotkeys are named "Settings_" plus
 * RegistryKey and run the setting's Action. Each bulk registration first clears its own prefix, so
 * a second call replaces the first set.
 */
using PrisaTo.Models;
using AuthenticodeExaminer;
using NHotkey;
using NHotkey.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace PrisaTo.Common;

public static class HotkeyManager
{
    /// <summary>
    /// Every combination this class registered, by name; duplicate checks read only this table, not
    /// combinations held by other programs.
    /// </summary>
    private static readonly Dictionary<string, (Key Key, ModifierKeys Modifiers)> _registeredHotkeys = new();
    private static readonly Dictionary<string, Action> _hotkeyActions = new();

    /// <summary>
    /// Returns true only when the text parses, no other name holds the combination and the library
    /// accepts it; failures are logged, never thrown.
    /// </summary>
    public static bool RegisterHotkey(string name, string hotkeyString, Action action)
    {
        try
        {
            if (string.IsNullOrEmpty(hotkeyString))
            {
                Logger.LogWarning($"[HotkeyManager] Hotkey string is empty for {name}");
                return false;
            }

            // 이미 등록된 핫키가 있으면 제거
            if (_registeredHotkeys.ContainsKey(name))
            {
                // The old binding is dropped before parsing, so a failed parse or duplicate check
                // leaves this name with no hotkey.
                UnregisterHotkey(name);
            }

            if (!TryParseHotkey(hotkeyString, out Key key, out ModifierKeys modifiers))
            {
                Logger.LogError($"[HotkeyManager] Failed to parse hotkey: {hotkeyString}");
                return false;
            }

            // 중복 핫키 체크 (자기 자신 제외)
            if (IsHotkeyAlreadyRegistered(key, modifiers, name))
            {
                Logger.LogWarning($"[HotkeyManager] Hotkey {hotkeyString} is already registered by another action");
                return false;
            }

            // Exceptions from the action are logged inside the callback so they do not escape into
            // the library's key handling; a null action does nothing.
            NHotkey.Wpf.HotkeyManager.Current.AddOrReplace(name, key, modifiers, (s, e) =>
            {
                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"[HotkeyManager] Error executing hotkey action for {name}: {ex.Message}");
                }
            });

            // The tables change only after the library call returns, so a registration that throws
            // leaves them as they were.
            _registeredHotkeys[name] = (key, modifiers);
            _hotkeyActions[name] = action;

            Logger.LogInformation($"[HotkeyManager] Successfully registered hotkey: {name} = {hotkeyString}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to register hotkey {name}: {ex.Message}");
            return false;
        }
    }

    public static void UnregisterHotkey(string name)
    {
        try
        {
            if (_registeredHotkeys.ContainsKey(name))
            {
                NHotkey.Wpf.HotkeyManager.Current.Remove(name);

                _registeredHotkeys.Remove(name);
                _hotkeyActions.Remove(name);

                Logger.LogInformation($"[HotkeyManager] Unregistered hotkey: {name}");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to unregister hotkey {name}: {ex.Message}");
        }
    }

    public static void UnregisterAllHotkeys()
    {
        try
        {
            // A copy, because UnregisterHotkey removes entries while the loop runs and enumerating
            // the live key collection would throw.
            var hotkeyNames = _registeredHotkeys.Keys.ToList();
            foreach (var name in hotkeyNames)
            {
                UnregisterHotkey(name);
            }
            Logger.LogInformation("[HotkeyManager] All hotkeys unregistered");
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to unregister all hotkeys: {ex.Message}");
        }
    }

    /// <summary>
    /// excludeName lets a name being re-registered ignore its own entry.
    /// </summary>
    public static bool IsHotkeyAlreadyRegistered(Key key, ModifierKeys modifiers, string excludeName = "")
    {
        return _registeredHotkeys.Any(kvp =>
            kvp.Key != excludeName &&
            kvp.Value.Key == key &&
            kvp.Value.Modifiers == modifiers);
    }

    public static bool IsHotkeyStringAlreadyRegistered(string hotkeyString, string excludeName = "")
    {
        if (TryParseHotkey(hotkeyString, out Key key, out ModifierKeys modifiers))
        {
            return IsHotkeyAlreadyRegistered(key, modifiers, excludeName);
        }
        return false;
    }

    /// <summary>
    /// Compares raw strings case-insensitively, and only within phrases or within settings, so
    /// "Ctrl+A" and "Control+A" do not clash and a phrase may share a setting's hotkey. Each entry
    /// with a twin adds one line, so two phrases using "Ctrl+1" add two identical lines.
    /// </summary>
    public static bool DuplicateHotkey(ObservableCollection<PhraseHotkey> phrases, ObservableCollection<SettingsHotkey> settings, out List<string> duplicateHotkeys)
    {
        duplicateHotkeys = new List<string>();

        if (phrases == null || settings == null)
        {
            return false;
        }

        // 자주쓰는 문장의 핫키 수집
        foreach (var phrase in phrases)
        {
            if (!string.IsNullOrEmpty(phrase.HotkeyData))
            {
                var otherPhrases = phrases.Where(p => p != phrase && !string.IsNullOrEmpty(p.HotkeyData)).ToList();
                foreach (var otherPhrase in otherPhrases)
                {
                    if (phrase.HotkeyData.Equals(otherPhrase.HotkeyData, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateHotkeys.Add($"자주쓰는 문장 : {phrase.HotkeyData}");
                        break;
                    }
                }
            }
        }

        // 설정의 핫키 수집
        foreach (var setting in settings)
        {
            if (!string.IsNullOrEmpty(setting.Hotkey))
            {
                var otherSettings = settings.Where(s => s != setting && !string.IsNullOrEmpty(s.Hotkey)).ToList();
                foreach (var otherSetting in otherSettings)
                {
                    if (setting.Hotkey.Equals(otherSetting.Hotkey, StringComparison.OrdinalIgnoreCase))
                    {
                        duplicateHotkeys.Add($"{setting.Description}: {setting.Hotkey}");
                        break;
                    }
                }
            }
        }

        return duplicateHotkeys.Any();
    }

    /// <summary>
    /// Parts are split on '+' and trimmed, so a '+' key cannot be written. Modifier words
    /// accumulate, but every other part overwrites key, so the last one decides; "Ctrl+Alt" has no
    /// key and returns false.
    /// </summary>
    public static bool TryParseHotkey(string hotkey, out Key key, out ModifierKeys modifiers)
    {
        key = Key.None;
        modifiers = ModifierKeys.None;

        if (string.IsNullOrWhiteSpace(hotkey))
        {
            return false;
        }

        var parts = hotkey.Split('+').Select(x => x.Trim()).ToList();

        foreach (var part in parts)
        {
            switch (part.ToLower())
            {
                case "ctrl":
                case "control":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "alt":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "shift":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "lwin":
                case "rwin":
                case "windows":
                case "win":
                    modifiers |= ModifierKeys.Windows;
                    break;
                default:
                    // 숫자 키 처리
                    if (part.Length == 1 && char.IsDigit(part[0]))
                    {
                        // "7" becomes Key.D7; this check runs before Enum.TryParse, which would
                        // take "7" as a numeric enum value instead.
                        key = (Key)Enum.Parse(typeof(Key), "D" + part);
                    }
                    // F 키 처리
                    else if (part.StartsWith("F", StringComparison.OrdinalIgnoreCase) && int.TryParse(part.Substring(1), out int fNumber) && fNumber >= 1 && fNumber <= 24)
                    {
                        // Accepts only F1 to F24, upper-cased for the exact-case Enum.Parse; a
                        // lone "F" fails the number parse and becomes the letter F below.
                        key = (Key)Enum.Parse(typeof(Key), part.ToUpper());
                    }
                    // 문자 키 처리 (단일 문자만)
                    else if (part.Length == 1 && char.IsLetter(part[0]))
                    {
                        key = (Key)Enum.Parse(typeof(Key), part.ToUpper());
                    }
                    // 특수 키 처리
                    else if (Enum.TryParse<Key>(part, true, out Key specialKey))
                    {
                        key = specialKey;
                    }
                    // 특수 문자 키 처리
                    else
                    {
                        // Punctuation maps to the OEM key that carries it on a US layout, such as
                        // "=" to OemPlus.
                        var specialChars = new Dictionary<string, Key>
                        {
                            { "-", Key.OemMinus },
                            { "=", Key.OemPlus },
                            { "[", Key.OemOpenBrackets },
                            { "]", Key.OemCloseBrackets },
                            { ";", Key.OemSemicolon },
                            { "'", Key.OemQuotes },
                            { ",", Key.OemComma },
                            { ".", Key.OemPeriod },
                            { "/", Key.OemQuestion },
                            { "~", Key.OemTilde }
                        };

                        // A miss sets key to None and discards any key from an earlier part, so
                        // "Ctrl+A+?" and the trailing-empty "Ctrl+" both fail.
                        specialChars.TryGetValue(part, out key);
                    }
                    break;
            }
        }

        return key != Key.None;
    }

    /// <summary>
    /// Null or empty input returns before unregistering, so phrase hotkeys from an earlier call
    /// stay active. Entries without hotkey or phrase text are skipped. Two phrases with the same
    /// RegPhrase share one name, so the later one wins. A failed registration is logged without
    /// stopping the loop.
    /// </summary>
    public static void RegisterFrequentPhraseHotkeys(ObservableCollection<PhraseHotkey> phrasesHotkeys)
    {
        if (phrasesHotkeys == null || phrasesHotkeys.Count == 0)
        {
            return;
        }

        try
        {

            // 기존 핫키들 해제
            UnregisterFrequentPhraseHotkeys();

            foreach (var phrase in phrasesHotkeys)
            {
                if (string.IsNullOrEmpty(phrase.HotkeyData) || string.IsNullOrEmpty(phrase.PhraseData))
                {
                    continue;
                }

                var hotkeyName = $"FrequentPhrase_{phrase.RegPhrase}";

                RegisterHotkey(hotkeyName, phrase.HotkeyData, () =>
                {
                    // The closure holds the phrase object, so it pastes PhraseData as it is when
                    // the hotkey fires; Key and Modifiers are the keys PasteHelper releases before
                    // Ctrl+V.
                    PasteHelper.CopyAndPasteHotKey(phrase.PhraseData, phrase.Key, phrase.Modifiers);
                });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to register frequent phrase hotkeys: {ex.Message}");
        }
    }

    public static void UnregisterFrequentPhraseHotkeys()
    {
        try
        {
            // The prefix removes phrase hotkeys while settings hotkeys stay registered.
            var frequentPhraseHotkeys = _registeredHotkeys.Keys.Where(k => k.StartsWith("FrequentPhrase_")).ToList();
            foreach (var hotkeyName in frequentPhraseHotkeys)
            {
                UnregisterHotkey(hotkeyName);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to unregister frequent phrase hotkeys: {ex.Message}");
        }
    }

    /// <summary>
    /// Same replace-all pattern as the phrase method: empty input keeps existing settings hotkeys,
    /// and names come from RegistryKey.
    /// </summary>
    public static void RegisterSettingsHotkeys(ObservableCollection<SettingsHotkey> settingsHotkeys)
    {
        if (settingsHotkeys == null || settingsHotkeys.Count == 0)
        {
            return;
        }

        try
        {
            // 기존 설정 핫키들 해제
            UnregisterSettingsHotkeys();

            foreach (var setting in settingsHotkeys)
            {
                if (string.IsNullOrEmpty(setting.Hotkey))
                {
                    continue;
                }

                var hotkeyName = $"Settings_{setting.RegistryKey}";

                RegisterHotkey(hotkeyName, setting.Hotkey, setting.Action);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to register settings hotkeys: {ex.Message}");
        }
    }

    public static void UnregisterSettingsHotkeys()
    {
        try
        {
            var settingsHotkeys = _registeredHotkeys.Keys.Where(k => k.StartsWith("Settings_")).ToList();
            foreach (var hotkeyName in settingsHotkeys)
            {
                UnregisterHotkey(hotkeyName);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"[HotkeyManager] Failed to unregister settings hotkeys: {ex.Message}");
        }
    }
}
