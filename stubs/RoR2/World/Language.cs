// Stand-in for the game's RoR2.Language: token -> text tables per language, with the current
// language chosen by the host; text added without a language serves every language.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        const string Generic = "*";
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        public readonly string name;
        Language(string name) { this.name = name; }

        public static Language currentLanguage { get; private set; } = new Language("en");
        public static string currentLanguageName => currentLanguage.name;
        public static event Action onCurrentLanguageChanged;

        /// <summary>Adds or replaces a token; language null adds it for every language.</summary>
        public static void AddToken(string language, string token, string text)
        {
            if (token == null) return;
            string key = language ?? Generic;
            if (!tables.TryGetValue(key, out var t)) tables[key] = t = new Dictionary<string, string>();
            t[token] = text;
        }

        /// <summary>Host entry: switches the current language (e.g. "en", "ja").</summary>
        public static void SetCurrentLanguage(string language)
        {
            if (language == currentLanguage.name) return;
            currentLanguage = new Language(language);
            onCurrentLanguageChanged?.Invoke();
        }

        public static string GetString(string token) => GetString(token, currentLanguage.name);

        /// <summary>The language's own text, else the generic text, else English, else the token.</summary>
        public static string GetString(string token, string language)
        {
            if (token == null) return null;
            foreach (string key in new[] { language, Generic, "en" })
                if (key != null && tables.TryGetValue(key, out var t) && t.TryGetValue(token, out string s)) return s;
            return token;
        }

    }
}
