/*
 * Connects configured master and slave accounts to order-update handlers, one group family at a
 * time, so that activity on each master can reach only its own slaves. TryWireAccounts is a
 * repeatable attempt. It first runs a chain of blocking checks (expiry, disabled config, invalid
 * groups, conflict with the bot replicator, license), and lastBlockReason makes each one log only
 * when it first appears. It then resolves configured names against Account.All and rebuilds
 * slaveBindings while keeping the families of masters that are already wired. Finally it
 * subscribes every unwired master whose whole family passes the JRCentinela alignment check and
 * CheckAccountsClean. Shared collections are changed under lockObj, and MarcarPendiente and
 * AvisoEsclava keep repeated attempts from logging the same notice again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using System.Windows.Controls;
using System.Windows;

namespace NinjaTrader.NinjaScript.AddOns
{
    // ==========================================================
    // Enganche de maestras y esclavas
    // ==========================================================
    public partial class ElbenoReplicator : AddOnBase
    {
        // Resuelve cada GRUPO activo contra las cuentas presentes y engancha
        // SUS PROPIOS handlers. Cada grupo replica SOLO sus esclavas. Grupos
        // cuya maestra aun no aparece → no se enganchan; los demas SIGUEN.
        private void TryWireAccounts()
        {
            // Tras el ⛔ del corto-circuito de duplicado este metodo no vuelve a
            // enganchar nada: sale ANTES de tocar estado, avisos o conciliacion.
            if (retiradoPorDuplicado)
                return;
            // Expiry is checked before the config is even looked at. The message reads
            // FechaCaducidad.Value, so this branch assumes a date is set whenever Caducado is
            // true.
            if (Caducado)
            {
                if (lastBlockReason != "CADUCADO")
                {
                    lastBlockReason = "CADUCADO";
                    Log("⛔ VERSION DE EVALUACION CADUCADA el " + FechaCaducidad.Value.ToString("dd-MM-yyyy")
                        + ". Contacta con Elbeno para renovarla.");
                    if (OnStateChanged != null) OnStateChanged();
                }
                return;
            }
            // Only active groups take part, so an inactive group is neither wired nor reported as
            // having a missing master.
            var gruposAct = JRGrupos.Efectivos(config).Where(g => g.Activo).ToList();
            // An empty active list also covers a config without a master. Unlike the block reasons
            // below, this notice is logged again on every attempt.
            if (config == null || !config.Enabled || gruposAct.Count == 0)
            {
                Log("Wire saltado (disabled o master vacio)");
                return;
            }
            // Validar returns null when the groups are usable and a reason text otherwise, and
            // that text is logged verbatim.
            string gerr = JRGrupos.Validar(config);
            if (gerr != null)
            {
                // BLOQUEO DURO: un grupo invalido NO se engancha ni deja
                // replicar al resto; se anuncia la razon exacta una vez.
                if (lastBlockReason != "GRUPOS_INVALIDOS")
                {
                    lastBlockReason = "GRUPOS_INVALIDOS";
                    Log("⛔ GRUPOS INVALIDOS: " + gerr
                        + ". NO me engancho. Corrige los grupos en el panel y pulsa Guardar y aplicar.");
                    if (OnStateChanged != null) OnStateChanged();
                }
                return;
            }
            // Leaving the invalid state clears the reason. Sequence example: invalid, then fixed,
            // then invalid again logs the error twice.
            if (lastBlockReason == "GRUPOS_INVALIDOS") { lastBlockReason = null; if (OnStateChanged != null) OnStateChanged(); }
            // Case-insensitive set of active master names, used further down to drop pending
            // notices of masters that are no longer in any active group.
            var mastersNames = new HashSet<string>(gruposAct.Select(g => g.Master), StringComparer.OrdinalIgnoreCase);
            // CONFLICTO con el replicador de bots: si comparten cuentas de forma
            // incompatible, NO se engancha hasta que se separen.
            string conflicto = MotivoConflictoConBots();
            if (conflicto != null)
            {
                if (lastBlockReason != "CONFLICTO_REPLICADORES")
                {
                    lastBlockReason = "CONFLICTO_REPLICADORES";
                    Log("⛔ CONFLICTO CON EL REPLICADOR DE BOTS: " + conflicto
                        + ". NO me engancho: separa las cuentas (cada una, de un solo replicador) y dale a Guardar.");
                    if (OnStateChanged != null) OnStateChanged();
                }
                return;
            }
            if (lastBlockReason == "CONFLICTO_REPLICADORES") { lastBlockReason = null; if (OnStateChanged != null) OnStateChanged(); }
            // Licencia: se comprueba en cada intento; guardar una valida en el
            // panel desbloquea solo.
            string motivoLic = MotivoLicencia(false);
            if (motivoLic != null)
            {
                if (lastBlockReason != "LICENCIA")
                {
                    lastBlockReason = "LICENCIA";
                    Log("🔑 BLOQUEADO POR LICENCIA: " + motivoLic + ". Panel → campo LICENCIA → Guardar.");
                    if (OnStateChanged != null) OnStateChanged();
                }
                return;
            }
            // Licencia valida: si salimos de un bloqueo de licencia, re-arma.
            if (lastBlockReason == "LICENCIA") { lastBlockReason = null; if (OnStateChanged != null) OnStateChanged(); }
            // True when no groups are configured. In that mode a missing master blocks everything,
            // and messages speak of the replicator instead of a family.
            bool soloUnoSinGrupos = !JRGrupos.HayGrupos(config);
            var foundMasters = new List<Account>();
            var missingNames = new List<string>();
            var foundSlaves = new List<SlaveBinding>();
            // ---- Leer estado compartido SIN bloquear UI ni OnMarketData ----
            SlaveBinding[] currentSlaves;
            // The slaves are copied under lockObj so the resolution loop can read them while
            // holding only the Account.All lock.
            lock (lockObj) { currentSlaves = slaveBindings.ToArray(); }
            // Read without a lock. mastersWired is only ever replaced by a new array, so this
            // local stays a consistent snapshot.
            var masterSnapshot = mastersWired;
            // Each entry is "name|group", with an empty group in no-groups mode. It is split again
            // when the notices are written.
            var ausentes = new List<string>();       // "nombre|grupo" de esclavas configuradas que no estan
            var candidatesLate = new List<SlaveBinding>();

            lock (Account.All)
            {
                foreach (JRGrupoEf g in gruposAct)
                {
                    // Names match case-insensitively and the first match wins. If several groups
                    // share a missing master, it is recorded only once and all of their slaves are
                    // skipped.
                    Account m = Account.All.FirstOrDefault(a => a != null && string.Equals(a.Name, g.Master, StringComparison.OrdinalIgnoreCase));
                    if (m == null)
                    {
                        if (!missingNames.Contains(g.Master))
                            missingNames.Add(g.Master);
                        continue;
                    }
                    if (!foundMasters.Contains(m))
                        foundMasters.Add(m);
                    // This flag chooses the path for each slave. With the master wired, an
                    // existing binding is reused or the slave becomes a late candidate. Otherwise
                    // the slave goes into foundSlaves and is wired together with its master.
                    bool mWired = masterSnapshot.Contains(m);
                    foreach (var s in g.Slaves)
                    {
                        if (mWired)
                        {
                            // An existing binding is found by account name alone, whatever master
                            // it was bound to. Reusing it avoids creating a second binding for an
                            // account that is already bound.
                            var existing = currentSlaves.FirstOrDefault(b => string.Equals(b.Account.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                            if (existing != null)
                            {
                                if (!foundSlaves.Contains(existing))
                                    foundSlaves.Add(existing);
                                continue;
                            }
                        }
                        // Reached for every slave of an unwired master, and for slaves of a wired
                        // master that have no binding yet.
                        Account acc = Account.All.FirstOrDefault(a => a != null && string.Equals(a.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                        if (acc == null)
                        {
                            // CONFIGURADA y AUSENTE: se anuncia mas abajo.
                            ausentes.Add(s.Name + "|" + (soloUnoSinGrupos ? "" : g.Nombre));
                        }
                        else if (mWired)
                        {
                            // Maestra ya enganchada: la esclava entra como TARDIA.
                            if (acc != m && !foundSlaves.Any(x => x.Account == acc) && !candidatesLate.Any(x => x.Account == acc))
                                candidatesLate.Add(new SlaveBinding {
                                    Account = acc, Ratio = s.Ratio, Active = s.Active,
                                    Master = m, Grupo = g.Nombre
                                });
                        }
                        else if (acc != m && !foundSlaves.Any(x => x.Account == acc))
                        {
                            // The first group that names an account wins. A later group naming the
                            // same account, or a slave that is the master account itself, is
                            // skipped, so its ratio is ignored.
                            foundSlaves.Add(new SlaveBinding {
                                Account = acc, Ratio = s.Ratio, Active = s.Active,
                                Master = m, Grupo = g.Nombre
                            });
                        }
                    }
                }
            }

            // Hot-attach: las maestras ya enganchadas conservan a sus esclavas.
            lock (lockObj) {
                // Any wired master that was not resolved in this pass keeps its current bindings.
                // Without this, the rebuild below would drop slaves that are still subscribed.
                foreach (var acc in mastersWired) {
                    if (!foundMasters.Contains(acc)) {
                        foundMasters.Add(acc);
                        foreach (var b in slaveBindings.Where(x => ReferenceEquals(x.Master, acc)))
                            if (!foundSlaves.Contains(b)) foundSlaves.Add(b);
                    }
                }
                // In no-groups mode a missing master empties masterAccounts. Example: master "A"
                // is absent, so missingNames is ["A"], masterAccounts is empty, and the method
                // waits and returns below.
                masterAccounts = (soloUnoSinGrupos && missingNames.Count > 0) ? new Account[0] : foundMasters.ToArray();
                // Avisos pendientes de maestras que ya no estan en los grupos activos.
                foreach (var k in familiasPendientes.Keys.Where(mm => !mastersNames.Contains(mm)).ToList())
                    familiasPendientes.Remove(k);
                // Cleared and refilled inside one lock, so other lock holders never see a
                // half-built list. The result holds exactly the bindings resolved above.
                slaveBindings.Clear();
                foreach (var x in foundSlaves) slaveBindings.Add(x);
            }
            // Esperar a que la maestra aparezca: esclavas presentes o no,
            // un slave suelto no se engancha (bloqueo duro de cuentas).
            if (soloUnoSinGrupos && masterAccounts.Length == 0)
            {
                // Falls back to config.Master when no missing name was recorded.
                string faltante = missingNames.Count > 0 ? missingNames[0] : config.Master;
                // Listing the present accounts is only informative. If reading them throws, the
                // shorter message is logged instead.
                try
                {
                    string disponibles;
                    lock (Account.All) { disponibles = string.Join(",", Account.All.Select(a => a == null ? "?" : a.Name)); }
                    Log("esperando master '" + faltante + "' (presentes: " + disponibles + ")");
                }
                catch
                {
                    Log("esperando master '" + faltante + "'");
                }
                return;
            }
            // Aviso visible (panel) por GRUPO cuya maestra falta; los demas
            // grupos siguen a lo suyo.
            foreach (string fm in missingNames)
                MarcarPendiente(fm, "ESPERANDO", new[] { "⏳ GRUPOS: esperando la maestra '" + fm + "' (no conectada). Sus grupos no se enganchan; el resto, si." });
            // Esclavas ausentes: se anuncian UNA vez (con pitido) y quedan pendientes.
            var esclavasPendientesNuevo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The pending set is rebuilt from scratch on every attempt. Each absent slave is
            // logged, with a beep, only when AvisoEsclava returns true for its "AUS:" key.
            foreach (string aus in ausentes)
            {
                // nombre|grupo: grupo vacio = sin grupos
                string[] partes = aus.Split('|');
                // partes[1] is empty in no-groups mode, so the group phrase is left out of the
                // message.
                string nombre = partes[0];
                esclavasPendientesNuevo.Add(nombre);
                if (AvisoEsclava(true, "AUS:" + nombre))
                {
                    Log("⚠\uFE0F ESCLAVA AUSENTE: la cuenta '" + nombre + "'"
                        + (partes[1] == "" ? "" : " del grupo '" + partes[1] + "'")
                        + " no existe o no esta conectada. Se replica SIN ella; si aparece, me engancho a ella en cuanto su familia este plana.");
                    // Errors from Console.Beep are swallowed so that a notice can never abort the
                    // attempt.
                    try { Console.Beep(900, 200); } catch { }
                    if (OnStateChanged != null) OnStateChanged();
                }
            }
            // Enganchar las TARDIAS que ya estan conectadas.
            foreach (var tardia in candidatesLate)
            {
                // The late slave is checked together with its master and every slave already bound
                // to it. Example: master M is flat, bound slave S1 is long 2, and new S2 is clean.
                // The check reports S1 and S2 stays pending.
                var famTardia = new List<Account> { tardia.Master };
                lock (lockObj) { famTardia.AddRange(slaveBindings.Where(sb => ReferenceEquals(sb.Master, tardia.Master)).Select(sb => sb.Account)); }
                famTardia.Add(tardia.Account);
                string motivoTardia = CheckAccountsClean(famTardia);
                if (motivoTardia != null) {
                    // La familia se mira junta: hasta que este plana, esta esclava queda pendiente.
                    esclavasPendientesNuevo.Add(tardia.Account.Name);
                    if (AvisoEsclava(true, "TAR:" + tardia.Account.Name))
                        Log("⏳ ESCLAVA TARDIA: '" + tardia.Account.Name + "' ya esta conectada, pero la familia de "
                            + tardia.Master.Name + " no esta plana (" + motivoTardia + "). La engancho en cuanto lo este; hasta entonces NO se le replica nada.");
                    continue;
                }
                // These checks are repeated under lockObj because the state may have changed since
                // the clean check. If the master is no longer wired or the name is already bound,
                // the loop moves on.
                bool engancho = false;
                lock (lockObj)
                {
                    if (!EsMaestraEnganchada(tardia.Master))
                        continue; // la maestra aun no esta enganchada
                    if (slaveBindings.Any(sb => sb.Account.Name.Equals(tardia.Account.Name, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    try
                    {
                        // The handler is subscribed before the binding is added. If either step
                        // throws, the handler is removed so the account is not left subscribed
                        // without a binding.
                        tardia.Account.OrderUpdate += OnSlaveOrderUpdate;
                        slaveBindings.Add(tardia);
                        engancho = true;
                    }
                    catch (Exception ex)
                    {
                        try { tardia.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch {}
                        Log("ERROR enganchando esclava tardia " + tardia.Account.Name + ": " + ex.Message);
                        esclavasPendientesNuevo.Add(tardia.Account.Name);
                    }
                }
                // Efectos DESPUES del lock.
                if (engancho)
                {
                    // Una vez enganchada, los avisos de ausente/tardia dejan de valer.
                    AvisoEsclava(false, "AUS:" + tardia.Account.Name);
                    AvisoEsclava(false, "TAR:" + tardia.Account.Name);
                    Log("✅ ESCLAVA TARDIA enganchada: " + tardia.Account.Name + ":" + tardia.Ratio + (tardia.Active ? "" : "(PAUSED)")
                        + " → maestra " + tardia.Master.Name + (string.IsNullOrEmpty(tardia.Grupo) ? "" : " · grupo '" + tardia.Grupo + "'"));
                    if (OnStateChanged != null) OnStateChanged();
                }
            }
            // The set is replaced as a whole rather than edited. It holds absent slaves, late
            // slaves waiting for a flat family, and late slaves that failed to subscribe.
            esclavasPendientes = esclavasPendientesNuevo; // swap entero
            // ---- para cada maestra que debe engancharse, halla SUS slaves
            //      vivos y corre el chequeo limpio. Si esa familia esta sucia
            //      se salta: las demas seguiran conectando en su iteracion. ----
            var centinela = JRCentinela.Estado(); // estado del Centinela (1 lectura por intento)
            foreach (var m2 in masterAccounts)
            {
                // A master stays wired across attempts. Only unwired masters go through the checks
                // below.
                if (EsMaestraEnganchada(m2))
                    continue;
                var fam = new List<Account> { m2 };
                // For an unwired master, the family is the master plus the foundSlaves that were
                // bound to it in the rebuild above.
                lock (lockObj) { fam.AddRange(slaveBindings.Where(sb => ReferenceEquals(sb.Master, m2)).Select(sb => sb.Account)); }
                // Si esta familia no esta alineada con el Centinela, NO se engancha y se avisa.
                string instrumentosFam = string.Join(", ", gruposAct.Where(gr => string.Equals(gr.Master, m2.Name, StringComparison.OrdinalIgnoreCase)).Select(gr => gr.Etiqueta));
                // Any misalignment blocks the family before the clean check. The pending reason
                // includes the whole list, so a change in that list is announced again.
                var desalineos = JRCentinela.Desalineos(config, centinela, fam.Select(ac => ac.Name));
                if (desalineos.Count > 0)
                {
                    var lineasGuard = new List<string>
                    {
                        "⛔ ALINEADO: " + (soloUnoSinGrupos ? "el replicador" : "la familia de " + m2.Name + " (" + instrumentosFam + ")")
                        + " NO se engancha: Guardian es mas estricto que el sello del Centinela. Iguala tu stop de emergencia (y tu cupo) con el sello del Centinela y pulsa Guardar y aplicar.",
                    };
                    lineasGuard.AddRange(desalineos.Select(d => "· " + d));
                    MarcarPendiente(m2.Name, "ALINEADO: " + string.Join(" ", desalineos), lineasGuard.ToArray());
                    continue;
                }
                // Any open position or live order in the family blocks it. The family is retried
                // on the next attempt.
                string motivoPost = CheckAccountsClean(fam);
                if (motivoPost != null)
                {
                    // No-groups mode keeps its once-only logging in lastBlockReason, while group
                    // mode tracks each master separately through MarcarPendiente.
                    if (soloUnoSinGrupos)
                    {
                        // Camino estrecho sin grupos.
                        lock (lockObj) { familiasPendientes[m2.Name] = motivoPost; }
                        if (motivoPost != lastBlockReason)
                        {
                            Log("BLOQUEADO — el replicador NO se engancha: " + motivoPost);
                            Log("Aplana TODO (master y slaves), cancela las ordenes pendientes y pulsa 'Guardar y aplicar'.");
                            lastBlockReason = motivoPost;
                            if (OnStateChanged != null) OnStateChanged();
                        }
                    }
                    else
                    {
                        // GRUPOS: anunciar UNA vez por estado de ESTA familia,
                        // con el motivo exacto y la identidad del grupo bloqueado.
                        MarcarPendiente(m2.Name, motivoPost, new[] {
                            "BLOQUEADO — la familia de " + m2.Name + " (" + instrumentosFam + ") NO se engancha: " + motivoPost,
                            "Aplana ESA familia (maestra y sus esclavas), cancela sus ordenes pendientes y pulsa 'Guardar y aplicar'. Los demas grupos siguen a lo suyo." });
                    }
                    continue; // esta familia se reintenta en el siguiente intento
                }
                // Clearing the reason lets the same dirty reason be logged again if it comes back
                // later.
                if (soloUnoSinGrupos)
                    lastBlockReason = null;
                lock (lockObj)
                {
                    // Checked again under the lock because another attempt may have wired m2 after
                    // the check at the top of the loop.
                    if (EsMaestraEnganchada(m2))
                        continue;
                    var attachedSlaves = slaveBindings.Where(sb => ReferenceEquals(sb.Master, m2)).ToList();
                    try
                    {
                        // Every subscription happens before any state changes, so the catch below
                        // only needs to undo subscriptions and the entries it may have added.
                        m2.OrderUpdate += OnMasterOrderUpdate;
                        foreach (var s in attachedSlaves) s.Account.OrderUpdate += OnSlaveOrderUpdate;

                        // A new array is built instead of changing the old one, so lock-free
                        // readers such as masterSnapshot keep a complete array.
                        mastersWired = mastersWired.Concat(new[] { m2 }).ToArray();
                        // Stores the local time this master was wired, keyed by its name.
                        wiredAtPorMaestra[m2.Name] = DateTime.Now;
                        familiasPendientes.Remove(m2.Name);
                        // True once any master is wired. The catch below recomputes it from
                        // whatever remains in mastersWired.
                        wired = true;
                        var kFiltro = string.IsNullOrWhiteSpace(config.Instrumentos) ? "TODOS" : config.Instrumentos;
                        if (soloUnoSinGrupos)
                        {
                            Log("WIRED master=" + m2.Name + " instrumentos=[" + kFiltro + "] slaves=[" + string.Join(",", attachedSlaves.Select(x => x.Account.Name)) + "]");
                        }
                        else
                        {
                            Log("WIRED FAMILIA maestra=" + m2.Name + " instrumentos=[" + kFiltro + "]"
                                + " grupos=[" + instrumentosFam + "]");
                            // Lineas por GRUPO: esclavas, aduana y cupo.
                            foreach (var g in gruposAct.Where(gr => string.Equals(gr.Master, m2.Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                int gTM, gTU;
                                JRGrupos.TopesContratos(config, g.Slaves.Count > 0 ? g.Slaves[0].Name : g.Master, out gTM, out gTU);
                                // A group reports its own "aduana" when it has its own
                                // Estrategias. It reports its own "cupo" when it sets a micro cap
                                // or a mini cap.
                                Log("   GRUPO '" + g.Nombre + "': slaves=[" + string.Join(",", attachedSlaves.Where(x => x.Grupo == g.Nombre).Select(x => x.Account.Name)) + "]"
                                    + " aduana=" + (g.Estrategias == null ? "general" : "propia")
                                    + " cupo=" + ((g.TopeMicros.HasValue || g.TopeMinis.HasValue) ? "propio" : "general"));
                            }
                        }
                        if (OnStateChanged != null) OnStateChanged();
                    }
                    catch (Exception ex)
                    {
                        // Every removal is wrapped in its own try, so one failing removal does not
                        // stop the others. After that, m2, its timestamp and the wired flag are
                        // restored to match mastersWired.
                        Log("ERROR al suscribir handlers: " + ex.Message + " — deshaciendo");
                        try { m2.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                        foreach (var s in attachedSlaves)
                        {
                            try { s.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { }
                        }
                        mastersWired = mastersWired.Where(a => a != m2).ToArray();
                        wiredAtPorMaestra.Remove(m2.Name);
                        wired = mastersWired.Length != 0;
                    }
                }
            }
        }

        // Anuncia el motivo de una familia pendiente UNA vez y lo re-anuncia si cambia.
        private void MarcarPendiente(string maestra, string motivo, string[] lineas)
        {
            // The decision is made under lockObj, and the logging happens after the lock is
            // released. Example: motive "X" logs, a repeat of "X" is silent, and a change to "Y"
            // logs again.
            bool anunciar;
            lock (lockObj)
            {
                string previo;
                anunciar = !familiasPendientes.TryGetValue(maestra, out previo) || previo != motivo;
                familiasPendientes[maestra] = motivo;
            }
            if (!anunciar)
                return;
            foreach (string linea in lineas)
                Log(linea);
            if (OnStateChanged != null) OnStateChanged();
        }

        // El check LIMPIO antes de enganchar: ninguna cuenta de la familia con
        // posicion abierta ni orden viva. Si una coleccion cambia mientras se
        // copia, la cuenta se da por sucia.
        private string CheckAccountsClean(List<Account> accounts)
        {
            // Instance shortcut that sends errors to this add-on's Log.
            return CheckAccountsClean(accounts, Log);
        }

        /// <summary>
        /// Returns the reason for the first dirty account in list order, or null when none is
        /// found. An empty list returns null.
        /// </summary>
        internal static string CheckAccountsClean(List<Account> accounts, Action<string> log)
        {
            foreach (Account a in accounts)
            {
                // Exceptions other than the two InvalidOperationException cases are passed to log,
                // and the loop continues with the next account without returning a reason for this
                // one.
                try
                {
                    List<Position> posSnap;
                    // Positions are copied with ToList before they are scanned. A collection that
                    // changes during the copy is reported as dirty, and a null collection counts
                    // as empty.
                    try { ICollection<Position> posiciones = a.Positions; posSnap = (posiciones == null) ? null : posiciones.ToList(); if (posSnap == null) posSnap = new List<Position>(); } catch (InvalidOperationException) { return a.Name + ": Positions modificado durante check (asumir sucio)"; }
                    // The first non-flat position is the one reported. Its quantity is shown as an
                    // absolute value.
                    Position p = posSnap.FirstOrDefault(x => x != null && x.MarketPosition != MarketPosition.Flat);
                    if (p != null)
                        return string.Format("{0} con posicion {1} {2} {3}", a.Name, p.MarketPosition, Math.Abs(p.Quantity), p.Instrument?.MasterInstrument?.Name);
                    List<Order> ordSnap;
                    try { ICollection<Order> ordenes = a.Orders; ordSnap = (ordenes == null) ? null : ordenes.ToList(); if (ordSnap == null) ordSnap = new List<Order>(); } catch (InvalidOperationException) { return a.Name + ": Orders modificado durante check (asumir sucio)"; }
                    // IsActiveState alone decides which order states count as live.
                    Order vivo = ordSnap.FirstOrDefault(o => o != null && IsActiveState(o.OrderState));
                    if (vivo != null)
                        return string.Format("{0} con orden viva '{1}' ({2})", a.Name, vivo.Name, vivo.OrderState);
                }
                catch (Exception ex) { log("CheckAccountsClean ERROR " + a.Name + ": " + ex.Message); }
            }
            // Reached only when no account returned a reason.
            return null;
        }
    }
}
