/*
 * Checks the JRTexts and JBTexts lookups, which take a Spanish source string and return the text
 * for the language held in their static Lang. Spanish returns the input unchanged, and English
 * maps known strings while passing unknown ones through. Another code keeps Spanish in T but falls
 * back to English in TG. Each test ends with Lang back at ES, so the setting does not leak into
 * other tests of the Global collection.
 */
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    [Collection("Global")]
    public class TextsTests
    {
        [Fact]
        public void SpanishReturnsTheSourceText()
        {
            // The two classes keep separate Lang values, so both are set.
            JRTexts.Lang = "ES";
            JBTexts.Lang = "ES";
            Assert.Equal("● REPLICACIÓN ACTIVA", JRTexts.T("● REPLICACIÓN ACTIVA"));
            Assert.Equal("🛑 PANICO GRUPO", JBTexts.TG("🛑 PANICO GRUPO"));
            Assert.Equal("Obtener API Key de GROQ (gratis)", JRTexts.TG("Obtener API Key de GROQ (gratis)"));
        }

        [Fact]
        public void EnglishShowsBothWindowsInEnglishAndLeavesUnknownTextsAlone()
        {
            try
            {
                JRTexts.Lang = "EN";
                JBTexts.Lang = "EN";
                // T (manual window, dialogs) reads only the active language's table.
                Assert.Equal("● REPLICATION ON", JRTexts.T("● REPLICACIÓN ACTIVA"));
                Assert.Equal("Daily loss cap · {3}: -{0:0} $ of -{1:0} $ · {2:0}%",
                    JRTexts.TG("Tope de pérdida diario · {3}: -{0:0} $ de -{1:0} $ · {2:0}%"));
                Assert.Equal("Get a free GROQ API key", JRTexts.TG("Obtener API Key de GROQ (gratis)"));
                Assert.Equal("🛑 GROUP PANIC", JBTexts.TG("🛑 PANICO GRUPO"));
                Assert.Equal("Help", JBTexts.TG("Ayuda"));
                Assert.Equal("texto sin traducir", JRTexts.T("texto sin traducir"));
                Assert.Equal("texto sin traducir", JBTexts.TG("texto sin traducir"));
                // A null input comes back as null instead of throwing.
                Assert.Null(JRTexts.TG(null));
            }
            finally { JRTexts.Lang = "ES"; JBTexts.Lang = "ES"; }
        }

        [Fact]
        public void OtherLanguagesKeepSpanishInTAndFallBackToEnglishInTG()
        {
            try
            {
                JRTexts.Lang = "CA";
                Assert.Equal("Configurar...", JRTexts.T("Configurar..."));
                // For an unknown language code, the same source string gives Spanish through T and
                // English through TG.
                Assert.Equal("Configure...", JRTexts.TG("Configurar..."));
            }
            finally { JRTexts.Lang = "ES"; }
        }
    }
}
