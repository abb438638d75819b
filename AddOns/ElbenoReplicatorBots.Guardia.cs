#region Using declarations
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicatorBots : AddOnBase
    {
        private void ArrancarGuardia(bool soyAplanadorIni)
        {
            // Local copy because a promotion can flip it inside the thread. The finally block
            // reads the final value to decide whether this thread owns the lock file.
            bool soyAplanador = soyAplanadorIni;
            var t = new Thread(() =>
            {
                // Count of consecutive passes with nothing live in any account. It is declared
                // outside the try so the finally block can still read it after an exception.
                int estables = 0;
                try
                {
                    // vueltas drives the back-off: the first 12 passes sleep 500 ms (about 6 s of
                    // fast polling), then 3000 ms each. Starting ultimoAviso at MinValue makes the
                    // reminder and beep fire on the very first pass.
                    int vueltas = 0; DateTime ultimoAviso = DateTime.MinValue;
                    while (guardiaActiva)
                    {
                        panicoSoyAplanador = soyAplanador;   // v1.7.3: para saber si somos aplanador fuera del bucle
                        // El aplanador RENUEVA el candado cada ciclo para que los demas sepan que sigue trabajando.
                        if (soyAplanador) { try { File.SetLastWriteTimeUtc(Path.Combine(Globals.UserDataDir, "guardian-panico.lock"), DateTime.UtcNow); } catch { } }
                        // PROMOCION: si no soy el aplanador y no hay panico activo en otro replicador,
                        // me PROMUEVO a aplanador y termino el trabajo.
                        if (!soyAplanador)
                        {
                            if (!HayPanicoActivoEnOtroReplicador())
                            {
                                try
                                {
                                    // This path must match the one touched at the top of each pass
                                    // and deleted in finally. The 120 s expiry works because a
                                    // live flattener keeps refreshing the write time, so only a
                                    // lock left behind by a stopped flattener gets old enough to
                                    // delete.
                                    string lockFile = Path.Combine(Globals.UserDataDir, "guardian-panico.lock");
                                    // Un candado huerfano se borra pasados 120s. La edad se mira con el
                                    // candado abierto en exclusiva: otro vigilante que lo vio caducado a
                                    // la vez no puede borrar el que acaba de crear quien se promociono.
                                    try { if (File.Exists(lockFile)) using (new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.Delete)) if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(lockFile)).TotalSeconds > 120.0) File.Delete(lockFile); } catch { }
                                    // FileMode.CreateNew throws if the lock file already exists,
                                    // so when several replicators try to promote in the same
                                    // instant only one creates it. The others land in the empty
                                    // catch, keep soyAplanador false and only watch this pass.
                                    using (var fs = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write))
                                    using (var sw = new StreamWriter(fs)) sw.Write(GetType().Name);
                                    soyAplanador = true;
                                    Log("PANICO: el aplanador anterior desaparecio sin plano confirmado — ME PROMOCIONO a aplanador y termino el trabajo.");
                                }
                                catch { }   // alguien se me adelanto en la promocion -> me quedo de vigilante este ciclo
                            }
                        }
                        // Set to true by anything live, unreadable or throwing in any account
                        // during this pass. One such account is enough to break the clean streak.
                        bool hay = false;
                        foreach (var acc in CuentasPanicoSnapshot())
                        {
                            try
                            {
                                List<Order> ordenes;
                                try { ordenes = acc.Orders?.ToList() ?? new List<Order>(); }
                                catch (InvalidOperationException) { hay = true; continue; }   // v1.7.1: colección del API de NT8 modificada -> reintento, NUNCA se traga
                                // Market closing orders are left out so a close already sent is
                                // not cancelled. They are tracked separately in marketVivoCierre
                                // and stop a new flatten from being queued.
                                var pendVivas = ordenes.Where(o => o != null && IsActiveState(o.OrderState) && (o.OrderType != OrderType.Market || !EsOrdenDeCierre(o))).ToList();   // todo lo vivo salvo los cierres a mercado ya en vuelo
                                bool marketVivoCierre = ordenes.Any(o => o != null && IsActiveState(o.OrderState) && o.OrderType == OrderType.Market && EsOrdenDeCierre(o));  // v1.7.3: un cierre Market ya enviado SIGUE al trader -> en juego de posicion
                                if (pendVivas.Count > 0)
                                {
                                    hay = true;
                                    // Watchers still mark the pass as not flat, but only the
                                    // flattener cancels, so two replicators never cancel the same
                                    // orders.
                                    if (soyAplanador)
                                    {
                                        Log($"PANICO {acc.Name}: cancelo {pendVivas.Count} orden(es) viva(s)");
                                        try { acc.Cancel(pendVivas); } catch (Exception cx) { Log($"PANICO {acc.Name} Cancel ERROR: {cx.Message}"); }
                                    }
                                }
                                List<Position> poss;
                                try { poss = acc.Positions?.ToList() ?? new List<Position>(); }
                                catch (InvalidOperationException) { hay = true; continue; }   // v1.7.1: lista de posiciones incompleta = ciego -> reintento, nunca guardia verde
                                // Instrumentos con posicion abierta, uno por instrumento.
                                var instrsActivos = poss.Where(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null).GroupBy(p => p.Instrument.FullName).Select(g => g.First().Instrument).ToList();
                                // instrsActivos holds one instrument per FullName, so AplanarPorInstrumento
                                // gets each instrument once even if several position rows share
                                // it.
                                if (instrsActivos.Count > 0)
                                {
                                    hay = true;
                                    bool progresoCierre = HayProgresoDeCierre(acc, poss);
                                    if (marketVivoCierre || progresoCierre)
                                    {
                                        // Si ya hay un cierre en vuelo, o la posicion baja entre pasadas (llena en curso), se espera sin encolar otro.
                                        if ((DateTime.Now - ultimoAviso).TotalSeconds >= 30) Log($"PANICO {acc.Name}: " + (progresoCierre ? "posicion bajando entre pasadas (cierre llenando)" : "cierre a mercado aun en vuelo") + " — espero (no encolo otro)");
                                    }
                                    else if (soyAplanador && PuedoAplanar(acc.Name))
                                    {
                                        foreach (var p in poss.Where(p => p != null && p.MarketPosition != MarketPosition.Flat))
                                            Log($"PANICO {acc.Name}: aplano {p.MarketPosition} {Math.Abs(p.Quantity)} {p.Instrument?.MasterInstrument?.Name}");
                                        // v1.7.0: un Flatten POR INSTRUMENTO, MNQ al final.
                                        Log($"PANICO {acc.Name}: Flatten instrumento a instrumento ({instrsActivos.Count}), MNQ al final si aplica: {string.Join(", ", OrdenParaCierre(instrsActivos).Select(i => i.FullName))}");
                                        AplanarPorInstrumento(acc, instrsActivos, "");
                                    }
                                }
                            }
                            catch (Exception ex) { hay = true; Log($"PANICO {acc.Name} ERROR: {ex.Message}"); }
                        }
                        // The log fires only when the streak reaches exactly 2. A third or later
                        // clean pass adds to the count without logging again.
                        if (!hay) { estables++; if (estables == 2) Log("✅ PANICO: plano confirmado 2 veces. GUARDIA sigue vigilando reentradas del bot."); }
                        else
                        {
                            // Something live after a confirmed flat is reported as a re-entry, and
                            // the streak starts again from zero.
                            if (estables >= 2) Log("⚔️ GUARDIA: REENTRADA detectada (¿bot activo en el master?) — aniquilada.");
                            estables = 0;
                        }
                        // Only this block updates ultimoAviso. The "espero" message above uses the
                        // same timer, so it appears only on passes where this reminder is also
                        // due, about every 30 s.
                        if ((DateTime.Now - ultimoAviso).TotalSeconds >= 30)
                        {
                            ultimoAviso = DateTime.Now;
                            Log("🟠 GUARDIA ACTIVA: desactiva la(s) estrategia(s) en NT8 (pestaña Estrategias) y pulsa TERMINAR GUARDIA en la ventana del replicador.");
                            try { System.Console.Beep(1100, 400); } catch { }
                        }
                        Thread.Sleep(vueltas++ < 12 ? 500 : 3000);
                    }
                    // A green finish needs at least two clean passes in a row at the moment
                    // guardiaActiva went false. One clean pass alone still ends in the unconfirmed
                    // branch.
                    if (estables >= 2) Log(panicoTotal ? "✅ GUARDIA TERMINADA por el trader con todo plano. Replicador APAGADO (Enabled=false)." : "✅ GUARDIA TERMINADA por el trader con todo plano. Grupo(s) [" + PanicoGruposTexto + "] PAUSADO(S): reactivalos en el panel cuando lo revises; el resto de grupos sigue igual.");
                    else
                    {
                        // Si quedo algo vivo lo decimos; si no, ADMITIMOS que no pudimos confirmar.
                        var vivas = new List<string>();
                        // This last sweep reads positions only, not orders, so an empty list does
                        // not prove no order is still live.
                        foreach (var acc in CuentasPanicoSnapshot())
                        {
                            try
                            {
                                foreach (var p in (acc.Positions?.ToList() ?? new List<Position>()).Where(p => p != null && p.MarketPosition != MarketPosition.Flat))
                                    vivas.Add($"{acc.Name}: {p.MarketPosition} {Math.Abs(p.Quantity)} {p.Instrument?.MasterInstrument?.Name}");
                            }
                            catch { vivas.Add(acc.Name + ": (no se pudo leer la posicion)"); }
                        }
                        if (vivas.Count > 0)
                            Log("🚨 GUARDIA TERMINADA SIN confirmar plano — quedan ABIERTAS: " + string.Join(" | ", vivas) + " — revisalas a mano (NT8 / R Trader Pro).");
                        else
                            Log("🚨 GUARDIA TERMINADA SIN confirmar plano (2 pasadas limpias seguidas) — pero el ultimo barrido no encuentra posiciones abiertas; puede quedar alguna orden viva. Revisa NT8 / R Trader Pro por si acaso.");
                    }
                }
                catch (Exception gx) { Log("PANICO hilo ERROR: " + gx.Message); }
                finally
                {
                    // State is reset here so it also happens when the loop ends through an
                    // exception. All fields are cleared together under panicoLock.
                    lock (panicoLock) { panicoEnCurso = false; guardiaActiva = false; panicoTotal = false; panicoCuentas.Clear(); panicoNombres.Clear(); panicoGrupos.Clear(); }
                    // Uses the possibly promoted value, so a replicator that took over during the
                    // guard also owns the cleanup of the lock file.
                    if (soyAplanador)
                    {
                        // SOLO se borra el candado con la guardia VERDE (se cerro todo);
                        // si se pulso TERMINAR GUARDIA sin plano confirmado, el candado se deja en disco y caduca
                        // solo a los 120s, para que el otro replicador siga mirando hasta que todo este plano.
                        if (estables >= 2) { try { File.Delete(Path.Combine(Globals.UserDataDir, "guardian-panico.lock")); } catch { } }
                        else Log("PANICO: candado compartido se DEJA en disco hasta caducar (~120s) — puede haber cierres aun en vuelo y el otro replicador no debe pisarlos.");
                    }
                    OnStateChanged?.Invoke();
                }
            })
            { IsBackground = true };
            // IsBackground lets the process exit even while the guard loop is still running.
            t.Start();
        }

        // --------------------------------------------------------------------
        // FILTRO POR INSTRUMENTO: lista separada por comas, punto y coma o
        // espacios; vacio = sin filtro. Se compara con MasterInstrument.Name.
        // --------------------------------------------------------------------
        internal static HashSet<string> ParseInstrumentos(string s)
        {
            // null means no filter. Blank input, or input made only of separators, gives null too.
            // Example: "MNQ; es ,NQ" gives {MNQ, es, NQ}, matched ignoring case.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                r.Add(t.Trim());
            return r.Count > 0 ? r : null;
        }

        private HashSet<string> FiltroInstrumentos(ReplicatorConfig c)
        {
            return ParseInstrumentos(c?.Instrumentos);
        }

        private bool InstrumentoPermitido(Order ord)
        {
            // The filter is parsed again on every call, so a change to config.Instrumentos takes
            // effect on the next order without a restart.
            var f = FiltroInstrumentos(config);
            if (f == null) return true;
            // With a filter set, an order with no instrument name is looked up as an empty string.
            return f.Contains(ord?.Instrument?.MasterInstrument?.Name ?? "");
        }

        // --------------------------------------------------------------------
        // Validación de licencia: se re-comprueba cada 6 h contra el servidor;
        // sin red vale el último sello FIRMADO durante 72 h.
        // --------------------------------------------------------------------
        public static string UrlServidorPublica()
        {
            return ServidorLicencias();
        }

        private static string ServidorLicencias()
        {
            // Se puede sobrescribir con guardian-server.txt: solo HTTPS y solo el dominio autorizado o sus sub-dominios.
            try
            {
                // Any failure (no file, unreadable file, bad URI, non-https scheme, host outside
                // the authorised domain) falls through to the built-in address. A trailing slash
                // is stripped so the "/api/..." paths append cleanly.
                string f = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-server.txt");
                if (System.IO.File.Exists(f))
                {
                    string u = System.IO.File.ReadAllText(f).Trim();
                    Uri uri;
                    if (Uri.TryCreate(u, UriKind.Absolute, out uri) && uri.Scheme == "https"
                        && (uri.Host.Equals("licensing-host.example", StringComparison.OrdinalIgnoreCase)
                            || uri.Host.EndsWith(".licensing-host.example", StringComparison.OrdinalIgnoreCase)))
                        return u.TrimEnd('/');
                }
            }
            catch { }
            return "https://api.licensing-host.example";
        }

        private static string HuellaMaquina()
        {
            try
            {
                string g = "";
                // Registry64 makes a 32-bit process read the same MachineGuid as a 64-bit one. A
                // missing value is hashed as an empty guid rather than failing.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    g = k?.GetValue("MachineGuid") as string ?? "";
                // SHA-256 of "guid|machine name", keeping only the first 8 bytes: 16 hex
                // characters with the dashes removed.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(g + "|" + Environment.MachineName)), 0, 8).Replace("-", "");
            }
            catch { return "SIN-HUELLA"; }
        }

        // Sello de licencia del replicador: token, firma y hora de captura.
        private string RutaSelloLicencia
        {
            get { return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-lic-" + GetType().Name + ".txt"); }
        }

        // Verificación OFFLINE de un sello firmado: demuestra que lo emitió el servidor
        private string VerificaSelloLic(string token, string firmaB64)
        {
            // Returns null only when every check passes. Otherwise it returns a short code that
            // MotivoLicencia prefixes with "LICENCIA FIRMA_".
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(firmaB64)) return "SIN_FIRMA";
            try
            {
                var p = new System.Security.Cryptography.RSAParameters { Modulus = Convert.FromBase64String(ElbenoReplicator.LIC_PUB_MOD), Exponent = Convert.FromBase64String(ElbenoReplicator.LIC_PUB_EXP) };
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(p);
                    // The signature is checked before the token is split, so the key, fingerprint
                    // and expiry fields are only read from signed content.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(token), Convert.FromBase64String(firmaB64), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)) return "FALSA";
                }
                var f = token.Split(new[] { '|' });
                // The token must be exactly "v1|key|fingerprint|expiry". The expiry is Unix
                // seconds in UTC.
                if (f.Length != 4 || f[0] != "v1") return "FORMATO";
                if (!string.Equals((f[1] ?? "").Trim(), (config?.Licencia ?? "").Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)) return "OTRA_CLAVE";
                if (!string.Equals(f[2], HuellaMaquina(), StringComparison.OrdinalIgnoreCase)) return "OTRA_MAQUINA";
                long exp;
                if (!long.TryParse(f[3], out exp)) return "EXP_MALO";
                // Strictly greater, so a token is still accepted in the exact second of its
                // expiry.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return "CADUCADO";
                return null;   // FIRMA_OK
            }
            catch { return "ERROR"; }
        }

        // null = activa (o aun no toca re-comprobar); si no, el motivo del cierre
        private string MotivoLicencia(bool forzar = false)
        {
            string clave = (config?.Licencia ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(clave)) return "SIN_CLAVE (pon tu licencia JG-... en el panel)";
            // Re-check every 6 h. ultimaValidacionLic is set only after a verified success, so a
            // failed check is retried on the next call. forzar skips the wait.
            if (!forzar && (DateTime.Now - ultimaValidacionLic).TotalHours < 6) return null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/licencias/validar");
                // The call is synchronous on the caller's thread. The 7 s limits bound how long it
                // can block on connect and on read.
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 7000; req.ReadWriteTimeout = 7000;
                byte[] body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, string> {
                    { "clave", clave }, { "huella", HuellaMaquina() } }));
                using (var os = req.GetRequestStream()) os.Write(body, 0, body.Length);
                string json;
                using (var resp = req.GetResponse())
                using (var sr = new System.IO.StreamReader(resp.GetResponseStream())) json = sr.ReadToEnd();
                var d = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                // "activa" must deserialize as a real JSON boolean true. The string "true" does
                // not count.
                if (d != null && d.ContainsKey("activa") && d["activa"] is bool && (bool)d["activa"])
                {
                    var tk = d.ContainsKey("token") ? d["token"] as string : null;
                    var fm = d.ContainsKey("firma") ? d["firma"] as string : null;
                    string vr = VerificaSelloLic(tk, fm);
                    // A server answer of active is not enough on its own. The token must also pass
                    // signature, key, machine and expiry checks.
                    if (vr != null) return "LICENCIA FIRMA_" + vr;   // solo un sello VERIFICADO con la clave pública cuenta
                    ultimaValidacionLic = DateTime.Now;
                    // Stamp file layout: line 1 token, line 2 signature, line 3 capture time in
                    // UTC round-trip format. A failed write is ignored and only weakens offline
                    // use later.
                    try { File.WriteAllText(RutaSelloLicencia, tk + Environment.NewLine + fm + Environment.NewLine + DateTime.UtcNow.ToString("o")); } catch { }   // sello FIRMADO para uso offline
                    return null;
                }
                string motivo = d != null && d.ContainsKey("motivo") ? d["motivo"] as string : "RECHAZADA";
                return "LICENCIA " + motivo;
            }
            catch
            {
                // Any exception reaches here, including the WebException that GetResponse throws
                // for HTTP error statuses. So a server error reply is also handled through the
                // offline stamp.
                try
                {
                    if (File.Exists(RutaSelloLicencia))   // sin red: vale el último sello FIRMADO (72h de gracia)
                    {
                        var ln = File.ReadAllLines(RutaSelloLicencia);
                        // A stamp with fewer than 3 lines gives the grace-exhausted message.
                        if (ln.Length >= 3)
                        {
                            string fg = VerificaSelloLic(ln[0], ln[1]);
                            var cap = DateTime.Parse(ln[2].Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                            // Two limits apply: 72 h from capture, and the token's own expiry,
                            // which VerificaSelloLic checks again. Example: captured Monday 10:00
                            // UTC, valid offline until Thursday 10:00 UTC unless the token expires
                            // first.
                            if (fg == null && (DateTime.UtcNow - cap).TotalHours < 72) return null;
                        }
                        return "SIN_CONEXION y gracia de 72h agotada (o sello sin firma valida)";
                    }
                }
                catch { }
                // Reached when there is no stamp file, or when reading or parsing it throws.
                return "SIN_CONEXION (no se pudo validar la licencia nunca)";
            }
        }

        // --------------------------------------------------------------------
        // Eventos al central: los avisos del replicador de los tipos de
        // TIPOS_AVISO se mandan tambien al servidor, como mucho uno por tipo
        // cada 30 s. Best-effort: falla en silencio (timeout corto, en un hilo
        // del pool). La corriente normal de Log no se manda.
        // --------------------------------------------------------------------
        private void EmpujarAvisoCentral(string linea)
        {
            // Events go out only with a licence key. Lines matching no type in TIPOS_AVISO are
            // never sent.
            try
            {
                string clave = config?.Licencia;
                if (string.IsNullOrWhiteSpace(clave)) return;
                string tipo = null;
                // The first matching type in TIPOS_AVISO order decides which 30 s slot the line
                // uses.
                foreach (var t in TIPOS_AVISO) if (linea.Contains(t)) { tipo = t; break; }
                if (tipo == null) return;
                // The time is stored before the request is queued, so a send that fails still uses
                // up that type's 30 s slot.
                lock (ultimoAvisoCentral)
                {
                    DateTime previo;
                    if (ultimoAvisoCentral.TryGetValue(tipo, out previo)
                        && (DateTime.Now - previo).TotalSeconds < 30) return;
                    ultimoAvisoCentral[tipo] = DateTime.Now;
                }
                // The network call runs on a pool thread so the caller never waits on it. The key
                // and line are captured by the closure.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/eventos");
                        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 6000;
                        byte[] body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, string> {
                        { "clave", clave.Trim().ToUpperInvariant() }, { "huella", HuellaMaquina() }, { "texto", "[BOTS] " + linea } }));
                        using (var os = req.GetRequestStream()) os.Write(body, 0, body.Length);
                        // The response is disposed unread to release the connection. Its status is
                        // not checked.
                        using (req.GetResponse()) { }
                    }
                    catch { }
                });
            }
            catch { }
        }
        // --------------------------------------------------------------------
        // Avisos de aperturas y cierres de los BOTS en las cuentas maestras.
        // Por cada cuenta conectada desde hace al menos 30 s se cuentan las
        // aperturas y cierres del dia de referencia y se avisa de los nuevos.
        // Fail-open total: excepción tragada, la vigilancia sigue como siempre.
        // --------------------------------------------------------------------
        private void VigilarEntradasBots()
        {
            try
            {
                if (config == null || !config.AvisarEntradas) return;
                foreach (var acc in masterAccounts)
                {
                    bool conectada = false;
                    try { conectada = acc.Connection != null && acc.Connection.Status == ConnectionStatus.Connected; } catch { }
                    // Connection time is tracked per account and dropped on disconnect, so every
                    // reconnect starts the 30 s settle period again.
                    if (!conectada) { avisosConectadaDesde.Remove(acc.Name); }
                    else if (!avisosConectadaDesde.ContainsKey(acc.Name)) avisosConectadaDesde[acc.Name] = DateTime.Now;
                    // Forgetting the counts makes the first refresh after a stable connection set
                    // a baseline only. Executions loaded on connect are then not sent as new
                    // alerts.
                    if (!conectada || (DateTime.Now - avisosConectadaDesde[acc.Name]).TotalSeconds < 30)
                    {
                        // Sin conexion estable se olvidan los conteos: el siguiente refresco vuelve a fijar la base.
                        opsNotificadas.Remove(acc.Name);
                        cierresNotificados.Remove(acc.Name);
                        continue;
                    }
                    DateTime hoy = DateTime.Now.Date;
                    try
                    {
                        // Las ejecuciones se COPIAN bajo lock y se iteran FUERA.
                        List<Execution> ejecuciones;
                        // The copy is made under the collection's own lock. Filtering and sorting
                        // run on the copy so the lock is held only briefly.
                        lock (acc.Executions) ejecuciones = acc.Executions.ToList();
                        var operaciones = ejecuciones.Where(x => x != null).ToList();
                        // Si no hay ejecuciones de hoy, el dia de referencia es el ultimo con ejecuciones.
                        DateTime diaRef = hoy;
                        // With no executions today, the latest day that has executions becomes the
                        // reference day.
                        if (operaciones.Count > 0 && !operaciones.Any(x => x.Time.Date == hoy))
                            diaRef = operaciones.Max(x => x.Time.Date);
                        var opsRef = operaciones.Where(x => x.Time.Date == diaRef).OrderBy(x => x.Time).ToList();   // orden explicito por hora
                        int aperturas = 0, cierres = 0;
                        // The walk starts at zero, so a position carried in from an earlier day is
                        // not included.
                        int netaRef = 0;           // neta de contratos, con +long y -short, en el dia de referencia
                        Execution ultimaApertura = null, ultimoCierre = null;
                        double precioEntrada = 0;
                        bool ladoLong = false;
                        string botApertura = null;
                        foreach (var ex in opsRef)
                        {
                            int prev = netaRef;
                            // Example: Long 2, Short 1, Short 1 gives net 2, 1, 0: one opening,
                            // one close. A single fill from +1 to -1 crosses zero without reaching
                            // it and counts as neither.
                            netaRef += ex.MarketPosition == MarketPosition.Long ? ex.Quantity : -ex.Quantity;
                            // Entry price and side are overwritten at each opening, so they always
                            // belong to the latest opening of the day.
                            if (prev == 0 && netaRef != 0) { aperturas++; ultimaApertura = ex; precioEntrada = ex.Price; ladoLong = netaRef > 0; try { botApertura = NombreEstrategiaDe(ex.Order); } catch { } }   // la estrategia de la apertura, para nombrar al bot
                            else if (prev != 0 && netaRef == 0) { cierres++; ultimoCierre = ex; }
                        }
                        NotificarEntradaSiToca(acc.Name, aperturas, ultimaApertura, botApertura);
                        NotificarCierreSiToca(acc.Name, cierres, ultimoCierre, precioEntrada, ladoLong, botApertura);
                    }
                    catch { }
                }
            }
            catch { }
        }

        public void NotificarCierreSiToca(string cuenta, int cierresHoy, Execution ultimoCierre, double precioApertura, bool ladoLong, string bot)
        {
            try
            {
                if (config == null || string.IsNullOrEmpty(cuenta)) return;
                int prevC;
                bool hayPrevC = cierresNotificados.TryGetValue(cuenta, out prevC);
                // The count is stored even when no alert is sent, so the next refresh compares
                // against this one.
                cierresNotificados[cuenta] = cierresHoy;
                if (!config.AvisarEntradas) return;
                if (!hayPrevC) { return; }
                // A drop in the count, for example when the reference day changes, only resets the
                // baseline. Example: 5 then 0 sends nothing and stores 0.
                if (cierresHoy <= prevC || ultimoCierre == null) return;
                string instr = ultimoCierre.Instrument != null && ultimoCierre.Instrument.MasterInstrument != null ? ultimoCierre.Instrument.MasterInstrument.Name : "?";
                double precioCierre = ultimoCierre.Price;
                // ganada/perdida aprox = precio cierre vs precio entrada
                string marca = "";
                // precioApertura stays 0 when no opening was seen on the reference day, and then
                // no win/loss mark is added. An exit at exactly the entry price is marked as lost.
                if (precioApertura > 0)
                    marca = ((ladoLong && precioCierre > precioApertura) || (!ladoLong && precioCierre < precioApertura)) ? " · ✅ ganada" : " · ❌ perdida";
                string etiq = string.IsNullOrEmpty(bot) ? "" : "[" + bot + "] ";
                // Al CERRAR no va el lado: solo [bot], la cuenta y el precio de salida (+ si es ganada o perdida).
                var linea = "\uD83C\uDFC1 " + etiq + cuenta + ": CERRADA " + instr + " @ " + precioCierre.ToString(System.Globalization.CultureInfo.InvariantCulture) + marca;
                Log(string.Format("[AVISO-TG] cierre {0}: {1}->{2}, empujando: {3}", cuenta, prevC, cierresHoy, linea));
                EmpujarEntradaCentral(linea);
            }
            catch (Exception ex) { try { Log("[AVISO-TG] ERROR cierre: " + ex.Message); } catch { } }
        }

        public void NotificarEntradaSiToca(string cuenta, int opsHoy, Execution ultimaApertura, string bot)
        {
            try
            {
                if (config == null || string.IsNullOrEmpty(cuenta)) return;
                int prev;
                bool hayPrev = opsNotificadas.TryGetValue(cuenta, out prev);
                // The first sighting of an account only logs the baseline. Alerts start from the
                // second refresh.
                opsNotificadas[cuenta] = opsHoy;   // el conteo se actualiza aunque no se manden avisos
                if (!config.AvisarEntradas) return;
                if (!hayPrev) { Log(string.Format("[AVISO-TG] init {0}: ops={1} (primer refresco base, no aviso)", cuenta, opsHoy)); return; }
                if (opsHoy <= prev) return;
                Log(string.Format("[AVISO-TG] {0}: ops {1}->{2}, hayUltimaApertura={3}", cuenta, prev, opsHoy, ultimaApertura != null));
                if (ultimaApertura == null) return;
                string lado = ultimaApertura.MarketPosition == MarketPosition.Long ? "LONG" : "SHORT";
                string instr = ultimaApertura.Instrument != null && ultimaApertura.Instrument.MasterInstrument != null ? ultimaApertura.Instrument.MasterInstrument.Name : "?";
                string etiq = string.IsNullOrEmpty(bot) ? "" : "[" + bot + "] ";
                // The side comes from the opening execution's MarketPosition, which is Long or
                // Short.
                string linea = "\uD83E\uDD16 " + etiq + cuenta + ": " + lado + " " + ultimaApertura.Quantity + " " + instr + " @ " + ultimaApertura.Price.ToString(System.Globalization.CultureInfo.InvariantCulture);
                Log("[AVISO-TG] empujando a /api/eventos: " + linea);
                EmpujarEntradaCentral(linea);
            }
            catch (Exception ex) { try { Log("[AVISO-TG] ERROR: " + ex.Message); } catch { } }
        }

        // Empuja UNA línea al endpoint /api/eventos (desacoplado, falla en silencio).
        private void EmpujarEntradaCentral(string linea)
        {
            // Unlike EmpujarAvisoCentral there is no throttle per type, so every call queues one
            // request.
            try
            {
                string clave = config?.Licencia;
                if (string.IsNullOrWhiteSpace(clave)) return;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/eventos");
                        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 6000;
                        byte[] body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, string> {
                        { "clave", clave.Trim().ToUpperInvariant() }, { "huella", HuellaMaquina() }, { "texto", "[BOTS] " + linea } }));
                        using (var os = req.GetRequestStream()) os.Write(body, 0, body.Length);
                        using (req.GetResponse()) { }
                    }
                    catch { }
                });
            }
            catch { }
        }

    }
}
