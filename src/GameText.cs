/*
 * Wraps Unity Localization for the game: Initialize waits for the localization system and applies
 * the stored language, SetLanguage switches and stores the locale, and T looks up a key in the
 * Callaro string table, using the key itself as the text until localization is ready.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace Callaro.Prototype
{
    public static class GameText
    {
        public static string Language => LocalizationSettings.SelectedLocale != null ? LocalizationSettings.SelectedLocale.Identifier.Code : "en";
        public static IEnumerator Initialize()
        {
            yield return LocalizationSettings.InitializationOperation;
            // Falls back to English when no language has been stored.
            SetLanguage(PlayerPrefs.GetString("Callaro.Language", "en"));
        }
        public static void SetLanguage(string code)
        {
            var locale = LocalizationSettings.AvailableLocales.GetLocale(code);
            // Unknown codes are ignored, leaving both the current locale and the stored preference
            // unchanged.
            if (locale == null) return;
            LocalizationSettings.SelectedLocale = locale;
            PlayerPrefs.SetString("Callaro.Language", code);
            PlayerPrefs.Save();
        }
        public static string T(string key, params object[] args)
        {
            string template = key;
            // Until initialization finishes, the key itself is returned, so early messages still
            // show readable text.
            if (LocalizationSettings.InitializationOperation.IsDone && LocalizationSettings.SelectedLocale != null)
                template = LocalizationSettings.StringDatabase.GetLocalizedString((TableReference)"Callaro", (TableEntryReference)key);
            // string.Format runs only when arguments are given, so texts containing braces but no
            // arguments pass through unchanged.
            return args.Length == 0 ? template : string.Format(template, args);
        }
    }
}
