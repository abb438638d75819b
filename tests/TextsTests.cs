using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    [Collection("Lang")]
    public class TextsTests
    {
        [Fact]
        public void SpanishReturnsTheSourceText()
        {
            JRTexts.Lang = "ES";
            JBTexts.Lang = "ES";
            Assert.Equal("Ayuda", JBTexts.TG("Ayuda"));
            Assert.Equal("Obtener API Key de GROQ (gratis)", JRTexts.TG("Obtener API Key de GROQ (gratis)"));
        }

        [Fact]
        public void EnglishFallsBackToTheEnglishTable()
        {
            try
            {
                JRTexts.Lang = "EN";
                JBTexts.Lang = "EN";
                Assert.Equal("Help", JBTexts.TG("Ayuda"));
                Assert.Equal("Get a free GROQ API key", JRTexts.TG("Obtener API Key de GROQ (gratis)"));
                Assert.Equal("texto sin traducir", JRTexts.TG("texto sin traducir"));
                Assert.Null(JRTexts.TG(null));
            }
            finally { JRTexts.Lang = "ES"; JBTexts.Lang = "ES"; }
        }
    }
}
