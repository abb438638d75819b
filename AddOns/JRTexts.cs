/*
 * Turns Spanish interface text into the text for the language selected in Lang, using the Spanish
 * string itself as the lookup key. Lang starts as "ES", and in that state both lookup methods
 * return their input untouched. For any other code, both look the key up in the table that DICTS
 * holds for that code. TG then also tries the EN table before falling back, while T goes straight
 * back to the Spanish text. Keys must match exactly, character for character, including
 * placeholders such as {0}, line breaks and emoji. EN is declared above DICTS so that, under C#
 * textual initialization order for static fields in one file, DICTS stores the filled table rather
 * than null.
 */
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
            { "Hay dos versiones de Elbeno Guardian cargadas a la vez (lo dejó una actualización a medias). Para no replicar dos veces, la versión nueva se queda en pausa y sigue funcionando la anterior.\n\nCierra NinjaTrader y vuelve a abrirlo: al cerrarlo se borra la versión vieja y arrancará solo la nueva.", "Two versions of Elbeno Guardian are loaded at once (a half-finished update left them). To avoid replicating twice, the new version stays paused and the previous one keeps working.\n\nClose NinjaTrader and open it again: closing it deletes the old version and only the new one will start." },
            { "Elbeno Guardian — actualización a medias", "Elbeno Guardian — half-finished update" },
            { "{0}: {1} {2} {3} SIN ATM/stop de proteccion.\n\n⚠️ PONLE UN ATM/SL AHORA.\nEn cuanto detecte el stop me callo. Si en ~{4} s sigue desnuda, vuelvo a avisar.", "{0}: {1} {2} {3} WITHOUT an ATM/protective stop.\n\n⚠️ PUT AN ATM/SL ON IT NOW.\nAs soon as I detect the stop I will go quiet. If it is still naked in ~{4} s, I will warn you again." },
            { "Con grupos, 'CERRAR en todas' cierra este instrumento solo en las cuentas de su grupo (y los grupos con la misma maestra).", "With groups, 'CLOSE in all' closes this instrument only in the accounts of its group (and the groups with the same master)." },
            { "Voy — le pongo el ATM", "On it — I'll add the ATM" },
            { "🛑 CERRAR en todas", "🛑 CLOSE in all" },
            { "Elbeno Guardian — posicion sin ATM", "Elbeno Guardian — position without ATM" },
            { "Replicador", "Replicator" },
            { "Configurar...", "Configure..." },
            { "🟠 TERMINAR\nGUARDIA", "🟠 END\nGUARD" },
            { "🛑\nPÁNICO", "🛑\nPANIC" },
            { "Tope de pérdida diario: apagado", "Daily loss cap: off" },
            { "Tope de pérdida diario: -{0:0} $ de -{1:0} $ · {2:0}%", "Daily loss cap: -{0:0} $ of -{1:0} $ · {2:0}%" },
            { "Tope de pérdida diario · {3}: -{0:0} $ de -{1:0} $ · {2:0}%", "Daily loss cap · {3}: -{0:0} $ of -{1:0} $ · {2:0}%" },
            { "VERSIÓN CADUCADA", "VERSION EXPIRED" },
            { "PÁNICO EJECUTADO", "PANIC EXECUTED" },
            { "todo plano · guardia activa", "all flat · guard active" },
            { "PÁNICO DE GRUPO", "GROUP PANIC" },
            { "guardia activa · el resto sigue", "guard active · the rest carry on" },
            { "ESCUDO ACTIVO", "SHIELD ACTIVE" },
            { "cuentas protegidas", "accounts protected" },
            { "grupos", "groups" },
            { "familias sin enganchar: mira Grupos", "families not hooked up: see Groups" },
            { "EN GUARDIA", "ON GUARD" },
            { "sin enganchar — mira el LOG", "not hooked up — check the LOG" },
            { "VIGILANDO", "WATCHING" },
            { "sin replicar — el tope sigue activo", "not replicating — the cap is still on" },
            { "PARADO", "STOPPED" },
            { "activa la replicación", "turn replication on" },
            { "● REPLICACIÓN ACTIVA", "● REPLICATION ON" },
            { "■ REPLICACIÓN PARADA", "■ REPLICATION STOPPED" },
            { "Historial de la cuenta", "Account history" },
            { "Esta sesión", "This session" },
            { "Toda su vida", "All time" },
            { "Descargar historial", "Download history" },
            { "P&L ahora", "P&L now" },
            { "Mejor momento", "Best point" },
            { "Peor momento", "Worst point" },
            { "Racha máx. en contra", "Max. adverse run" },
            { "Saldo cuenta", "Account balance" },
            { "Operaciones hoy", "Trades today" },
            { "Contratos hoy", "Contracts today" },
            { "días", "days" },
            { "muestras", "samples" },
            { "Periodo", "Period" },
            { "Todavía no hay historial guardado de esta cuenta.", "There is no saved history for this account yet." },
            { "Todavía no hay muestras suficientes — deja la ventana del guardián abierta unos minutos.", "Not enough samples yet — leave the guardian window open for a few minutes." },
            { "No se pudo exportar", "Could not export" },
            { "La maestra {0} no tiene grupo. Con grupos, cada maestra lleva el nombre de su grupo (o varios, separados por coma).", "The master {0} has no group. With groups, each master carries the name of its group (or several, separated by commas)." },
            { "El grupo '{0}' tiene dos maestras ({1} y {2}). Cada grupo lleva una sola.", "The group '{0}' has two masters ({1} and {2}). Each group has only one." },
            { "La esclava {0} debe estar en UN grupo (ahora: '{1}').", "The slave {0} must be in ONE group (now: '{1}')." },
            { "El grupo '{0}' no tiene maestra: marca una cuenta como MASTER y escribe '{0}' en su columna Grupo.", "The group '{0}' has no master: mark an account as MASTER and write '{0}' in its Group column." },
            { "Sin grupos: modo clasico, una maestra replica a todas sus esclavas.\nPara crear grupos escribe un nombre en la columna Grupo de la tabla: en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza (separados por coma). Ej.: maestra 35 = 'Apex 25K, Apex 150K'; esclavas 36 y 40 = 'Apex 25K'; esclava 50 (ratio 6) = 'Apex 150K'. Luego GUARDAR Y APLICAR.", "No groups: classic mode, one master replicates to all its slaves.\nTo create groups, type a name in the Group column of the table: on each slave, its group; on each master, the group or groups it leads (separated by commas). E.g.: master 35 = 'Apex 25K, Apex 150K'; slaves 36 and 40 = 'Apex 25K'; slave 50 (ratio 6) = 'Apex 150K'. Then SAVE AND APPLY." },
            { "🟠 TERMINAR GUARDIA DE GRUPO", "🟠 END GROUP GUARD" },
            { "Termina la guardia anti-reentradas del panico de grupo. Antes: desactiva en NT8 las estrategias de esas cuentas. Los grupos siguen PAUSADOS hasta que marques Activo y GUARDES.", "Ends the group panic's anti-re-entry guard. First: disable the strategies of those accounts in NT8. The groups stay PAUSED until you tick Active and SAVE." },
            { "Tus grupos los creas y los nombras tú: doble clic en la columna Grupo de la tabla de cuentas y escribe el nombre que quieras (en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza, separados por coma). Luego GUARDAR Y APLICAR.", "You create and name your groups yourself: double-click the Group column of the accounts table and type any name you like (on each slave, its group; on each master, the group or groups it leads, separated by commas). Then SAVE AND APPLY." },
            { "Los cambios de grupos rigen al pulsar GUARDAR Y APLICAR. PANICO de un grupo = aplana ese grupo y los que comparten su maestra; el resto sigue replicando.", "Group changes take effect when you press SAVE AND APPLY. PANIC on a group = flattens that group and those sharing its master; the rest keep replicating." },
            { "Maestra", "Master" },
            { "Esclavas", "Slaves" },
            { "Activo", "Active" },
            { "Desmarcado = el grupo no replica (pausado). El tope y el vigilante sin-SL lo siguen protegiendo. Un PANICO de grupo lo desmarca solo.", "Unticked = the group does not replicate (paused). The cap and the no-SL watcher still protect it. A group PANIC unticks it by itself." },
            { "Tope $/cuenta", "Cap $/account" },
            { "Perdida maxima del dia por cuenta de ESTE grupo. Vacio o 0 = usa el tope general de Ajustes. Si salta: panico solo de este grupo (y los que comparten su maestra).", "Maximum daily loss per account for THIS group. Empty or 0 = uses the general cap from Settings. If it trips: panic for this group only (and those sharing its master)." },
            { "Tope solo aviso", "Cap warns only" },
            { "El tope de este grupo solo avisa en el log, sin panico. Pensado para cuentas que ya controla el sello del Centinela.", "This group's cap only warns in the log, with no panic. Meant for accounts already governed by the Centinela seal." },
            { "Cupo", "Quota" },
            { "Cupo de contratos por cuenta y dia de ESTE grupo (micros / minis). Vacio = el general de Ajustes. 0 = sin cupo. La maestra usa el mas estricto de sus grupos.", "Contract quota per account per day for THIS group (micros / minis). Empty = the general one from Settings. 0 = no quota. The master uses the strictest of its groups." },
            { "🛑 PANICO GRUPO", "🛑 GROUP PANIC" },
            { "Aplana las cuentas de ESTE grupo (y de los grupos con la misma maestra) y los pausa. El resto de grupos sigue. Dos clics: el primero arma, el segundo dispara.", "Flattens the accounts of THIS group (and of the groups with the same master) and pauses them. The other groups carry on. Two clicks: the first arms, the second fires." },
            { "Este grupo aun no esta guardado. Pulsa GUARDAR Y APLICAR primero (o usa el PANICO general).", "This group is not saved yet. Press SAVE AND APPLY first (or use the general PANIC)." },
            { "¿SEGURO? PULSA OTRA VEZ", "SURE? PRESS AGAIN" },
            { "Centinela: plan SELLADO", "Centinela: SEALED plan" },
            { "cuentas selladas aqui", "sealed accounts here" },
            { "su tope de Guardian solo registra", "their Guardian cap only logs" },
            { "Centinela: sin sellar (Guardian aplica sus reglas)", "Centinela: not sealed (Guardian applies its rules)" },
            { "Centinela: no cargado en este NinjaTrader (Guardian aplica sus reglas)", "Centinela: not loaded in this NinjaTrader (Guardian applies its rules)" },
            { "Cerradas hoy por el Centinela (no se les replica nada que abra)", "Closed today by the Centinela (nothing that opens is replicated to them)" },
            { "ALINEADO: iguala tu stop de emergencia con el sello del Centinela. Mientras no se iguale, esa familia NO se engancha.", "ALIGNMENT: match your emergency stop to the Centinela seal. Until they match, that family is NOT hooked up." },
            { "Hoy", "Today" },
            { "peor cuenta", "worst account" },
            { "tope", "cap" },
            { "solo aviso", "warning only" },
            { "sin tope", "no cap" },
            { "PANICO · guardia activa", "PANIC · guard active" },
            { "TOPE ROTO", "CAP BREACHED" },
            { "SIN GUARDAR", "UNSAVED" },
            { "PAUSADO", "PAUSED" },
            { "SIN ENGANCHAR", "NOT HOOKED UP" },
            { "REPLICANDO", "REPLICATING" },
            { "Cuentas detectadas", "Accounts detected" },
            { "Selecciona una cuenta como Master.", "Select an account as Master." },
            { "Ratio inválido en: ", "Invalid ratio in: " },
            { "Pon un número mayor que 0 (p.ej. 1.0 = mismo tamaño que el master).", "Enter a number greater than 0 (e.g. 1.0 = same size as the master)." },
            { "Tope de grupo invalido en: ", "Invalid group cap in: " },
            { ". Pon un numero en $ (vacio o 0 = usa el tope general).", ". Enter a number in $ (empty or 0 = uses the general cap)." },
            { "Cupo: entero >= 0 o vacio.", "Quota: whole number >= 0 or empty." },
            { "Grupos", "Groups" },
            { "Grupos no validos: ", "Invalid groups: " },
            { "Tope de seguridad inválido: pon un número en $ (0 = sin tope).", "Invalid safety cap: enter a number in $ (0 = no cap)." },
            { "SL emergencia inválido: pon ticks enteros (0 = solo aviso).", "Invalid emergency SL: enter whole ticks (0 = warning only)." },
            { "Instrumento(s) no reconocido(s): ", "Unrecognised instrument(s): " },
            { "\n¿Seguro que están bien escritos? (ej.: el oro micro es MGC)", "\nAre you sure they are spelled right? (e.g. micro gold is MGC)" },
            { "No puedes apagar los dos tipos de contrato: no se podria operar nada. Deja al menos uno encendido.", "You cannot turn off both contract types: nothing could be traded. Leave at least one on." },
            { "Tope de contratos", "Contract cap" },
            { "TOPE DE CONTRATOS ALCANZADO", "CONTRACT CAP REACHED" },
            { "No se abre nada hasta que rearmes. Cerrar y reducir siguen funcionando.", "Nothing opens until you re-arm. Closing and reducing still work." },
            { "Cuentas sin cupo hoy", "Accounts out of quota today" },
            { "Esas cuentas dejan de recibir hasta que rearmes. Las demas siguen operando.", "Those accounts stop receiving until you re-arm. The others keep trading." },
            { "He puesto el tope de MICROS en {0}, que es el equivalente a {1} minis. Cambialo si no es lo que quieres.", "I have set the MICROS cap to {0}, the equivalent of {1} minis. Change it if that is not what you want." },
            { "Con {0} micros no sale ni un mini entero, asi que los MINIS quedan bloqueados. Si vas a operar minis, escribe su tope a mano.", "{0} micros do not make even one whole mini, so MINIS are blocked. If you are going to trade minis, type their cap in by hand." },
            { "He puesto el tope de MINIS en {0}, que es el equivalente a {1} micros. Cambialo si no es lo que quieres.", "I have set the MINIS cap to {0}, the equivalent of {1} micros. Change it if that is not what you want." },
            { "Reintentar", "Retry" },
            { "Actualizar ahora", "Update now" },
            { "Para actualizar hay que CERRAR NinjaTrader un momento; se abrira solo al terminar.\n\nAntes de seguir:\n• cierra tus posiciones o asegurate de que TODAS tienen su stop en el servidor\n• guarda lo que tengas a medias\n\n¿Actualizamos ahora?", "To update, NinjaTrader has to CLOSE for a moment; it will reopen by itself when done.\n\nBefore continuing:\n• close your positions or make sure ALL of them have their stop on the server\n• save any unfinished work\n\nUpdate now?" },
            { "Elbeno Guardian — actualizar", "Elbeno Guardian — update" },
            { "Actualizando…", "Updating…" },
            { "⬆️ Hay una versión nueva disponible: ", "⬆️ A new version is available: " },
            { "Cuenta", "Account" },
            { "Grupo", "Group" },
            { "Licencia", "Licence" },
            { "Enciende o apaga la replicación. Rige al pulsar GUARDAR Y APLICAR.", "Turns replication on or off. Takes effect when you press SAVE AND APPLY." },
            { "Ajustes de riesgo", "Risk settings" },
            { "cupo", "quota" },
            { "todos los activos", "all instruments" },
            { "portero", "gatekeeper" },
            { "REARMAR", "RE-ARM" },
            { "Da un cupo de contratos nuevo y vuelve a permitir abrir.", "Grants a fresh contract quota and allows opening again." },
            { "CUENTAS", "ACCOUNTS" },
            { "GRUPOS", "GROUPS" },
            { "AJUSTES", "SETTINGS" },
            { "LOG", "LOG" },
            { "GUARDIÁN MUERTO", "GUARDIAN DEAD" },
            { "Otra copia del Guardián ha tomado el mando: esta ventana ya no protege nada. Ciérrala y abre la nueva (Ctrl+Alt+J).", "Another copy of the Guardian has taken over: this window no longer protects anything. Close it and open the new one (Ctrl+Alt+J)." },
            { "P&L hoy", "P&L today" },
            { "Realizado", "Realized" },
            { "Flotante", "Open P&L" },
            { "Saldo", "Balance" },
            { "Ops", "Trades" },
            { "Contratos", "Contracts" },
            { "La cuenta que se copia. Sin grupos, solo una.", "The account that is copied. Without groups, only one." },
            { "Las cuentas que reciben la copia.", "The accounts that receive the copy." },
            { "Esclava: su grupo. Maestra: el grupo o grupos que encabeza, separados por coma. Vacío = modo clásico.", "Slave: its group. Master: the group or groups it leads, separated by commas. Empty = classic mode." },
            { "Tamaño de la copia: 1.0 = el mismo que el master.", "Size of the copy: 1.0 = the same as the master." },
            { "Contratos usados hoy / cupo de la cuenta en el instrumento que opera.", "Contracts used today / the account's quota in the instrument it trades." },
            { "Tope de pérdida diario por cuenta ($)", "Daily loss cap per account ($)" },
            { "Pérdida máxima del día por cuenta. 0 = sin tope.", "Maximum daily loss per account. 0 = no cap." },
            { "SL de emergencia (ticks)", "Emergency SL (ticks)" },
            { "Stop de emergencia por operación, en ticks. 0 = solo aviso.", "Emergency stop per trade, in ticks. 0 = warning only." },
            { "Activos permitidos", "Allowed instruments" },
            { "Separados por coma (ej. NQ,ES,GC). Vacío = todos.", "Separated by commas (e.g. NQ,ES,GC). Empty = all." },
            { "Tope de contratos por cuenta", "Contract cap per account" },
            { "Contratos por cuenta y día. 0 = sin tope. 1 mini = 10 micros.", "Contracts per account per day. 0 = no cap. 1 mini = 10 micros." },
            { "Portero: SL de emergencia a las posiciones sin ATM", "Gatekeeper: emergency SL on positions without an ATM" },
            { "Idioma", "Language" },
            { "GUARDAR Y APLICAR", "SAVE AND APPLY" },
            { "RESET DATOS", "RESET DATA" },
            { "Limpia la contabilidad interna y re-engancha de cero con la configuración vigente.", "Clears the internal bookkeeping and hooks up again from scratch with the current settings." },
        };

        // Translation dictionaries by language code. Spanish is the source language, so ES is never stored here.
        // English uses the EN table itself, so T (which only reads DICTS) also shows English.
        private static readonly Dictionary<string, Dictionary<string, string>> DICTS = new Dictionary<string, Dictionary<string, string>>
        {
            { "EN", EN },
        };

        /// <summary>Resolve a Spanish source string for display. Returns the Spanish text when no translation exists.</summary>
        public static string T(string es)
        {
            // A null key is answered with null before Lang is consulted, so the result is null in
            // every language. The check has to come first because a Dictionary lookup with a null
            // key throws ArgumentNullException. The Lang test on the next lines uses ordinal,
            // case-sensitive string equality. So "es" or "Es" does not count as Spanish and goes
            // on to the dictionary lookup. DICTS has no entry for those codes, so that lookup
            // misses and the caller still gets the Spanish text back.
            if (es == null) { return null; }
            // Spanish is the source language and has no dictionary, so it is returned unchanged
            // without any lookup.
            if (Lang == "ES") { return es; }
            // Receives the per-language table from DICTS.TryGetValue. It is read only after that
            // call returns true, so a language code missing from DICTS never reaches
            // d.TryGetValue. If DICTS were declared above EN, the "EN" entry would hold null and
            // d.TryGetValue would throw NullReferenceException. Every call with Lang set to "EN"
            // would then fail. The same would happen if a null table were ever registered for some
            // code.
            Dictionary<string, string> d;
            // Receives the translated text, and is returned only when both TryGetValue calls in
            // the combined condition succeed. The && operator short-circuits, so the key lookup
            // runs only for a known language. For example, with Lang "EN" and key "Grupo", DICTS
            // yields the EN table and v becomes "Group". With Lang "EN" and a key that has no
            // entry, the second TryGetValue returns false and v is not used.
            string v;
            // Both lookups must succeed; an unknown language code or a missing key falls through
            // to the Spanish text.
            if (DICTS.TryGetValue(Lang, out d) && d.TryGetValue(es, out v)) { return v; }
            // Both kinds of miss end here: a language code with no table, or a key that table
            // lacks. The caller gets back the very Spanish string it passed in. For example, with
            // Lang "FR", T("Grupo") returns "Grupo" unchanged. Because lookups compare text
            // exactly, a caller that runs string.Format before translating will miss the catalog
            // whenever the arguments change the text. The template with its {0} placeholders has
            // to be translated first and formatted afterwards. The English templates keep the same
            // placeholder numbers for that reason.
            return es;
        }

        /// <summary>Resolve a generated UI string for display, with English fallback for keys missing a dictionary entry.</summary>
        public static string TG(string es)
        {
            // A null key returns null in every language instead of reaching a dictionary lookup,
            // which would throw on a null key.
            if (es == null || Lang == "ES") { return es; }
            // Plays the same role as in T: it holds the table for Lang when DICTS knows the code.
            // Today DICTS has only the "EN" entry, and that entry is the EN table itself. So for
            // Lang "EN" the first lookup and the fallback on the next lines read the same
            // dictionary. The two paths differ only when Lang is a code other than "ES" that DICTS
            // does not contain.
            Dictionary<string, string> d;
            // Is shared by the language lookup and the EN lookup that follows. Each TryGetValue
            // writes to it on every call, so the value left over from a failed first lookup never
            // leaks into the result. It is returned only right after a TryGetValue that returned
            // true.
            string v;
            // Succeeds only when Lang names a table in DICTS and that table holds the exact key.
            // For example, with Lang "EN", TG("PARADO") returns "STOPPED" from this line. With
            // Lang "en" in lower case, the code is not a DICTS key, because the default string
            // comparer is case-sensitive. In that case the call moves on to the EN fallback.
            if (DICTS.TryGetValue(Lang, out d) && d.TryGetValue(es, out v)) { return v; }
            // The English table is consulted only after the active language misses, so a listed
            // key shows in English even when Spanish is not chosen.
            if (EN.TryGetValue(es, out v)) { return v; }
            // Is reached when the key appears in no table that was consulted. This applies to
            // Spanish text that was never catalogued, and it applies whatever Lang holds. Example:
            // Lang "FR" and TG("Grupo") miss DICTS, then hit EN and return "Group". The same call
            // through T returns "Grupo". A new catalog entry must be added to the EN initializer
            // with a key that is not already there. A repeated key makes the initializer's Add
            // throw ArgumentException during type initialization. Every later use of the class
            // would then fail with TypeInitializationException.
            return es;
        }
    }
}
