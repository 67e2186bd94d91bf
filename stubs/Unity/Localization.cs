// A plain stand-in for Unity's Localization package, written for this game: string tables read
// from Localization/<table>.tsv beside the program (a header line naming the locales, then a line
// a key with its text in each further locale; the key is the text of the first locale), a selected
// locale, and LocalizeStringEvent labels that refresh themselves when the locale changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public sealed class Locale
    {
        internal Locale(string code) { Identifier = new LocaleIdentifier(code); }
        public LocaleIdentifier Identifier { get; }
        public override string ToString() => Identifier.Code;
    }

    public sealed class LocalizedString
    {
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference; TableEntryReference = entryReference;
        }
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
    }

    public struct TableEntryReference
    {
        public string Key { get; private set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>Done once the tables are read; a coroutine can yield on it.</summary>
    public sealed class LocalizationInitializationOperation : IEnumerator
    {
        public bool IsDone => LocalizationSettings.Load();
        public object Current => null;
        public bool MoveNext() => !IsDone;
        public void Reset() { }
    }

    public sealed class LocalesProvider
    {
        internal readonly List<Locale> locales = new List<Locale>();
        public List<Locale> Locales => locales;
        public Locale GetLocale(string code) { LocalizationSettings.Load(); return locales.FirstOrDefault(l => l.Identifier.Code == code); }
    }

    public sealed class LocalizedStringDatabase
    {
        /// <summary>The entry in the selected locale; a key without one shows as itself.</summary>
        public string GetLocalizedString(TableReference table, TableEntryReference entry)
        {
            string key = entry.Key ?? "";
            var locale = LocalizationSettings.SelectedLocale;
            if (locale == null || !LocalizationSettings.Load()) return key;
            return LocalizationSettings.tables.TryGetValue(table.TableCollectionName ?? "", out var rows) &&
                rows.TryGetValue(locale.Identifier.Code, out var texts) && texts.TryGetValue(key, out var text) ? text : key;
        }
    }

    public static class LocalizationSettings
    {
        static Locale selected;
        static bool loaded;
        internal static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> tables = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        public static LocalizationInitializationOperation InitializationOperation { get; } = new LocalizationInitializationOperation();
        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static event Action<Locale> SelectedLocaleChanged;
        public static Locale SelectedLocale
        {
            get => selected;
            set { if (ReferenceEquals(selected, value)) return; selected = value; SelectedLocaleChanged?.Invoke(value); }
        }

        internal static bool Load()
        {
            if (loaded) return true;
            loaded = true;
            string folder = Path.Combine(AppContext.BaseDirectory, "Localization");
            if (Directory.Exists(folder))
                foreach (var file in Directory.GetFiles(folder, "*.tsv").OrderBy(f => f))
                {
                    var lines = File.ReadAllLines(file);
                    if (lines.Length == 0) continue;
                    var codes = lines[0].Split('\t');
                    var table = tables[Path.GetFileNameWithoutExtension(file)] = codes.ToDictionary(c => c, c => new Dictionary<string, string>());
                    foreach (var code in codes)
                        if (AvailableLocales.locales.All(l => l.Identifier.Code != code)) AvailableLocales.locales.Add(new Locale(code));
                    foreach (var line in lines.Skip(1))
                    {
                        var cells = line.Split('\t');
                        if (cells[0].Length == 0) continue;
                        for (int i = 0; i < codes.Length; i++) table[codes[i]][cells[0]] = i < cells.Length && cells[i].Length > 0 ? cells[i] : cells[0];
                    }
                }
            // The startup selector picks the first locale, as the project's default.
            selected ??= AvailableLocales.locales.FirstOrDefault();
            return true;
        }

        static LocalizationSettings() => EngineLoop.Resetting += () => selected = null;
    }
}

namespace UnityEngine.Localization.Components
{
    public sealed class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference { get; set; }
        public UnityEvent<string> OnUpdateString { get; } = new UnityEvent<string>();
        public void RefreshString()
        {
            if (StringReference != null) OnUpdateString.Invoke(StringReference.GetLocalizedString());
        }
        void OnEnable() { LocalizationSettings.SelectedLocaleChanged += Changed; RefreshString(); }
        void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= Changed;
        void Changed(Locale locale) => RefreshString();
    }
}
