#region Using declarations

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Design;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.Core;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Media;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Net;

#endregion


namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase 
    {
        private void ArrancarGuardia(bool soyAplanadorIni)
        {
            // This is a local copy, so a promotion only changes this guard thread's role. The
            // finally block reads it to decide whether this thread owns the lock file.
            bool soyAplanador = soyAplanadorIni;
            // GUARDIA: barrido continuo mientras siga activa: cancela lo vivo y re-aplana
            // lo que la estrategia mande entre medias.
            var hilo = new Thread(delegate()
            {
                int planos = 0;
                try
                {
                    DateTime ultimoAviso = DateTime.MinValue;
                    int vueltas = 0;
                    while (guardiaActiva)
                    {
                        // This is published on every pass because soyAplanador can flip to true
                        // inside the loop after a promotion.
                        panicoSoyAplanador = soyAplanador;
                        // === EXCLUSION MUTUA ENTRE REPLICADORES (v3.3.3) ===
                        // Solo el aplanador cancela y aplana; el otro replicador vigila.
                        // Si ya no hay panico activo en otro replicador (o el que estaba se
                        // murio a medias), me PROMUEVO y hago su aplanado.
                        if (soyAplanador)
                        {
                            // This touches the shared lock on every pass as a heartbeat. If these
                            // touches stop, the lock ages past 120 s and the other replicator may
                            // take over.
                            try { File.SetLastWriteTimeUtc(Path.Combine(Globals.UserDataDir, "guardian-panico.lock"), DateTime.UtcNow); } catch { }
                        }
                        else if (!HayPanicoActivoEnOtroReplicador())   // nadie esta en panico -> promociona; un candado de mas de 120 s se da por caducado
                        {
                            try
                            {
                                string lockFile = Path.Combine(Globals.UserDataDir, "guardian-panico.lock");
                                // A lock whose last write is more than 120 seconds old is treated
                                // as abandoned and removed, so the CreateNew below can succeed.
                                // The flattener refreshes the timestamp on every pass (500 ms or 3
                                // s), which keeps a live lock far below that age. The age is read
                                // while the lock is held open exclusively, so another watcher that
                                // saw it stale at the same time cannot delete the fresh lock of the
                                // one that promoted first.
                                try { if (File.Exists(lockFile)) using (new FileStream(lockFile, FileMode.Open, FileAccess.Read, FileShare.Delete)) if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(lockFile)).TotalSeconds > 120) File.Delete(lockFile); } catch { }
                                // FileMode.CreateNew fails if the lock file already exists, so
                                // only one replicator can win the promotion. The loser lands in
                                // the empty catch and stays a watcher until a later pass.
                                using (FileStream fs = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write))
                                using (StreamWriter w = new StreamWriter(fs)) { w.Write(GetType().Name); }
                                soyAplanador = true;
                                Log("PANICO: el aplanador anterior desaparecio sin plano confirmado — ME PROMOCIONO a aplanador y termino el trabajo.");
                            }
                            catch { }
                        }
                        bool quedaAlgo = false;
                        foreach (NinjaTrader.Cbi.Account acct in CuentasPanicoSnapshot())
                        {
                            try
                            {
                                List<NinjaTrader.Cbi.Order> ords;
                                // NT8 cambia las ordenes de la cuenta en su propio hilo: si la
                                // coleccion cambia en pleno recorrido, la cuenta se salta en esta pasada.
                                try { ords = ((acct.Orders != null) ? acct.Orders.ToList() : null) ?? new List<NinjaTrader.Cbi.Order>(); }
                                catch (InvalidOperationException) { quedaAlgo = true; continue; }
                                // ojo: excluye las ordenes de cierre a mercado ya en vuelo
                                var vivas = ords.Where(o => o != null && IsActiveState(o.OrderState)
                                        && !(o.OrderType == NinjaTrader.Cbi.OrderType.Market && EsOrdenDeCierre(o))).ToList();
                                // cierre a mercado ya en vuelo: no se encola otro encima
                                bool cierreEnVuelo = ords.Any(o => o != null && IsActiveState(o.OrderState)
                                    && o.OrderType == NinjaTrader.Cbi.OrderType.Market && EsOrdenDeCierre(o));
                                if (vivas.Count > 0)
                                {
                                    quedaAlgo = true;
                                    if (soyAplanador)
                                    {
                                        Log("PANICO " + acct.Name + ": cancelo " + vivas.Count + " orden(es) viva(s)");
                                        try { acct.Cancel(vivas); } catch (Exception ce) { Log("PANICO " + acct.Name + " Cancel ERROR: " + ce.Message); }
                                    }
                                }
                                List<NinjaTrader.Cbi.Position> poss;
                                // On a failed read, the orders for this account may already have
                                // been cancelled above, but positions wait until the next pass.
                                try { poss = ((acct.Positions != null) ? acct.Positions.ToList() : null) ?? new List<NinjaTrader.Cbi.Position>(); }
                                catch (InvalidOperationException) { quedaAlgo = true; continue; }
                                // Positions are grouped by the instrument's FullName, so one
                                // flatten is issued per instrument even if several position
                                // objects share it.
                                var instrsActivos = poss
                                    .Where(p => p != null && p.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat && p.Instrument != null)
                                    .GroupBy(p => p.Instrument.FullName).Select(g => g.First().Instrument).ToList();
                                if (instrsActivos.Count > 0)
                                {
                                    quedaAlgo = true;
                                    bool bajando = HayProgresoDeCierre(acct, poss);
                                    // This uses the non-short-circuit | on two bools, but both
                                    // were already computed, so the result is the same as ||.
                                    // While a market close is working or the position is
                                    // shrinking, no new flatten is queued, which avoids double
                                    // closes.
                                    if (cierreEnVuelo | bajando)
                                    {
                                        // This reuses the shared 30 s throttle so the waiting
                                        // message does not flood the log. ultimoAviso is only
                                        // updated further down, in the reminder block.
                                        if ((DateTime.Now - ultimoAviso).TotalSeconds >= 30)
                                            Log("PANICO " + acct.Name + ": " + (bajando ? "posicion bajando entre pasadas (cierre llenando)" : "cierre a mercado aun en vuelo") + " — espero (no encolo otro)");
                                    }
                                    // MUTEX: mientras el otro replicador aplana, yo solo vigilo.
                                    else if (soyAplanador && PuedoAplanar(acct.Name))
                                    {
                                        foreach (NinjaTrader.Cbi.Position pp in poss.Where(p => p != null && p.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat))
                                            Log(string.Format("PANICO {0}: aplano {1} {2} {3}", acct.Name, pp.MarketPosition, Math.Abs(pp.Quantity), pp.Instrument?.MasterInstrument?.Name));
                                        Log(string.Format("PANICO {0}: Flatten instrumento a instrumento ({1}), MNQ al final si aplica: {2}", acct.Name, instrsActivos.Count, string.Join(", ", OrdenParaCierre(instrsActivos).Select(i => i.FullName))));
                                        AplanarPorInstrumento(acct, instrsActivos, "");
                                    }
                                }
                            }
                            catch (Exception ex) { quedaAlgo = true; Log("PANICO " + acct.Name + " ERROR: " + ex.Message); }
                        }
                        // A pass counts as flat only if no account had live orders, open positions
                        // or a read error. An exception also sets quedaAlgo, so a failing account
                        // never counts as flat.
                        if (!quedaAlgo)
                        {
                            planos++;
                            // The message is logged only when planos reaches exactly 2, so it
                            // appears once per flat streak rather than on every later clean pass.
                            if (planos == 2) Log("✅ PANICO: plano confirmado 2 veces. GUARDIA sigue vigilando reentradas del bot.");
                        }
                        else
                        {
                            // If positions or orders come back after a confirmed flat (planos >=
                            // 2), this is logged as a re-entry and the streak resets to zero.
                            if (planos >= 2) Log("⚔️ GUARDIA: REENTRADA detectada (¿bot activo en el master?) — aniquilada.");
                            planos = 0;
                        }
                        if ((DateTime.Now - ultimoAviso).TotalSeconds >= 30)
                        {
                            ultimoAviso = DateTime.Now;
                            Log("🟠 GUARDIA ACTIVA: desactiva la(s) estrategia(s) en NT8 (pestaña Estrategias) y pulsa TERMINAR GUARDIA en la ventana del replicador.");
                            try { Console.Beep(1100, 400); } catch { }
                        }
                        // The first 12 passes poll every 500 ms, about 6 s in total, then it slows
                        // to every 3 s. vueltas keeps counting afterwards, but the test stays
                        // false from then on.
                        Thread.Sleep(vueltas++ < 12 ? 500 : 3000);
                    }
                    // Two consecutive clean passes are required before the end is reported as
                    // confirmed flat.
                    if (planos >= 2) Log(panicoTotal
                        ? "✅ GUARDIA TERMINADA por el trader con todo plano. Replicador APAGADO (Enabled=false)."
                        : "✅ GUARDIA TERMINADA por el trader con todo plano. Grupo(s) [" + PanicoGruposTexto + "] PAUSADO(S): reactivalos en el panel cuando lo revises; el resto de grupos sigue igual.");
                    else
                    {
                        // Sin plano confirmado: fotografía de lo que queda abierto.
                        List<string> quedan = new List<string>();
                        foreach (NinjaTrader.Cbi.Account ac in CuentasPanicoSnapshot())
                        {
                            try
                            {
                                List<NinjaTrader.Cbi.Position> q = ((ac.Positions != null) ? ac.Positions.ToList() : null) ?? new List<NinjaTrader.Cbi.Position>();
                                foreach (NinjaTrader.Cbi.Position p in q.Where(p => p != null && p.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat))
                                    quedan.Add(ac.Name + ": " + p.MarketPosition + " " + Math.Abs(p.Quantity) + " " + p.Instrument?.MasterInstrument?.Name);
                            }
                            catch { quedan.Add(ac.Name + ": (no se pudo leer la posicion)"); }
                        }
                        if (quedan.Count > 0)
                            Log("🚨 GUARDIA TERMINADA SIN confirmar plano — quedan ABIERTAS: " + string.Join(" | ", quedan) + " — revisalas a mano (NT8 / R Trader Pro).");
                        else
                            Log("🚨 GUARDIA TERMINADA SIN confirmar plano (2 pasadas limpias seguidas) — pero el ultimo barrido no encuentra posiciones abiertas; puede quedar alguna orden viva. Revisa NT8 / R Trader Pro por si acaso.");
                    }
                }
                catch (Exception e) { Log("PANICO hilo ERROR: " + e.Message); }
                finally
                {
                    // All panic state is reset under panicoLock in one block, so no other thread
                    // can see guardiaActiva false while the account lists are still filled. This
                    // runs even when the loop throws.
                    lock (panicoLock) { panicoEnCurso = false; guardiaActiva = false; panicoTotal = false; panicoCuentas.Clear(); panicoNombres.Clear(); panicoGrupos.Clear(); }
                    // el candado compartido lo suelta SOLO el aplanador y SOLO si la
                    // limpieza quedo confirmada; si no, caduca por antiguedad (>120 s).
                    if (soyAplanador) { if (planos >= 2) { try { File.Delete(Path.Combine(Globals.UserDataDir, "guardian-panico.lock")); } catch { } } else Log("PANICO: candado compartido se DEJA en disco hasta caducar (~120s) — puede haber cierres aun en vuelo y el otro replicador no debe pisarlos."); }
                    // OnStateChanged is raised only after the reset above, so listeners see the
                    // panic state already cleared.
                    if (OnStateChanged != null) OnStateChanged();
                }
            });
            hilo.IsBackground = true;
            hilo.Start();
        }

        // "MNQ, NQ" -> {MNQ,NQ}; vacío -> null (= sin restricción, todo)
        internal static HashSet<string> ParseInstrumentos(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                h.Add(part.Trim());
            // If the input is made only of separators, such as " , ;", nothing is added. It
            // returns null, meaning no restriction, rather than an empty set that would block
            // everything.
            return h.Count > 0 ? h : null;
        }

        private bool InstrumentoPermitido(Order ord)
        {
            HashSet<string> ins = ParseInstrumentos(config?.Instrumentos);
            // A null set allows every instrument. An order with no master instrument name is
            // checked as "", so it is only allowed when no restriction is set.
            return ins == null || ins.Contains(ord?.Instrument?.MasterInstrument?.Name ?? "");
        }

        // ===== CRUCE MANUAL <-> BOTS (no compartir CUENTAS) =====
        // El replicador manual cierra a mercado (panico), lista ordenes y cambia
        // posiciones en las cuentas; el de bots no sabe nada de eso y lo que sale
        // de los cierres se clonaria a sus esclavos. Aqui se compara:
        //   (a) masters compartidas  (b) master de uno que es esclava del otro
        //   (c) esclavas compartidas
        private string MotivoConflictoConBots()
        {
            try
            {
                string p = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "elbeno-replicator-bots.json");
                if (!System.IO.File.Exists(p)) return null;
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(p));
                if (dict == null) return null;
                object en;
                // A missing file, a null result, or an Enabled value that is missing or not the
                // boolean true all mean no conflict. A parse failure also returns null through the
                // catch.
                if (!dict.TryGetValue("Enabled", out en) || !(en is bool) || !(bool)en) return null;
                HashSet<string> bMasters, bSlaves;
                JRGrupos.CuentasDeOtroReplicador(dict, out bMasters, out bSlaves);
                // If the other replicator has no masters, all four checks are skipped and no
                // conflict is reported, even if slave accounts are shared.
                if (bMasters.Count == 0) return null;
                List<JRGrupoEf> mis = JRGrupos.Efectivos(config).Where(g => g.Activo && !string.IsNullOrWhiteSpace(g.Master)).ToList();
                HashSet<string> misM = new HashSet<string>(mis.Select(g => g.Master), StringComparer.OrdinalIgnoreCase);
                HashSet<string> misE = new HashSet<string>(mis.SelectMany(g => g.Slaves.Select(x => x.Name)), StringComparer.OrdinalIgnoreCase);
                // The checks run in a fixed order and the first match is the only reason reported.
                // Names are compared case-insensitively on this replicator's side.
                string porMi = misM.FirstOrDefault(x => bMasters.Contains(x)); if (porMi != null) return "la master '" + porMi + "' tambien es master del replicador de BOTS (bots y manual no pueden compartir maestra)";
                string porMiE = misM.FirstOrDefault(x => bSlaves.Contains(x)); if (porMiE != null) return "mi master '" + porMiE + "' es esclava del replicador de BOTS";
                string porBot = bMasters.FirstOrDefault(x => misE.Contains(x)); if (porBot != null) return "la master de BOTS '" + porBot + "' es esclava mia";
                string comp = misE.FirstOrDefault(x => bSlaves.Contains(x)); if (comp != null) return "la cuenta '" + comp + "' es esclava de los dos replicadores (cada cuenta, de uno solo)";
                return null;
            }
            catch { return null; }
        }

        // Hay alguna posicion NO plana en cualquier cuenta que cablearia este replicador
        // (masters ya calculadas + slaves ya encontradas)?
        private bool HayPosicionesVivas()
        {
            try
            {
                List<NinjaTrader.Cbi.Account> cuentas = new List<NinjaTrader.Cbi.Account>();
                cuentas.AddRange(masterAccounts);
                foreach (SlaveBinding sb in slaveBindings.ToList()) { if (sb?.Account != null) cuentas.Add(sb.Account); }
                foreach (NinjaTrader.Cbi.Account a in cuentas)
                {
                    List<NinjaTrader.Cbi.Position> poss;
                    try { poss = ((a.Positions != null) ? a.Positions.ToList() : null) ?? new List<NinjaTrader.Cbi.Position>(); }
                    catch { continue; }
                    // Both a non-Flat state and a nonzero quantity are required. An account whose
                    // positions cannot be read is skipped, so it counts as flat.
                    if (poss.Any(p => p != null && p.MarketPosition != NinjaTrader.Cbi.MarketPosition.Flat && p.Quantity != 0)) return true;
                }
            }
            catch { }
            return false;
        }

        // Vigilante en caliente (cada ~10 s): (1) licencia caida con el
        // replicador VIVO -> si hay pos vivas se sigue solo hasta que todo
        // este plano, y solo entonces se libera (UnwireMaster). (2) conflicto
        // aparecido a posteriori con el replicador de bots -> se desengancha
        // y avisa al trader.
        private void ChequeoCruzado()
        {
            try
            {
                if (!wired || config == null) return;
                // This throttles the check to one run every 10 s, because it may call the license
                // server and read the other replicator's file.
                if ((DateTime.Now - ultimoChequeoCruzado).TotalSeconds < 10) return;
                ultimoChequeoCruzado = DateTime.Now;
                string mL = MotivoLicencia();
                if (mL != null)
                {
                    // With the license down and positions open, the replicator stays wired and
                    // returns early on every tick. The log and state change fire at most every 5
                    // minutes, and it unwires on the first check that finds everything flat.
                    if (HayPosicionesVivas())
                    {
                        if ((DateTime.Now - ultimoAvisoLicConPos).TotalMinutes >= 5)
                        {
                            ultimoAvisoLicConPos = DateTime.Now;
                            Log("🔑 LICENCIA CAIDA en caliente: " + mL + ". HAY POSICIONES ABIERTAS: sigo replicando SOLO hasta que todo este plano, luego me desengancho. Cierra tus posiciones.");
                            lastBlockReason = "LICENCIA_PENDIENTE_FLAT";
                            if (OnStateChanged != null) OnStateChanged();
                        }
                        return;
                    }
                    Log("🔑 LICENCIA CAIDA en caliente: " + mL + ". Todo plano: ME DESENGANCHO.");
                    UnwireMaster();
                    lastBlockReason = "LICENCIA";
                    if (OnStateChanged != null) OnStateChanged();
                    return;
                }
                // The bots conflict is only checked when the license is valid, because a license
                // failure returns earlier.
                string mC = MotivoConflictoConBots();
                if (mC != null)
                {
                    Log("⛔ REVIGILANCIA: conflicto sobrevenido con el replicador de BOTS (" + mC + "). ME DESENGANCHO por seguridad — arregla el cableado y dale a Guardar para reenganchar.");
                    UnwireMaster();
                    lastBlockReason = "CONFLICTO_SOBREVENIDO";
                    if (OnStateChanged != null) OnStateChanged();
                    try { Console.Beep(1200, 400); Console.Beep(900, 400); } catch { }
                }
            }
            catch { }
        }

        public static string UrlServidorPublica() { return ServidorLicencias(); }

        // Dirección del servidor de licencias. Protegida contra un archivo que alguien
        // haya tocado: solo acepta una URL https al dominio oficial; si no, vuelve a la
        // dirección oficial de serie.
        private static string ServidorLicencias()
        {
            try
            {
                string f = Path.Combine(Globals.UserDataDir, "guardian-server.txt");
                if (File.Exists(f))
                {
                    string u = File.ReadAllText(f).Trim();
                    Uri uri;
                    // Only an absolute https URL whose host is the official domain or one of its
                    // subdomains is accepted. Anything else, or a read error, falls back to the
                    // built-in address. The trailing '/' is trimmed so the "/api/..." paths can be
                    // appended.
                    if (Uri.TryCreate(u, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                        (uri.Host.Equals("licencias-replicador.example", StringComparison.OrdinalIgnoreCase) ||
                         uri.Host.EndsWith(".licencias-replicador.example", StringComparison.OrdinalIgnoreCase)))
                        return u.TrimEnd('/');
                }
            }
            catch { }
            return "https://api.licencias-replicador.example";
        }
        // Huella estable de la máquina (hash — no se manda el ID real).
        private static string HuellaMaquina()
        {
            try
            {
                string raw = "";
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    raw = (k != null ? k.GetValue("MachineGuid") as string : null) ?? "";
                using (SHA256 s = SHA256.Create())
                    return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(raw + "|" + Environment.MachineName)), 0, 8).Replace("-", "");
            }
            catch { return "SIN-HUELLA"; }
        }

        private string RutaSelloLicencia
        {
            // The file is named after the runtime type, so each replicator class keeps its own
            // license seal.
            get { return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-lic-" + GetType().Name + ".txt"); }
        }

        // Verifica el token firmado por el servidor: firma RSA (sin la clave privada no se
        // puede falsificar), clave de licencia, máquina y caducidad. Devuelve null si es
        // válido, o el motivo si no.
        private string VerificaSelloLic(string token, string firmaB64)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(firmaB64)) return "SIN_FIRMA";
            try
            {
                RSAParameters pub = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(LIC_PUB_MOD),
                    Exponent = Convert.FromBase64String(LIC_PUB_EXP)
                };
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(pub);   // sin clave privada: solo verifica
                    // The signature is checked before the token is parsed, so no field of an
                    // unsigned token is ever trusted.
                    if (!rsa.VerifyData(Encoding.UTF8.GetBytes(token), Convert.FromBase64String(firmaB64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return "FALSA";
                }
                string[] p = token.Split('|');
                // The token format is "v1|key|fingerprint|expiry", where expiry is in Unix seconds
                // UTC. Any other field count or version is rejected.
                if (p.Length != 4 || p[0] != "v1") return "FORMATO";
                // The key is compared after trimming and case-insensitively, matching the
                // upper-cased key sent to the server.
                if (!string.Equals(p[1].Trim(), (config?.Licencia ?? "").Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)) return "OTRA_CLAVE";
                if (!string.Equals(p[2], HuellaMaquina(), StringComparison.OrdinalIgnoreCase)) return "OTRA_MAQUINA";
                long exp;
                if (!long.TryParse(p[3], out exp)) return "EXP_MALO";
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return "CADUCADO";
                return null;
            }
            catch { return "ERROR"; }
        }

        // null si la licencia está en regla; si no, el motivo (bloquea el arranque).
        // Con sello firmado válido hay gracia de 72 h sin señal; si el sello es malo o no
        // existe -> bloqueo duro.
        private string MotivoLicencia(bool forzar = false)
        {
            string clave = (config?.Licencia ?? "");
            if (string.IsNullOrWhiteSpace(clave)) return "SIN_CLAVE (pon tu licencia JG-... en el panel)";
            // Re-valida el servidor solo cada ~6h (o al forzar). Entre medias confía en
            // la ultima validacion correcta.
            if (!forzar && (DateTime.Now - ultimaValidacionLic).TotalHours < 6) return null;
            try
            {
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/licencias/validar");
                rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 7000; rq.ReadWriteTimeout = 7000;
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                    { "clave", clave.Trim().ToUpperInvariant() }, { "huella", HuellaMaquina() } }));
                using (Stream s = rq.GetRequestStream()) s.Write(body, 0, body.Length);
                string json;
                using (WebResponse rp = rq.GetResponse()) using (StreamReader sr = new StreamReader(rp.GetResponseStream())) json = sr.ReadToEnd();
                Dictionary<string, object> r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (r != null && r.ContainsKey("activa") && r["activa"] is bool && (bool)r["activa"])
                {
                    string token = r.ContainsKey("token") ? r["token"] as string : null;
                    string firma = r.ContainsKey("firma") ? r["firma"] as string : null;
                    string why = VerificaSelloLic(token, firma);
                    // Even with activa true, a token that fails verification blocks startup and is
                    // not saved as a seal.
                    if (why != null) return "LICENCIA FIRMA_" + why;
                    ultimaValidacionLic = DateTime.Now;
                    // The seal file holds three lines: the token, the signature, and the UTC save
                    // time in round-trip format. The offline grace period is counted from that
                    // save time.
                    try { File.WriteAllText(RutaSelloLicencia, token + Environment.NewLine + firma + Environment.NewLine + DateTime.UtcNow.ToString("o")); } catch { }
                    return null;
                }
                string motivo = r != null && r.ContainsKey("motivo") ? r["motivo"] as string : "RECHAZADA";
                return "LICENCIA " + motivo;
            }
            catch
            {
                try
                {
                    if (File.Exists(RutaSelloLicencia))
                    {
                        string[] s = File.ReadAllLines(RutaSelloLicencia);
                        if (s.Length >= 3)
                        {
                            string why = VerificaSelloLic(s[0], s[1]);
                            DateTime ult = DateTime.Parse(s[2].Trim(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                            // The grace period needs both a valid signature, which also re-checks
                            // key, machine and expiry, and less than 72 h since the last online
                            // success. For example, a seal saved 71 h ago still passes.
                            if (why == null && (DateTime.UtcNow - ult).TotalHours < 72) return null;   // gracia 72h con sello firmado
                        }
                        // This covers a present but bad seal, including one with fewer than 3
                        // lines or one past the grace period.
                        return "SIN_CONEXION y gracia de 72h agotada (o sello sin firma valida)";
                    }
                }
                catch { }
                return "SIN_CONEXION (no se pudo validar la licencia nunca)";
            }
        }

        // Empuja al servidor central los avisos importantes (uno por tipo cada 30 s).
        private void EmpujarAvisoCentral(string linea)
        {
            try
            {
                string lic = config != null ? config.Licencia : null;
                if (string.IsNullOrWhiteSpace(lic)) return;
                string tipo = null;
                // The first matching type in TIPOS_AVISO wins. Lines that match no type are never
                // sent.
                foreach (string t in TIPOS_AVISO) if (linea.Contains(t)) { tipo = t; break; }
                if (tipo == null) return;
                lock (ultimoAvisoCentral)
                {
                    DateTime prev;
                    // Sending is rate-limited per type: a second line of the same type within 30 s
                    // is dropped. The dictionary is its own lock because the callers may be on
                    // different threads.
                    if (ultimoAvisoCentral.TryGetValue(tipo, out prev) && (DateTime.Now - prev).TotalSeconds < 30) return;
                    ultimoAvisoCentral[tipo] = DateTime.Now;
                }
                // The HTTP post runs on the thread pool so the caller is never blocked by the 6 s
                // timeout. Its failures are swallowed.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/eventos");
                        rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 6000;
                        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                            { "clave", lic.Trim().ToUpperInvariant() }, { "huella", HuellaMaquina() }, { "texto", "[MANUAL] " + linea } }));
                        using (Stream s = rq.GetRequestStream()) s.Write(body, 0, body.Length);
                        using (rq.GetResponse()) { }
                    }
                    catch { }
                });
            }
            catch { }
        }

        // Recoge del servidor central los comandos remotos (contraparte de EmpujarAvisoCentral):
        // la primera respuesta tras arrancar solo fija la base (un PANICO ya atendido no se repite);
        // despues, un PANICO remoto mas nuevo que el ultimo recibido dispara Panico(). Solo con licencia,
        // como mucho cada 5 s y fuera del hilo del timer.
        private void RecogerComandosCentral()
        {
            try
            {
                string lic = config != null ? config.Licencia : null;
                if (string.IsNullOrWhiteSpace(lic)) return;
                if ((DateTime.Now - ultimaRecogidaComandos).TotalSeconds < 5) return;
                ultimaRecogidaComandos = DateTime.Now;
                long desde = Interlocked.Read(ref ultimoPanicoRemotoTs);
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(ServidorLicencias() + "/api/comandos");
                        rq.Method = "POST"; rq.ContentType = "application/json"; rq.Timeout = 6000;
                        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
                            { "clave", lic.Trim().ToUpperInvariant() }, { "huella", HuellaMaquina() }, { "desde", desde.ToString() } }));
                        using (Stream s = rq.GetRequestStream()) s.Write(body, 0, body.Length);
                        string json;
                        using (WebResponse rp = rq.GetResponse()) using (StreamReader sr = new StreamReader(rp.GetResponseStream())) json = sr.ReadToEnd();
                        Dictionary<string, object> r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                        bool primera = !baseComandosFijada; baseComandosFijada = true;
                        object v;
                        long ts;
                        // "panico" = marca (version) del ultimo PANICO remoto; sin ella no hay nada que hacer.
                        if (r == null || !r.TryGetValue("panico", out v) || v == null
                            || !long.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), out ts)) return;
                        // Solo uno mas nuevo que el ultimo recibido; si dos recogidas lo ven a la vez, solo una lo ejecuta.
                        if (ts <= desde || Interlocked.CompareExchange(ref ultimoPanicoRemotoTs, ts, desde) != desde) return;
                        if (primera) return;   // la primera respuesta solo fija la base
                        Log("🛑 PANICO REMOTO recibido del servidor central (" + ts + ") — replicacion OFF + aplanar TODAS las cuentas.");
                        Panico();
                    }
                    catch { }
                });
            }
            catch { }
        }

        // Multi-producto: de todos los instrumentos aplanados en una pasada, en qué orden
        // se cierran. El MNQ el último.
        internal static IEnumerable<Instrument> OrdenParaCierre(IEnumerable<Instrument> instrs)
        {
            // OrderBy is a stable sort, so non-MNQ instruments keep their input order. MNQ is
            // sorted last because its key is 1. For example, {MNQ, ES, NQ} becomes {ES, NQ, MNQ}.
            // A null instrument or a null master instrument gets key 0.
            return instrs.OrderBy(i => string.Equals(i?.MasterInstrument?.Name, "MNQ", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        }
    }
}
