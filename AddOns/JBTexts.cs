/*
 * Translates fixed Spanish interface text into the language named by the shared Lang field, using
 * the Spanish string itself as the lookup key. BuildDicts fills DICTS, a map from language code to
 * translation table, once when the class is first used, and registers only the English table. T
 * looks only in the current language's table, while TG tries that table and then the English one,
 * and both hand back the Spanish input when nothing matches. Several entries contain {0}, {1} or
 * {2} placeholders, so a lookup matches only when the unformatted template is passed in, which
 * means any formatting has to happen after translation.
 */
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
            {"Sin grupos: modo clasico, una maestra replica a todas sus esclavas.\nPara crear grupos escribe un nombre en la columna Grupo de la tabla: en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza (separados por coma). Ej.: maestra 35 = 'Apex 25K, Apex 150K'; esclavas 36 y 40 = 'Apex 25K'; esclava 50 (ratio 6) = 'Apex 150K'. Luego GUARDAR Y APLICAR.","No groups: classic mode, one master replicates to all its slaves.\nTo create groups, type a name in the Group column of the table: on each slave, its group; on each master, the group or groups it leads (separated by commas). E.g.: master 35 = 'Apex 25K, Apex 150K'; slaves 36 and 40 = 'Apex 25K'; slave 50 (ratio 6) = 'Apex 150K'. Then SAVE AND APPLY."},
            {"🟠 TERMINAR GUARDIA DE GRUPO","🟠 END GROUP GUARD"},
            {"Termina la guardia anti-reentradas del panico de grupo. Antes: desactiva en NT8 las estrategias de esas cuentas. Los grupos siguen PAUSADOS hasta que marques Activo y GUARDES.","Ends the group panic's anti-re-entry guard. First: disable the strategies of those accounts in NT8. The groups stay PAUSED until you tick Active and SAVE."},
            {"Tus grupos los creas y los nombras tú: doble clic en la columna Grupo de la tabla de cuentas y escribe el nombre que quieras (en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza, separados por coma). Luego GUARDAR Y APLICAR.","You create and name your groups yourself: double-click the Group column of the accounts table and type any name you like (on each slave, its group; on each master, the group or groups it leads, separated by commas). Then SAVE AND APPLY."},
            {"Los cambios de grupos rigen al pulsar GUARDAR Y APLICAR. PANICO de un grupo = aplana ese grupo y los que comparten su maestra; el resto sigue replicando.","Group changes take effect when you press SAVE AND APPLY. PANIC on a group = flattens that group and those sharing its master; the rest keep replicating."},
            {"Maestra","Master"},
            {"Esclavas","Slaves"},
            {"Activo","Active"},
            {"Desmarcado = el grupo no replica (pausado). El tope y el vigilante sin-SL lo siguen protegiendo. Un PANICO de grupo lo desmarca solo.","Unticked = the group does not replicate (paused). The cap and the no-SL watcher still protect it. A group PANIC unticks it by itself."},
            {"Tope $/cuenta","Cap $/account"},
            {"Perdida maxima del dia por cuenta de ESTE grupo. Vacio o 0 = usa el tope general de Ajustes. Si salta: panico solo de este grupo (y los que comparten su maestra).","Maximum daily loss per account for THIS group. Empty or 0 = uses the general cap from Settings. If it trips: panic for this group only (and those sharing its master)."},
            {"Tope solo aviso","Cap warns only"},
            {"El tope de este grupo solo avisa en el log, sin panico. Pensado para cuentas que ya controla el sello del Centinela.","This group's cap only warns in the log, with no panic. Meant for accounts already governed by the Centinela seal."},
            {"Cupo","Quota"},
            {"Cupo de contratos por cuenta y dia de ESTE grupo (micros / minis). Vacio = el general de Ajustes. 0 = sin cupo. La maestra usa el mas estricto de sus grupos.","Contract quota per account per day for THIS group (micros / minis). Empty = the general one from Settings. 0 = no quota. The master uses the strictest of its groups."},
            {"Aduana de ESTE grupo: que estrategias replica (ON/OFF). Por defecto sigue la aduana general. En la maestra solo se cancela una entrada si esta OFF en todos sus grupos.","Strategy gate of THIS group: which strategies it replicates (ON/OFF). By default it follows the general gate. On the master an entry is cancelled only if it is OFF in all its groups."},
            {"🛑 PANICO GRUPO","🛑 GROUP PANIC"},
            {"Aplana las cuentas de ESTE grupo (y de los grupos con la misma maestra) y los pausa. El resto de grupos sigue. Dos clics: el primero arma, el segundo dispara.","Flattens the accounts of THIS group (and of the groups with the same master) and pauses them. The other groups carry on. Two clicks: the first arms, the second fires."},
            {"Este grupo aun no esta guardado. Pulsa GUARDAR Y APLICAR primero (o usa el PANICO general).","This group is not saved yet. Press SAVE AND APPLY first (or use the general PANIC)."},
            {"¿SEGURO? PULSA OTRA VEZ","SURE? PRESS AGAIN"},
            {"Aduana: general","Strategy gate: general"},
            {"Aduana propia","Own strategy gate"},
            {"Usar la aduana general","Use the general strategy gate"},
            {"⚠ Pulsa GUARDAR Y APLICAR para que el cambio rija","⚠ Press SAVE AND APPLY for the change to take effect"},
            {"Centinela: plan SELLADO","Centinela: SEALED plan"},
            {"cuentas selladas aqui","sealed accounts here"},
            {"su tope de Guardian solo registra","their Guardian cap only logs"},
            {"Centinela: sin sellar (Guardian aplica sus reglas)","Centinela: not sealed (Guardian applies its rules)"},
            {"Centinela: no cargado en este NinjaTrader (Guardian aplica sus reglas)","Centinela: not loaded in this NinjaTrader (Guardian applies its rules)"},
            {"Cerradas hoy por el Centinela (no se les replica nada que abra)","Closed today by the Centinela (nothing that opens is replicated to them)"},
            {"ALINEADO: iguala tu stop de emergencia con el sello del Centinela. Mientras no se iguale, esa familia NO se engancha.","ALIGNMENT: match your emergency stop to the Centinela seal. Until they match, that family is NOT hooked up."},
            {"Hoy","Today"},
            {"peor cuenta","worst account"},
            {"tope","cap"},
            {"solo aviso","warning only"},
            {"sin tope","no cap"},
            {"PANICO · guardia activa","PANIC · guard active"},
            {"TOPE ROTO","CAP BREACHED"},
            {"SIN GUARDAR","UNSAVED"},
            {"PAUSADO","PAUSED"},
            {"SIN ENGANCHAR","NOT HOOKED UP"},
            {"REPLICANDO","REPLICATING"},
            {"PARADO","STOPPED"},
            {"Replicador de bots","Bots replicator"},
            {"Ajustes","Settings"},
            {"Replicacion activa","Replication on"},
            {"Perdida maxima del dia por cuenta, en $. Vacio o 0 = sin tope.","Maximum daily loss per account, in $. Empty or 0 = no cap."},
            {"Minis","Minis"},
            {"Micros","Micros"},
            {"Cupo de contratos por cuenta y dia (minis / micros). 0 = sin cupo.","Contract quota per account per day (minis / micros). 0 = no quota."},
            {"Cupo minis","Minis quota"},
            {"Cupo micros","Micros quota"},
            {"Licencia","Licence"},
            {"Aduana general: que estrategias (bots) se replican (ON/OFF). Una estrategia nueva entra en OFF.","General strategy gate: which strategies (bots) are replicated (ON/OFF). A new strategy starts OFF."},
            {"Cuentas","Accounts"},
            {"Cuenta","Account"},
            {"Esclava","Slave"},
            {"Grupo","Group"},
            {"Bots que copia","Bots it copies"},
            {"💾 GUARDAR Y APLICAR","💾 SAVE AND APPLY"},
            {"Grupos","Groups"},
            {"🟠 TERMINAR\nGUARDIA","🟠 END\nGUARD"},
            {"La maestra {0} no tiene grupo. Con grupos, cada maestra lleva el nombre de su grupo (o varios, separados por coma).","The master {0} has no group. With groups, each master carries the name of its group (or several, separated by commas)."},
            {"El grupo '{0}' tiene dos maestras ({1} y {2}). Cada grupo lleva una sola.","The group '{0}' has two masters ({1} and {2}). Each group has only one."},
            {"La esclava {0} debe estar en UN grupo (ahora: '{1}').","The slave {0} must be in ONE group (now: '{1}')."},
            {"El grupo '{0}' no tiene maestra: marca una cuenta como MASTER y escribe '{0}' en su columna Grupo.","The group '{0}' has no master: mark an account as MASTER and write '{0}' in its Group column."},
            {"Cuentas detectadas","Accounts detected"},
            {"Selecciona una cuenta como Master.","Select an account as Master."},
            {"Replicador","Replicator"},
            {"Tope de grupo invalido en: ","Invalid group cap in: "},
            {". Pon un numero en $ (vacio o 0 = usa el tope general).",". Enter a number in $ (empty or 0 = uses the general cap)."},
            {"Cupo: entero >= 0 o vacio.","Quota: whole number >= 0 or empty."},
            {"Grupos no validos: ","Invalid groups: "},
            {"No puedes apagar los dos tipos de contrato: no se podria operar nada. Deja al menos uno encendido.","You cannot turn off both contract types: nothing could be traded. Leave at least one on."},
            {"Tope de contratos","Contract cap"},
            {"🛑\nPANICO","🛑\nPANIC"},
            {"Aduana general","General strategy gate"},
            {"Aun no se ha visto ninguna estrategia","No strategy has been seen yet"},
            {"Todos","All"},
            {"Todos los bots","All bots"},
            {"Ratio invalido en: ","Invalid ratio in: "},
            {"Pon un numero mayor que 0 (p.ej. 1.0 = mismo tamaño que el master).","Enter a number greater than 0 (e.g. 1.0 = same size as the master)."},
            {"Tope de seguridad invalido: pon un numero en $ (0 = sin tope).","Invalid safety cap: enter a number in $ (0 = no cap)."},
        };

        /// <summary>
        /// Static field initializers run in the order they are written, so EN is already assigned
        /// when BuildDicts runs. If this field were moved above EN, d["EN"] would store null, and T
        /// would then throw a NullReferenceException when it calls TryGetValue on that null table.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> DICTS = BuildDicts();

        /// <summary>
        /// Builds the map from language code to translation table. Its keys use the default
        /// case-sensitive string comparison, so Lang has to be exactly "EN" to reach the English
        /// table. A value such as "en" or "En" finds no table at all.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> BuildDicts()
        {
            // Supporting another language means adding its table to this map under the code that
            // Lang will hold. Until then, T returns the Spanish text for that code, and TG returns
            // the English text.
            var d = new Dictionary<string, Dictionary<string, string>>();
            // The map holds a reference to the same EN dictionary that TG uses as its fallback.
            // With Lang "EN", a key that misses here also misses in the fallback, and TG returns
            // the Spanish text.
            d["EN"] = EN;
            // The finished map is assigned once to the readonly DICTS field, and nothing shown
            // here adds to it afterwards.
            return d;
        }

        /// <summary>
        /// Returns the translation of one Spanish string for the current Lang. Lang is read once in
        /// the pass-through check and again in the table lookup, so a change made by other code
        /// between those reads affects only the lookup. For example, with Lang "EN", T("Ayuda")
        /// returns "Help". T("ayuda") returns "ayuda" unchanged, because the key comparison is
        /// case-sensitive.
        /// </summary>
        public static string T(string es)
        {
            // Null and the source language both pass straight through. The check is
            // case-sensitive, so "es" is looked up as another language.
            if (es == null || Lang == "ES") return es;
            // TryGetValue fills this variable with the table for Lang, and it is used only when
            // that lookup succeeds.
            Dictionary<string, string> dict;
            string v;
            // Only the table for the current language is consulted here, with no English fallback,
            // so a missing language or missing key returns the Spanish text unchanged.
            if (!DICTS.TryGetValue(Lang, out dict) || !dict.TryGetValue(es, out v)) return es;
            // Reached only when both lookups succeed, so v holds the translated text for the
            // current language.
            return v;
        }

        /// <summary>
        /// Works like T but adds English as a second choice before giving up on a translation. The
        /// order is: the current language's table, then the English table, then the original
        /// Spanish. For example, with Lang "FR" and no "FR" table registered, TG("Ajustes") returns
        /// "Settings", while T("Ajustes") returns "Ajustes".
        /// </summary>
        public static string TG(string es)
        {
            // Uses the same pass-through rule as T: a null input or the exact value "ES" returns
            // the input untouched, and any other spelling of Spanish goes on to the table lookups.
            if (es == null || Lang == "ES") return es;
            // TryGetValue fills this variable with the table for Lang, and it is used only when
            // that table exists.
            Dictionary<string, string> dict;
            // This variable is reused by both lookups. The first holds the current-language
            // result, and the English fallback below overwrites it when the first lookup misses.
            string v;
            // The && stops early, so when no table exists for Lang the key lookup is skipped and
            // control falls through to the English attempt.
            if (DICTS.TryGetValue(Lang, out dict) && dict.TryGetValue(es, out v)) return v;
            // This is the English fallback: with Lang "DE", a key absent from the "DE" table but
            // present here returns its English text.
            if (EN.TryGetValue(es, out v)) return v;
            // Reached only when neither the current-language table nor the English table has the
            // key, so callers get the Spanish text back. A missing translation therefore shows the
            // source wording instead of an empty value or an error.
            return es;
        }
    }
}
