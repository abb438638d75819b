#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicatorBots : AddOnBase
    {
        private void TryWireAccounts()
        {
            if (retiradoPorDuplicado) return;
            // CADUCIDAD: version de evaluacion con fecha limite.
            if (Caducado)
            {
                // Each block reason is logged and signalled only when it changes, so repeated
                // retries on the same cause stay quiet.
                if (lastBlockReason != "CADUCADO")
                {
                    lastBlockReason = "CADUCADO";
                    Log(string.Format("⛔ VERSION DE EVALUACION CADUCADA el {0:dd-MM-yyyy}. Contacta con Elbeno para renovarla.", FechaCaducidad));
                    OnStateChanged?.Invoke();
                }
                return;
            }
            List<JRGrupoEf> gruposAct = JRGrupos.Efectivos(config).Where(g => g.Activo).ToList();
            if (config == null || !config.Enabled || gruposAct.Count == 0) { Log("Wire saltado (disabled o master vacio)"); return; }
            // Son grupos PARALELOS o no son: maestras y esclavas DISTINTAS entre grupos.
            // Validacion BLOQUEANTE de verdad: no se engancha nunca y se le dice al cliente
            // por que, en vez de replicar una posicion en el grupo equivocado.
            string errGrupos = JRGrupos.Validar(config);
            if (errGrupos != null)
            {
                if (lastBlockReason != "GRUPOS_INVALIDOS")
                {
                    lastBlockReason = "GRUPOS_INVALIDOS";
                    Log("⛔ GRUPOS INVALIDOS: " + errGrupos + ". NO me engancho. Corrige los grupos en el panel y pulsa Guardar y aplicar.");
                    OnStateChanged?.Invoke();
                }
                return;
            }
            // Clearing the reason once groups are valid again lets the panel drop the warning; the
            // other checks clear only their own reason the same way.
            if (lastBlockReason == "GRUPOS_INVALIDOS") { lastBlockReason = null; OnStateChanged?.Invoke(); }
            // Maestras y esclavas de ESTE Guardian, para cruzarlas con las del
            // Replicador Elbeno manual.
            HashSet<string> misMasters = new HashSet<string>(
                gruposAct.Select(g => g.Master), StringComparer.OrdinalIgnoreCase);
            // Case-insensitive sets, so account names that differ only in case still count as the
            // same account.
            HashSet<string> misEsclavas = new HashSet<string>(
                gruposAct.SelectMany(g => g.Slaves.Select(sc => sc.Name)),
                StringComparer.OrdinalIgnoreCase);
            // === GUARDARRAIL DE MASTER COMPARTIDA (v1.7.2): dos replicadores ===
            // no pueden compartir una master en el mismo NT — seria DOBLE replica.
            try
            {
                string cfgManual = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "elbeno-replicator.json");
                if (System.IO.File.Exists(cfgManual))
                {
                    // The other replicator's file is read on every pass, so switching it on or off
                    // takes effect on the next retry.
                    Dictionary<string, object> jm = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(cfgManual));
                    // Enabled counts only when present and a real boolean true; a missing or
                    // non-boolean value counts as off.
                    bool manualActivo = jm != null && jm.ContainsKey("Enabled") && jm["Enabled"] is bool && (bool)jm["Enabled"];
                    HashSet<string> mMasters;
                    HashSet<string> slManual;
                    JRGrupos.CuentasDeOtroReplicador(jm, out mMasters, out slManual);
                    string masterCompartida = misMasters
                        .FirstOrDefault(mm => mMasters.Contains(mm, StringComparer.OrdinalIgnoreCase));
                    if (manualActivo && !string.IsNullOrEmpty(masterCompartida) && misMasters.Contains(masterCompartida))
                    {
                        if (lastBlockReason != "MASTER_COMPARTIDA")
                        {
                            lastBlockReason = "MASTER_COMPARTIDA";
                            Log("⛔ MASTER COMPARTIDA: el Replicador Elbeno manual ya usa '"
                                + masterCompartida + "' como master. Bots y manual NO pueden compartir cuenta maestra. NO me engancho: usa otra cuenta maestra para los bots.");
                            OnStateChanged?.Invoke();
                        }
                        return;
                    }
                    if (lastBlockReason == "MASTER_COMPARTIDA") { lastBlockReason = null; OnStateChanged?.Invoke(); }
                    // === CADENA / ANIDADO entre replicadores ===
                    // Esclava que ya es MAESTRA de otro replicador: se replica su
                    // fill de entrada y luego el manual LA USA COMO BASE → su
                    // fill publica y replica otra vez (cadena/bucle).
                    // Hay que BLOQUEAR en CADA sentido, y una misma esclava no
                    // puede ser de los dos replicadores.
                    //
                    // Solo cuando el manual tambien esta ACTIVO: si esta
                    // apagado, sus grupos no existen y su master no replica nada —
                    // anidarse sobre ella no crea el bucle, y bloquear con un
                    // replicador apagado seria un falso positivo.
                    if (manualActivo)
                    {
                        // A master of mine that is a slave of the manual replicator: its copied
                        // fills would be copied again by me.
                        string masterAnidada = misMasters.FirstOrDefault(mm => slManual.Contains(mm));
                        bool bloqueoMaster = masterAnidada != null;
                        string masterManual = mMasters.FirstOrDefault(mm => misEsclavas.Contains(mm)) ?? masterCompartida;
                        bool bloqueoEsclava = !string.IsNullOrEmpty(masterManual) && misEsclavas.Contains(masterManual);
                        // A shared slave is checked first, so it is reported as such and not as a
                        // chain.
                        string esclavaCompartida = misEsclavas.FirstOrDefault(sl => slManual.Contains(sl));
                        if (esclavaCompartida != null)
                        {
                            if (lastBlockReason != "ESCLAVA_COMPARTIDA") { lastBlockReason = "ESCLAVA_COMPARTIDA"; Log("⛔ ESCLAVA COMPARTIDA: '" + esclavaCompartida + "' es esclava del Replicador manual y de este. Cada cuenta, de UN solo replicador. NO me engancho."); OnStateChanged?.Invoke(); }
                            return;
                        }
                        if (lastBlockReason == "ESCLAVA_COMPARTIDA") { lastBlockReason = null; OnStateChanged?.Invoke(); }
                        if (bloqueoMaster || bloqueoEsclava)
                        {
                            if (lastBlockReason != "CADENA_REPLICADORES") { lastBlockReason = "CADENA_REPLICADORES"; Log("⛔ CADENA DE REPLICADORES: " + (bloqueoMaster ? "mi master '" + masterAnidada + "' es ESCLAVA del replicador manual" : "la master del manual '" + masterManual + "' es ESCLAVA mia") + ". Eso crea un bucle de replicas de replicas. NO me engancho: separa las familias de cuentas (o apaga el otro) y reintentare solo."); OnStateChanged?.Invoke(); }
                            return;
                        }
                        if (lastBlockReason == "CADENA_REPLICADORES") { lastBlockReason = null; OnStateChanged?.Invoke(); }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable file only logs a warning and wiring goes on; these
                // checks then do not block.
                Log("Guardarrail master compartida: aviso, no pude leer config del manual ("
                    + ex.Message + ") — sigo");
            }

            // LICENCIA: sin licencia valida no se engancha. Idempotente.
            string motivoLic = MotivoLicencia(false);
            if (motivoLic != null)
            {
                if (lastBlockReason != "LICENCIA")
                {
                    lastBlockReason = "LICENCIA";
                    Log("🔑 BLOQUEADO POR LICENCIA: " + motivoLic + ". Panel → campo LICENCIA → Guardar.");
                    OnStateChanged?.Invoke();
                }
                return;
            }
            if (lastBlockReason == "LICENCIA") { lastBlockReason = null; OnStateChanged?.Invoke(); }

            // === ENGANCHE UNIFICADO v1.5.1 ===
            // Master/cuentas se resuelven AQUI para modo grupos Y modo simple.
            // Esclava AUSENTE: las que no existen o no estan conectadas NO bloquean a
            // las demas — se replica SOLO a las que hay. El aviso se marca aqui y se
            // rearma solo (y se engancha SOLA) cuando esa cuenta aparezca plana.
            bool soloUnoSinGrupos = !JRGrupos.HayGrupos(config);
            List<Account> newMasters = new List<Account>();
            List<string> mastersFaltan = new List<string>();
            List<SlaveBinding> newBindings = new List<SlaveBinding>();
            SlaveBinding[] bindsPrevios;
            // Snapshot under lockObj, so the scan below runs on a stable copy while handlers may
            // change the live list.
            lock (lockObj) { bindsPrevios = slaveBindings.ToArray(); }
            Account[] mastersPrevias = mastersWired;
            List<string> ausentes = new List<string>();
            // Esclavas nuevas de maestras ya enganchadas: se enganchan aparte
            // (enganche tardio), tras validar su familia.
            List<SlaveBinding> tardias = new List<SlaveBinding>();
            // Account.All se recorre bajo su propio bloqueo: NT la modifica al
            // conectar o desconectar cuentas.
            lock (Account.All)
            {
                foreach (JRGrupoEf gr in gruposAct)
                {
                    Account mAct = Account.All.FirstOrDefault(a => a.Name == gr.Master);
                    if (mAct == null) { if (!mastersFaltan.Contains(gr.Master)) mastersFaltan.Add(gr.Master); continue; }
                    if (!newMasters.Contains(mAct)) newMasters.Add(mAct);
                    // When this master's copy is already running, slaves already bound to it are
                    // kept as the same binding objects, so their subscriptions stay intact; only
                    // slaves not yet bound go to the late-attach list instead of being wired with
                    // the whole family.
                    bool mWired = mastersPrevias.Contains(mAct); // su copia esta ya montada
                    foreach (SlaveCfg s in gr.Slaves)
                    {
                        if (mWired)
                        {
                            SlaveBinding prev = bindsPrevios.FirstOrDefault(x => x.Account.Name == s.Name);
                            if (prev != null) { if (!newBindings.Contains(prev)) newBindings.Add(prev); continue; }
                        }
                        Account sa = Account.All.FirstOrDefault(a => a.Name == s.Name);
                        // The group name is packed after a '|' so the warning can name it; in
                        // simple mode it stays empty and the warning leaves the group out.
                        if (sa == null) { ausentes.Add(s.Name + "|" + (soloUnoSinGrupos ? "" : gr.Nombre)); continue; }
                        if (mWired)
                        {
                            // A slave equal to its own master, or already bound or queued, is
                            // skipped, so each account is bound at most once per pass.
                            if (sa != mAct
                                && !newBindings.Any(x => x.Account == sa)
                                && !tardias.Any(x => x.Account == sa))
                                tardias.Add(new SlaveBinding { Account = sa, Ratio = s.Ratio, Active = s.Active, Bots = s.Bots != null && s.Bots.Count > 0 ? new HashSet<string>(s.Bots, StringComparer.OrdinalIgnoreCase) : null, Master = mAct, Grupo = gr.Nombre });
                        }
                        else if (sa != null && sa != mAct && !newBindings.Any(x => x.Account == sa))
                            newBindings.Add(new SlaveBinding { Account = sa, Ratio = s.Ratio, Active = s.Active, Bots = s.Bots != null && s.Bots.Count > 0 ? new HashSet<string>(s.Bots, StringComparer.OrdinalIgnoreCase) : null, Master = mAct, Grupo = gr.Nombre });
                    }
                }
            }
            // Las maestras ya enganchadas se conservan con sus esclavas.
            lock (lockObj)
            {
            // Masters wired in an earlier pass but no longer resolved here are carried over with
            // all their slaves, so a pass that cannot see a master never drops a live copy.
            Account[] mastersActuales = mastersWired;
            for (int i = 0; i < mastersActuales.Length; i++)
            {
                Account mw = mastersActuales[i];
                if (newMasters.Contains(mw)) continue;
                newMasters.Add(mw);
                foreach (SlaveBinding s in slaveBindings.Where(x => x.Master == mw))
                    if (!newBindings.Contains(s)) newBindings.Add(s);
            }
            // In simple mode a missing master leaves masterAccounts empty, so nothing is wired; in
            // group mode only the missing master's groups wait while the rest go ahead.
            masterAccounts = (soloUnoSinGrupos && mastersFaltan.Count > 0) ? new Account[0] : newMasters.ToArray();
            // Pending entries for masters no longer in any enabled group are removed so they stop
            // holding a warning; ToList() copies the keys before the dictionary is changed.
            foreach (string k in familiasPendientes.Keys.Where(k2 => !gruposAct.Any(g => g.Master == k2)).ToList())
                familiasPendientes.Remove(k);
            // The binding list is rebuilt in place under lockObj so handlers reading slaveBindings
            // never see a half-built list.
            slaveBindings.Clear();
            foreach (SlaveBinding s in newBindings) slaveBindings.Add(s);
            }
            // Simple mode with no master yet only logs the accounts present and waits for a later
            // retry.
            if (soloUnoSinGrupos && masterAccounts.Length == 0)
            {
                // Modo simple sin la maestra en NT: se espera a que aparezca.
                string mNombre = mastersFaltan.Count > 0 ? mastersFaltan[0] : config.Master;
                try
                {
                    string disp;
                    lock (NinjaTrader.Cbi.Account.All) { disp = string.Join(",", NinjaTrader.Cbi.Account.All.Select(a => a.Name)); }
                    Log("esperando master '" + mNombre + "' (presentes: " + disp + ")");
                }
                catch { Log("esperando master '" + mNombre + "'"); }
                return;
            }
            // Grupos cuyo master no esta en NT: avisan los suyos y nadie mas.
            foreach (string mf in mastersFaltan)
                MarcarPendiente(mf, "ESPERANDO", "⏳ GRUPOS: esperando la maestra '" + mf + "' (no conectada). Sus grupos no se enganchan; el resto, si.");
            // Esclavas ausentes: aviso + beep.
            // Se rearma solo cuando la cuenta aparece y ya esta plana.
            HashSet<string> nuevasPendientes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string au in ausentes)
            {
                // Split on '|' always gives two parts here, because every entry is built as name +
                // "|" + group.
                string[] pedazos = au.Split('|');
                nuevasPendientes.Add(pedazos[0]);
                // AvisoEsclava returns true only when the warning is newly raised, so the log and
                // beep fire once per absence, not on every pass.
                if (AvisoEsclava(true, "AUS:" + pedazos[0]))
                {
                    Log("⚠️ ESCLAVA AUSENTE: la cuenta '" + pedazos[0] + "'" + (pedazos[1] == "" ? "" : " del grupo '" + pedazos[1] + "'") + " no existe o no esta conectada. Se replica SIN ella; si aparece, me engancho a ella en cuanto su familia este plana.");
                    // Beep can throw where no sound device exists; it is only a signal, so its
                    // failure is ignored.
                    try { Console.Beep(900, 200); } catch { }
                    OnStateChanged?.Invoke();
                }
            }
            // === ENGANCHE TARDIO de esclavas (v1.6.0) ===
            // Se valida la familia de cada esclava YA CONECTADA y, si esta plana,
            // se engancha SOLA y se le replica. Las ausentes se vigilan aparte.
            foreach (SlaveBinding b in tardias)
            {
                // The family is master, its current slaves and the newcomer; all must be flat
                // before the newcomer receives any copy, or it would start mid-position.
                List<Account> fam = new List<Account>{ b.Master };
                lock (lockObj)
                {
                    fam.AddRange(slaveBindings.Where(x => x.Master == b.Master).Select(x => x.Account));
                }
                fam.Add(b.Account);
                string motivoT = CheckAccountsClean(fam);
                if (motivoT != null)
                {
                    nuevasPendientes.Add(b.Account.Name);
                    if (AvisoEsclava(true, "TAR:" + b.Account.Name))
                        Log("⏳ ESCLAVA TARDIA: '" + b.Account.Name + "' ya esta conectada, pero la familia de " + b.Master.Name + " no esta plana (" + motivoT + "). La engancho en cuanto lo este; hasta entonces NO se le replica nada.");
                    continue;
                }
                bool tEngancho = false;
                lock (lockObj)
                {
                    // Checked again under the lock because the master may have been unwired, or
                    // the slave bound, since the flatness check ran outside it.
                    if (EsMaestraEnganchada(b.Master) && !slaveBindings.Any(x => x.Account == b.Account))
                    {
                        try
                        {
                            // Subscribing before adding to slaveBindings means a failed subscribe
                            // leaves no binding; the catch unsubscribes and keeps the slave
                            // pending for the next pass.
                            b.Account.OrderUpdate += OnSlaveOrderUpdate;
                            slaveBindings.Add(b);
                            tEngancho = true;
                        }
                        catch (Exception ex)
                        {
                            try { b.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { }
                            Log("ERROR enganchando esclava tardia " + b.Account.Name + ": " + ex.Message);
                            nuevasPendientes.Add(b.Account.Name);
                        }
                    }
                }
                if (tEngancho)
                {
                    // Both warning keys are cleared, because the slave may have been reported as
                    // absent earlier and as late now.
                    AvisoEsclava(false, "AUS:" + b.Account.Name);
                    AvisoEsclava(false, "TAR:" + b.Account.Name);
                    Log("✅ ESCLAVA TARDIA enganchada: " + b.Account.Name + ":" + b.Ratio + (b.Active ? "" : "(PAUSED)") + " → maestra " + b.Master.Name + (string.IsNullOrEmpty(b.Grupo) ? "" : " · grupo '" + b.Grupo + "'"));
                    OnStateChanged?.Invoke();
                }
            }
            // Assigned whole after the loop, so any slave no longer absent or pending drops out of
            // the set.
            esclavasPendientes = nuevasPendientes;
            // Validacion POR FAMILIA: cada grupo se revisa y se desmarca por su cuenta.
            // Un aviso ajeno no bloquea al resto.
            JRCentinelaEstado centinela = JRCentinela.Estado(); // leido UNA vez por pase
            foreach (Account m in masterAccounts)
            {
                // Already wired families are skipped: the alignment and flatness checks gate only
                // the first attach.
                if (EsMaestraEnganchada(m)) continue;
                List<Account> fam = new List<Account>{ m };
                lock (lockObj)
                {
                    fam.AddRange(slaveBindings.Where(sb => sb.Master == m).Select(sb => sb.Account));
                }
                string nombres = string.Join(", ", gruposAct.Where(g => g.Master == m.Name).Select(g => g.Nombre));
                // ALINEACION ESTRICTA: se compara contra el SELLO del Centinela;
                // si difiere, NO se engancha.
                List<string> desal = JRCentinela.Desalineos(config, centinela, fam.Select(fa => fa.Name));
                if (desal.Count > 0)
                {
                    List<string> det = new List<string>();
                    det.Add("⛔ ALINEADO: " + (soloUnoSinGrupos ? "el replicador" : "la familia de " + m.Name + " (" + nombres + ")") + " NO se engancha: Guardian es mas estricto que el sello del Centinela. Iguala tu stop de emergencia (y tu cupo) con el sello del Centinela y pulsa Guardar y aplicar.");
                    det.AddRange(desal);
                    // The reason is stored per master, so one misaligned family does not hold back
                    // the others.
                    MarcarPendiente(m.Name, "ALINEADO: " + string.Join(" ", desal), det.ToArray());
                    continue;
                }
                string motivo = CheckAccountsClean(fam);
                if (motivo != null)
                {
                    // Modo simple: aviso global por lastBlockReason.
                    // Con grupos, cada familia se marca pendiente por su cuenta.
                    if (soloUnoSinGrupos)
                    {
                        // In simple mode the reason is stored and logged only when it changes, so
                        // a repeated retry does not flood the log.
                        lock (lockObj) { familiasPendientes[m.Name] = motivo; }
                        if (motivo != lastBlockReason)
                        {
                            Log("BLOQUEADO — el replicador NO se engancha: " + motivo);
                            Log("Aplana TODO (master y slaves), cancela las ordenes pendientes y pulsa 'Guardar y aplicar'.");
                            lastBlockReason = motivo;
                            OnStateChanged?.Invoke();
                        }
                    }
                    else
                        MarcarPendiente(m.Name, motivo, "BLOQUEADO — la familia de " + m.Name + " (" + nombres + ") NO se engancha: " + motivo, "Aplana ESA familia (maestra y sus esclavas), cancela sus ordenes pendientes y pulsa 'Guardar y aplicar'. Los demas grupos siguen a lo suyo.");
                    continue;
                }
                // In simple mode the global reason is cleared once the family passes, since the
                // warning there was global.
                if (soloUnoSinGrupos) lastBlockReason = null; // ruta vieja: el aviso era global
                lock (lockObj)
                {
                    // Checked again under the lock, because a concurrent pass may have wired this
                    // master after the check at the top of the loop, and a second += would deliver
                    // every master order twice.
                    if (EsMaestraEnganchada(m)) continue; // v1.7.3: no re-suscribir a una maestra ya enganchada
                    List<SlaveBinding> suyos = slaveBindings.Where(sb => sb.Master == m).ToList();
                    try
                    {
                        m.OrderUpdate += OnMasterOrderUpdate;
                        foreach (var s in suyos) s.Account.OrderUpdate += OnSlaveOrderUpdate;
                        // A new array is built instead of editing the old one, so code holding the
                        // previous array reference keeps a consistent snapshot.
                        mastersWired = mastersWired.Concat(new[] { m }).ToArray();
                        // Wiring time is kept per master so each family gets its own grace period
                        // after attach.
                        wiredAtPorMaestra[m.Name] = DateTime.Now; // gracia tras el enganche (v1.7.3)
                        familiasPendientes.Remove(m.Name); // pendiente resuelto: se engancho
                        wired = true;
                        string instrTxt = string.IsNullOrWhiteSpace(config.Instrumentos) ? "TODOS" : config.Instrumentos;
                        if (soloUnoSinGrupos)
                            Log("WIRED master=" + m.Name + " instrumentos=[" + instrTxt + "] slaves=[" + string.Join(",", suyos.Select(sb => sb.Account.Name)) + "]");
                        else
                        {
                            Log("WIRED FAMILIA maestra=" + m.Name + " instrumentos=[" + instrTxt + "] grupos=[" + nombres + "]");
                            // Por grupo: sus esclavas y si aduana y cupo son
                            // heredados o propios.
                            foreach (JRGrupoEf g in gruposAct.Where(g2 => g2.Master == m.Name))
                            {
                                int topMicros, topMinis;
                                // Limits are read using the first slave's name, or the master's
                                // when the group has no slaves.
                                JRGrupos.TopesContratos(config, g.Slaves.Count > 0 ? g.Slaves[0].Name : g.Master, out topMicros, out topMinis);
                                Log("   GRUPO '" + g.Nombre + "': slaves=[" + string.Join(",", suyos.Where(sb => sb.Grupo == g.Nombre && !string.IsNullOrEmpty(sb.Grupo)).Select(sb => sb.Account.Name)) + "]"
                                    + " aduana=" + (g.Estrategias == null ? "general" : "propia")
                                    + " cupo=" + ((g.TopeMicros != null || g.TopeMinis != null) ? "propio" : "general"));
                            }
                        }
                        OnStateChanged?.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // On failure every handler this step added is removed, and wired is
                        // recomputed from the masters still wired, so a half-subscribed family is
                        // never left counted as wired.
                        Log("ERROR al suscribir handlers: " + ex.Message + " — deshaciendo");
                        try { m.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                        foreach (var s in suyos) { try { s.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { } }
                        mastersWired = mastersWired.Where(mwr => mwr != m).ToArray();
                        wiredAtPorMaestra.Remove(m.Name);
                        wired = mastersWired.Length > 0;
                    }
                }
            }
        }
    }
}
