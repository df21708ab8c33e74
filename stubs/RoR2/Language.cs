// Stand-in for the game's RoR2.Language: token -> text tables per language, read in the current
// language (English); text added without a language serves every language.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        const string Generic = "*";
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        public readonly string name;
        Language(string name) { this.name = name; }

        public static Language currentLanguage { get; } = new Language("en");

        /// <summary>Adds or replaces a token; language null adds it for every language.</summary>
        public static void AddToken(string language, string token, string text)
        {
            if (token == null) return;
            string key = language ?? Generic;
            if (!tables.TryGetValue(key, out var t)) tables[key] = t = new Dictionary<string, string>();
            t[token] = text;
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
