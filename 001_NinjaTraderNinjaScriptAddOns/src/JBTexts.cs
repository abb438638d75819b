using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns
{
    public static partial class JBTexts
    {
        /// <summary>
        /// Any code can change this shared value at any time, and it applies to every later call.
        /// </summary>
        public static string Lang = "ES";

        /// <summary>
        /// Keys must match the Spanish text exactly, including accents and punctuation. Any
        /// difference makes both lookups miss and returns the original.
        /// </summary>
        private static readonly Dictionary<string, string> EN = new Dictionary<string, string>
        {
            {"FOTO Y DATOS PERSONALES","PHOTO & PERSONAL DATA"},
            {"TRADING EN LIVE","LIVE TRADING"},
            {"Mod. Personalizado V1.7","Custom Mod. V1.7"},
            {"Ayuda","Help"},
            {"Breve ayuda de qué hace cada una de las partes que conforman esta ventana.","Brief explanation of what each part of this window does."},
            {"1. Generar claves","1. Generate keys"},
            {"Pedirás al cliente que te haga una captura de pantalla de unos valores.","Ask the client for a screenshot of certain values."},
            {"2. Activación de Mod","2. Mod Activation"},
            {"Muestra el nombre del bot a quien se le ha otorgado el mod.","Shows the name of the bot the mod has been granted to."},
            {"3. Foto + Datos de cliente","3. Photo + Client data"},
            {"Muestra una foto a modo de identificación del cliente.","Shows a photo to identify the client."},
            {"Si esta tarea no se ha hecho, es posible que el Licenciador muestre este mensaje:","If this has not been done, the Licenser may show this message:"},
            {"No se ha aplicado el Mod V1.3. Devuelve la licencia o paga al autor para que desbloquee el acceso.","The Mod V1.3 has not been applied. Return the license or pay the author to unlock access."},
            {"4. Usuarios en directo","4. Users online"},
        };

        private static readonly Dictionary<string, Dictionary<string, string>> DICTS = BuildDicts();

        private static Dictionary<string, Dictionary<string, string>> BuildDicts()
        {
            var d = new Dictionary<string, Dictionary<string, string>>();
            d["EN"] = new Dictionary<string, string>();
            return d;
        }

        public static string T(string es)
        {
            // Null and the source language both pass straight through. The check is
            // case-sensitive, so "es" is looked up as another language.
            if (es == null || Lang == "ES") return es;
            Dictionary<string, string> dict;
            string v;
            // Only the table for the current language is consulted here, with no English fallback,
            // so a missing language or missing key returns the Spanish text unchanged.
            if (!DICTS.TryGetValue(Lang, out dict) || !dict.TryGetValue(es, out v)) return es;
            return v;
        }

        public static string TG(string es)
        {
            if (es == null || Lang == "ES") return es;
            Dictionary<string, string> dict;
            string v;
            if (DICTS.TryGetValue(Lang, out dict) && dict.TryGetValue(es, out v)) return v;
            // This is the English fallback: with Lang "DE", a key absent from the "DE" table but
            // present here returns its English text.
            if (EN.TryGetValue(es, out v)) return v;
            return es;
        }
    }
}
