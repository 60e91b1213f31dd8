using Microsoft.Win32;
using PrisaTo.Models;
using System;
using System.Collections.ObjectModel;

namespace PrisaTo.Common;

/// <summary>
/// Settings under HKEY_CURRENT_USER. Failures are logged and never thrown.
/// </summary>
public static class RegistryHelper
{
    public static string? GetRegStringFromCurrentUser(string subKey, string name)
    {
        try
        {
            // A missing key gives null here, and a value that is not a string, such as a DWORD,
            // also reads as null.
            using var key = Registry.CurrentUser.OpenSubKey(subKey);
            return key?.GetValue(name) as string;
        }
        catch (Exception ex)
        {
            Logger.LogError($"[Registry] Failed to read {subKey}\\{name}: {ex.Message}");
            return null;
        }
    }

    public static void SetRegStringFromCurrentUser(string subKey, string name, string value)
    {
        SetValue(subKey, name, value, RegistryValueKind.String);
    }

    public static void SetRegIntFromCurrentUser(string subKey, string name, int value)
    {
        SetValue(subKey, name, value, RegistryValueKind.DWord);
    }

    private static void SetValue(string subKey, string name, object value, RegistryValueKind kind)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so the first write works even before the
            // key exists.
            using var key = Registry.CurrentUser.CreateSubKey(subKey);
            key.SetValue(name, value, kind);
        }
        catch (Exception ex)
        {
            Logger.LogError($"[Registry] Failed to write {subKey}\\{name}: {ex.Message}");
        }
    }

    private static void DeleteValue(string subKey, string name)
    {
        try
        {
            // The key must be opened writable for the delete. A missing key is skipped through the
            // null check.
            using var key = Registry.CurrentUser.OpenSubKey(subKey, true);
            // The false argument means an absent value is not an error, so deleting twice is
            // harmless.
            key?.DeleteValue(name, false);
        }
        catch (Exception ex)
        {
            Logger.LogError($"[Registry] Failed to delete {subKey}\\{name}: {ex.Message}");
        }
    }

    public static void LoadSettingsHotkey(ObservableCollection<SettingsHotkey> settingsHotkeys)
    {
        foreach (var setting in settingsHotkeys)
        {
            var hotkey = GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, setting.RegistryKey);
            if (hotkey != null)
            {
                setting.Hotkey = hotkey;
            }
        }
    }

    public static void SaveSettingsHotkey(ObservableCollection<SettingsHotkey> settingsHotkeys)
    {
        foreach (var setting in settingsHotkeys)
        {
            SetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, setting.RegistryKey, setting.Hotkey);
        }
    }

    public static void LoadSettingsToggle(ObservableCollection<SettingsToggle> settingsToggles)
    {
        foreach (var toggle in settingsToggles)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(AppPaths.APP_REGISTRY_CONFIG);
                // Only a DWORD reads as int. A string value leaves the toggle unchanged, and any
                // number other than 1 turns it off.
                if (key?.GetValue(toggle.RegistryKey) is int value)
                {
                    toggle.IsEnabled = value == 1;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[Registry] Failed to read toggle {toggle.RegistryKey}: {ex.Message}");
            }
        }
    }

    public static void SaveSettingsToggle(ObservableCollection<SettingsToggle> settingsToggles)
    {
        foreach (var toggle in settingsToggles)
        {
            SetRegIntFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, toggle.RegistryKey, toggle.IsEnabled ? 1 : 0);
        }
    }

    /// <summary>
    /// With no saved list the defaults in the collection stay; otherwise the saved list replaces
    /// them in order.
    /// </summary>
    public static void LoadFrequentPhrases(ObservableCollection<PhraseHotkey> phrases)
    {
        // Whether a saved list exists is judged by the first entry alone. Saving an empty list
        // deletes that entry, so the next load keeps the defaults.
        if (GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, "FrequentPhraseText1") == null)
        {
            return;
        }

        phrases.Clear();
        // Numbers are read until the first missing text, so a gap ends the list. A missing hotkey
        // becomes an empty string.
        for (int n = 1; ; n++)
        {
            var text = GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, $"FrequentPhraseText{n}");
            if (text == null)
            {
                break;
            }
            var hotkey = GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, $"FrequentPhraseHotkey{n}") ?? string.Empty;
            phrases.Add(new PhraseHotkey($"FrequentPhraseText{n}", $"FrequentPhraseHotkey{n}", text, hotkey));
        }
    }

    /// <summary>
    /// The list is numbered from 1 again, and numbered values past its end are deleted, so a
    /// removed phrase does not come back.
    /// </summary>
    public static void SaveFrequentPhrases(ObservableCollection<PhraseHotkey> phrases)
    {
        int n = 0;
        foreach (var phrase in phrases)
        {
            n++;
            phrase.RegPhrase = $"FrequentPhraseText{n}";
            phrase.RegHotkey = $"FrequentPhraseHotkey{n}";
            SetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, phrase.RegPhrase, phrase.PhraseData);
            SetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, phrase.RegHotkey, phrase.HotkeyData);
        }

        // The counter continues from the count just written. With 5 entries saved before and 3
        // now, entries 4 and 5 are deleted and the loop stops at 6.
        while (GetRegStringFromCurrentUser(AppPaths.APP_REGISTRY_CONFIG, $"FrequentPhraseText{++n}") != null)
        {
            DeleteValue(AppPaths.APP_REGISTRY_CONFIG, $"FrequentPhraseText{n}");
            DeleteValue(AppPaths.APP_REGISTRY_CONFIG, $"FrequentPhraseHotkey{n}");
        }
    }

    /// <summary>
    /// The Run entry holds the quoted path of the running program followed by the arguments.
    /// </summary>
    public static void SetAutoRunOnStartup(bool enable, string arguments = "")
    {
        if (enable)
        {
            // With no arguments, TrimEnd drops the trailing space and leaves only the quoted path.
            SetRegStringFromCurrentUser(AppPaths.REBOOT_RUN_KEY, AppPaths.APP_NAME, $"\"{Environment.ProcessPath}\" {arguments}".TrimEnd());
        }
        else
        {
            DeleteValue(AppPaths.REBOOT_RUN_KEY, AppPaths.APP_NAME);
        }
    }
}
