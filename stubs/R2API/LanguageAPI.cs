// Stand-in for R2API's LanguageAPI: tokens the mod adds go into the game's Language tables.
namespace R2API
{
    public static class LanguageAPI
    {
        // Without a language the text is the generic one, used for every language lacking its own.
        public static void Add(string key, string value) { RoR2.Language.AddToken(null, key, value); }
    }
}
