using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Customer-facing text helper.
    /// Dashboard strings are written in Spanish. JRTexts.T(es) returns the
    /// catalog translation for the active language, or the Spanish text when unavailable.
    /// </summary>
    public static partial class JRTexts
    {
        /// <summary>Active language code; ES shows the Spanish source text.</summary>
        public static string Lang = "ES";

        // English fallback: maps catalog Spanish keys to English when a key is missing from a language dictionary.
        private static readonly Dictionary<string, string> EN = new Dictionary<string, string>
        {
 { "Obtener API Key de GROQ (gratis)", "Get a free GROQ API key" },
        };

        // Translation dictionaries by language code. Spanish is the source language, so ES is never stored here.
        private static readonly Dictionary<string, Dictionary<string, string>> DICTS = new Dictionary<string, Dictionary<string, string>>
        {
        };

        /// <summary>Resolve a Spanish source string for display. Returns the Spanish text when no translation exists.</summary>
        public static string T(string es)
        {
            if (es == null) { return null; }
            // Spanish is the source language and has no dictionary, so it is returned unchanged
            // without any lookup.
            if (Lang == "ES") { return es; }
            Dictionary<string, string> d;
            string v;
            // Both lookups must succeed; an unknown language code or a missing key falls through
            // to the Spanish text.
            if (DICTS.TryGetValue(Lang, out d) && d.TryGetValue(es, out v)) { return v; }
            return es;
        }

        /// <summary>Resolve a generated UI string for display, with English fallback for keys missing a dictionary entry.</summary>
        public static string TG(string es)
        {
            // A null key returns null in every language instead of reaching a dictionary lookup,
            // which would throw on a null key.
            if (es == null || Lang == "ES") { return es; }
            Dictionary<string, string> d;
            string v;
            if (DICTS.TryGetValue(Lang, out d) && d.TryGetValue(es, out v)) { return v; }
            // The English table is consulted only after the active language misses, so a listed
            // key shows in English even when Spanish is not chosen.
            if (EN.TryGetValue(es, out v)) { return v; }
            return es;
        }
    }
}
