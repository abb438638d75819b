using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        // Deshace una entrada que quedó sin ATM: envía la orden contraria a mercado por la
        // cantidad llenada. Si la entrada era el skeleton inicial de su ATM, además marca el
        // ATM como deshecho y cancela sus brackets pendientes.
        private void DeshacerLeakPortero(Order ord)
        {
            try
            {
                object dueno = DuenoAtm(ord);
                // Deshacer los brackets SOLO si la entrada era la primera orden de su ATM. Si NO
                // lo es (scale-in con ATM ya abierto) el ATM existente no se toca y solo se avisa.
                bool deshacer = false;
                // An entry with no owner, or with an owner whose type name lacks "Atm", leaves
                // deshacer false. The undo still goes out below, but no bracket is touched and no
                // warning is logged.
                if (dueno != null && dueno.GetType().Name.IndexOf("Atm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        Collection<Order> osk = ord.Account.Orders;
                        // The entry counts as the first order of its ATM only when no order in the
                        // account with a lower Id has the same ATM owner. Any failure while
                        // reading the orders makes it count as a scale-in, so the brackets are
                        // left alone.
                        deshacer = !( osk != null && osk.ToArray().Any(o => o != null && o.Id < ord.Id
                            && DuenoAtm(o) == dueno));
                    }
                    catch { deshacer = false; }
                    if (!deshacer)
                        Log("⚠️ UNDO en " + ord.Account.Name + ": la entrada deshecha era un scale-in de un "
                            + "ATM ya abierto; sus brackets pueden cubrir mas que la posicion. Revisa stop/objetivo.");
                }
                if (deshacer)
                {
                    // Skeleton: marcar el ATM como deshecho.
                    lock (atmsDeshechos) { atmsDeshechos[dueno] = DateTime.Now; }
                    try
                    {
                        // Cancelo los brackets pendientes del ATM de la entrada deshecha para que NO
                        // queden esperando y puedan girar la posicion. La entrada no se cancela, y
                        // SOLO se tocan las ordenes con el mismo DuenoAtm.
                        Collection<Order> osk = ord.Account.Orders;
                        // The entry itself is excluded. Only orders with the same ATM owner in the
                        // Initialized, Accepted, Submitted, Working or TriggerPending states are canceled.
                        Order[] dbs = osk == null ? null : osk.ToArray().Where(o => o != null && o.Id != ord.Id
                            && DuenoAtm(o) == dueno
                            && (o.OrderState == OrderState.Initialized || o.OrderState == OrderState.Accepted
                                || o.OrderState == OrderState.Submitted || o.OrderState == OrderState.Working
                                || o.OrderState == OrderState.TriggerPending)).ToArray();
                        if (dbs != null && dbs.Length > 0)
                        {
                            // The brackets are canceled before the reverse order is submitted, so
                            // a leftover stop or target cannot flip the position once the undo has
                            // filled.
                            ord.Account.Cancel(dbs);
                            Log("⛔ UNDO: cancelo " + dbs.Length + " bracket(s) del ATM de la entrada deshecha en " + ord.Account.Name + " (sobrarian y podrian girar la posicion)");
                        }
                    }
                    catch (Exception ce) { Log("UNDO brackets FAIL: " + ce.Message); }
                }
                // Buy and BuyToCover reverse with Sell. Every other action reverses with
                // BuyToCover.
                OrderAction rev = (ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover) ? OrderAction.Sell : OrderAction.BuyToCover;
                // The reverse order is for the filled quantity only. It is submitted even when the
                // bracket cancel above failed, because that failure is caught separately.
                Order u = ord.Account.CreateOrder(ord.Instrument, rev, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                    ord.Filled, 0, 0, string.Empty, TAG_PREFIX + "PORTERO_UNDO", Globals.MaxDate, null);
                ord.Account.Submit(new[] { u });
                Log("🚫 PORTERO SIN-ATM: UNDO " + rev + " " + ord.Filled + " " + ord.Instrument?.MasterInstrument?.Name + " en " + ord.Account.Name);
            }
            catch (Exception e) { Log("PORTERO UNDO FAIL: " + e.Message); }
        }

        #region Guardia
        public bool IsGuardiaActiva { get { return guardiaActiva; } }
        // Termina la guardia de emergencia sin tocar la config.
        public void TerminarGuardia(String origen)
        {
            // A second call does nothing and logs nothing.
            if (! guardiaActiva)
                return;
            Log("GUARDIA: terminada por el trader (" + origen + ").");
            guardiaActiva = false;
        }
        // ¿Hay un panico de grupo en curso? Un panico GLOBAL queda fuera.
        public bool IsPanicoDeGrupo
        { get { return panicoEnCurso && ! panicoTotal; } }
        public string PanicoGruposTexto
        { get { lock (panicoLock) { return String.Join(", ", panicoGrupos); } } }
        // ¿Este grupo está en panico ahora mismo? True solo si hay un pánico EN CURSO y su
        // familia (panicoGrupos) lo incluye; un panico GLOBAL toca todos los grupos.
        public bool GrupoEnPanico(string grupo)
        {
            // A null group is treated as "".
            lock (panicoLock)
                return panicoEnCurso && (panicoTotal || panicoGrupos.Contains(grupo ?? ""));
        }

        private bool CuentaEnPanico(Account a)
        {
            // For a global panic, every non-null account counts, whatever its name.
            if (! panicoEnCurso || a == null)
                return false;
            if (panicoTotal)
                return true;
            lock (panicoLock)
                return panicoNombres.Contains(a.Name);
        }

        private List<Account> CuentasPanicoSnapshot()
        {
            lock (panicoLock)
                return panicoCuentas.ToList();
        }

        // ¿El candado guardian-panico.lock lo escribí yo y es de un panico de GRUPO (nunca
        // global)? El token es el nombre de esta instancia.
        private bool LockEsDeMiPanicoDeGrupo()
        {
            // A global panic never reports the lock file as its own.
            if (! panicoEnCurso || panicoTotal)
                return false;
            try
            {
                string lockFile = Path.Combine(Globals.UserDataDir, "guardian-panico.lock");
                return File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() == GetType().Name;
            }
            catch { return false; }
        }

        // Pone en pausa los grupos dados en la config en caliente y PERSISTE el guardado.
        private void PausarGrupos(IEnumerable<JRGrupoEf> grupos)
        {
            try
            {
                ReplicatorConfig c = config;
                if (c == null || c.Grupos == null)
                    return;

                // Names are matched ignoring case, and config names are trimmed first.
                HashSet<string> paraPausar = new HashSet<string>(
                    grupos.Select(g => g.Nombre), StringComparer.OrdinalIgnoreCase);
                foreach (GrupoCfg cg in c.Grupos)
                    if (cg != null && paraPausar.Contains((cg.Nombre ?? "").Trim()))
                        cg.Activo = false;
                SaveConfig();
            }
            catch (Exception ex)
            {
                Log("PANICO grupo: no pude guardar el grupo en pausa (" + ex.Message + ")");
            }
        }

        // Panico global: replicacion OFF + cancelar y aplanar todas las cuentas + guardia.
        public void Panico()
        { PanicoInterno(null); }

        // Sub-panico por grupo: sin grupos configurados o sin grupo → panico global.
        public void PanicoGrupo(string grupo)
        {
            // With no groups configured, or a blank group, the panic becomes global.
            if (! JRGrupos.HayGrupos(config) || String.IsNullOrWhiteSpace(grupo))
            {
                Panico();
                return;
            }
            PanicoInterno(grupo.Trim());
        }

        // Cuerpo del panico. grupo == null: GLOBAL. grupo != null: panico DE GRUPO, solo
        // para la familia de ESE grupo; si ya hay un panico en curso se amplia el alcance.
        private void PanicoInterno(String grupo)
        {
            // Barrera como panicoEnCurso=true en el lock: entra solo un hilo del panico.
            bool acumula = false;
            // This is the single entry barrier. The first caller sets panicoEnCurso and resets the
            // sets. While a global panic runs, later calls are dropped. While a group panic runs,
            // later calls widen its scope.
            lock (panicoLock)
            {
                if (panicoEnCurso)
                {
                    // Con un panico GLOBAL en curso se ignora; con uno de grupo se amplia.
                    if (panicoTotal)
                    {
                        Log("PANICO ya en curso — ignorado");
                        return;
                    }
                    acumula = true;
                }
                else
                {
                    // From here on, every early return must clear panicoEnCurso and panicoTotal,
                    // or no later panic could ever start.
                    panicoEnCurso = true;
                    panicoTotal = grupo == null;
                    panicoCuentas.Clear();
                    panicoNombres.Clear();
                    panicoGrupos.Clear();
                }
            }

            if (acumula)
            {
                AmpliarPanico(grupo);
                return;
            }
            // Per-cycle state from an earlier guard is cleared so the new guard starts from zero.
            lock (cicloCierre)
                cicloCierre.Clear();
            lock (qtyPasadaGuardia)
                qtyPasadaGuardia.Clear();
            List<Account> cuentasGolpe = new List<Account>();
            if (grupo == null)
            {
            Log("================================================================");
            Log("🛑 PANICO PULSADO — replicacion OFF + aplanar TODAS las cuentas");
            Log("================================================================");

            // a) Apagar la replicacion en la config (persistente).
            try
            {
                if (config != null)
                {
                    config.Enabled = false;
                    SaveConfig();
                }
            }
            catch (Exception ex)
            {
                Log("PANICO: no pude guardar Enabled=false (" + ex.Message + ")");
            }

            // b) Listar TODAS las cuentas conocidas (masters + slaves actuales).
            lock (lockObj)
            {
                foreach (Account m in masterAccounts) if (!cuentasGolpe.Contains(m)) cuentasGolpe.Add(m);
                foreach (SlaveBinding sb in slaveBindings) if (!cuentasGolpe.Contains(sb.Account)) cuentasGolpe.Add(sb.Account);
            }

            // c) Quitar handlers de la maestra (evita órdenes nuevas si la posición
            //    no cierra instantáneamente).
            UnwireMaster();

            if (OnStateChanged != null) OnStateChanged();

            // c2) Añadir también las cuentas de los grupos efectivos.
            if (config != null)
                foreach (Account gh in CuentasDeGrupos(JRGrupos.Efectivos(config)))
                    if (! cuentasGolpe.Contains(gh)) cuentasGolpe.Add(gh);
            }
            else
            {
            List<JRGrupoEf> fam = JRGrupos.Familia(config, grupo);
            if (fam.Count == 0)
            {
                Log("PANICO de grupo: no existe el grupo '" + grupo + "' — no hago nada.");
                // The barrier is released because nothing was started.
                lock (panicoLock) { panicoEnCurso = false; panicoTotal = false; }
                return;
            }

            Log("================================================================");
            Log("🛑 PANICO DE GRUPO '" + grupo + "' — familia de la maestra " + fam[0].Master
                + ": grupos [" + String.Join(", ", fam.Select(g => g.Nombre)) + "] PAUSADOS + aplanar SUS cuentas. Los demas grupos siguen.");
            Log("================================================================");

            // PAUSAR DE VERDAD: los grupos de la familia en activo=false (persistido).
            PausarGrupos(fam);

            // DESENGANCHE: la familia del pánico deja de estar enganchada a su maestra.
            DesengancharFamilia(fam[0].Master);

            // A group panic replaces the list with the accounts of the family only. Masters and
            // slaves outside the family are not hit.
            cuentasGolpe = CuentasDeGrupos(fam);

            lock (panicoLock)
                foreach (JRGrupoEf gf in fam)
                    if (! panicoGrupos.Contains(gf.Nombre))
                        panicoGrupos.Add(gf.Nombre);
            if (OnStateChanged != null) OnStateChanged();
            }

            // d) Sin cuentas que aplanar: el panico termina aqui.
            if (cuentasGolpe.Count == 0)
            {
                Log("PANICO: sin cuentas que aplanar (config vacia)");
                // The barrier is released here too, because no guard will run.
                lock (panicoLock) { panicoEnCurso = false; panicoTotal = false; }
                return;
            }

            lock (panicoLock)
            {
                foreach (Account a in cuentasGolpe)
                {
                    if (! panicoCuentas.Contains(a))
                        panicoCuentas.Add(a);
                    // panicoNombres is what CuentaEnPanico checks for a group panic.
                    panicoNombres.Add(a.Name);
                }
            }
            Log("PANICO sobre: " + String.Join(", ", cuentasGolpe.Select(a => a.Name)));

            // g) Candado global guardian-panico.lock. CreateNew falla si otra instancia ya
            //    lo tiene; entonces solo aplana la instancia cuyo nombre está escrito en él
            //    y esta pasa a verificar.
            bool soyAplanador = true;
            try
            {
                string lockFile = Path.Combine(Globals.UserDataDir, "guardian-panico.lock");
                // Liberar lock huérfano si su mtime > 120 s.
                try
                {
                    if (File.Exists(lockFile))
                    {
                        TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(lockFile);
                        // A lock file left by a crashed instance is removed once it is older than
                        // 120 s. For example, a file written 130 s ago is deleted, while one
                        // written 90 s ago still blocks.
                        if (age.TotalSeconds > 120)
                            File.Delete(lockFile);
                    }
                }
                catch { }

                try
                {
                    // CreateNew succeeds for only one instance. The file is the cross-instance
                    // claim to flatten.
                    using (FileStream fs = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(fs))
                        // Token = nombre de instancia.
                        sw.Write(GetType().Name);
                    soyAplanador = true;
                }
                catch (IOException)
                {
                    String firma = null;
                    try { firma = File.ReadAllText(lockFile).Trim(); } catch { }
                    // If the file already holds this instance's own name, this instance still
                    // flattens. Any other name, or an unreadable file, switches this instance to
                    // verify mode.
                    soyAplanador = firma == GetType().Name;
                }
            }
            catch { }
            if (! soyAplanador)
                Log("PANICO en modo VERIFICAR: el otro replicador aplana; yo vigilo y confirmo.");
            // This value is kept so that AmpliarPanico only hits new accounts when this instance
            // is the one flattening.
            panicoSoyAplanador = soyAplanador;

            // Golpe INICIAL (bucle POR CUENTA).
            if (soyAplanador)
                GolpeInicial(cuentasGolpe);

            // e) Armar la guardia de emergencia.
            guardiaActiva = true;
            if (OnStateChanged != null) OnStateChanged();

            // f) Arrancar la guardia automatica.
            ArrancarGuardia(soyAplanador);
        }

        // GolpeInicial: por cada cuenta, en un hilo aparte, cancela las ordenes vivas y aplana
        // instrumento a instrumento; reintenta hasta 20 veces si algo falla.
        private void GolpeInicial(List<Account> cuentasGolpe)
        {
            foreach (Account ag in cuentasGolpe)
            {
                Account acc = ag;
                // Each account gets its own work item, so one slow or failing account does not
                // hold up the others.
                ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    // There are at most 20 passes. A collection changed during the copy uses up a
                    // pass after 150 ms and is never logged. Any other exception waits 100 ms. A
                    // clean pass ends the loop.
                    for (int intento = 0; intento < 20; intento++)
                    {
                        try
                        {
                            List<Order> snapO;
                            try
                            {
                                Collection<Order> _ords = acc.Orders;
                                snapO = (_ords == null ? null : _ords.ToList()) ?? new List<Order>();
                            }
                            catch (InvalidOperationException) { // coleccion modificada mientras se copiaba
                                Thread.Sleep(150);
                                continue;
                            }
                            // a) Cancelar ordenes vivas (salvo las de cierre a mercado).
                            List<Order> vivas = snapO.Where(o => o != null && IsActiveState(o.OrderState)
                                && (o.OrderType != OrderType.Market || ! EsOrdenDeCierre(o))).ToList();
                            if (vivas.Count > 0)
                            {
                                Log("PANICO " + acc.Name + ": cancelo " + vivas.Count + " orden(es) viva(s) [golpe]");
                                try { acc.Cancel(vivas); } catch { }
                            }

                            // b) ¿Ya hay una orden de cierre a mercado viva? Entonces no se aplana otra vez.
                            bool cierreEnVuelo = snapO.Any(o => o != null && IsActiveState(o.OrderState)
                                && o.OrderType == OrderType.Market && EsOrdenDeCierre(o));

                            // c) Posiciones abiertas, un instrumento por grupo.
                            List<Position> snapP;
                            try
                            {
                                Collection<Position> _poss = acc.Positions;
                                snapP = (_poss == null ? null : _poss.ToList()) ?? new List<Position>();
                            }
                            catch (InvalidOperationException) { // coleccion modificada mientras se copiaba
                                Thread.Sleep(150);
                                continue;
                            }
                            // Grouping by FullName yields one flatten per instrument even when the
                            // account reports several position rows for it.
                            List<Instrument> insts = snapP
                                .Where(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null)
                                .GroupBy(p => p.Instrument.FullName)
                                .Select(g => g.First().Instrument)
                                .ToList();

                            // The account is flattened only if it has an open position, no live
                            // market close, no close already in progress, and PuedoAplanar allows
                            // it.
                            if (insts.Count > 0 && ! cierreEnVuelo && ! HayProgresoDeCierre(acc, snapP)
                                && PuedoAplanar(acc.Name))
                            {
                                foreach (Position pa in snapP.Where(p => p != null && p.MarketPosition != MarketPosition.Flat))
                                    Log(String.Format("PANICO {0}: aplano {1} {2} {3} [golpe]", acc.Name,
                                        pa.MarketPosition, Math.Abs(pa.Quantity), pa.Instrument?.MasterInstrument?.Name));
                                Log(String.Format("PANICO {0}: Flatten [golpe] instrumento a instrumento ({1}), MNQ al final si aplica: {2}",
                                    acc.Name, insts.Count, String.Join(", ", OrdenParaCierre(insts).Select(i => i.FullName))));
                                AplanarPorInstrumento(acc, insts, "[golpe]");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the last pass logs, so transient failures do not flood the log.
                            if (intento == 19)
                                // Log solo al agotar los 20 reintentos.
                                Log("PANICO " + acc.Name + ": golpe inicial agotó 20 reintentos sin exito — " + ex.Message + " (la guardia lo sigue intentando)");
                            Thread.Sleep(100);
                            continue;
                        }
                        break;
                    }
                });
            }
        }

        // AmpliarPanico: se llama desde PanicoInterno() con un panico ya en curso. GLOBAL →
        // amplia a todas las cuentas y apaga la replicacion; de grupo → amplia a su familia.
        private void AmpliarPanico(String grupo)
        {
            List<Account> cuentasAmpliar = new List<Account>();
            if (grupo == null)
            {
                // GLOBAL amplía a todas, como el panico global dueño.
                Log("================================================================");
                Log("🛑 PANICO GLOBAL con un panico de grupo en marcha — AMPLIO la guardia a TODAS las cuentas y apago la replicacion.");
                Log("================================================================");
                try
                {
                    if (config != null)
                    {
                        config.Enabled = false;
                        SaveConfig();
                    }
                }
                catch (Exception ex)
                {
                    Log("PANICO: no pude guardar Enabled=false (" + ex.Message + ")");
                }
                lock (lockObj)
                {
                    foreach (Account m in masterAccounts) if (! cuentasAmpliar.Contains(m)) cuentasAmpliar.Add(m);
                    foreach (SlaveBinding sb in slaveBindings) if (! cuentasAmpliar.Contains(sb.Account)) cuentasAmpliar.Add(sb.Account);
                }
                UnwireMaster();
                // Efectivos, no activos.
                if (config != null)
                    foreach (Account gu in CuentasDeGrupos(JRGrupos.Efectivos(config)))
                        if (! cuentasAmpliar.Contains(gu)) cuentasAmpliar.Add(gu);
            }
            else
            {
                // DE GRUPO amplía solo a la familia del grupo.
                List<JRGrupoEf> fam = JRGrupos.Familia(config, grupo);
                if (fam.Count == 0)
                {
                    Log("PANICO de grupo: no existe el grupo '" + grupo + "' — no hago nada.");
                    return;
                }
                Log("🛑 PANICO DE GRUPO '" + grupo + "' con otra guardia en marcha — la AMPLIO a su familia (" + fam[0].Master + ").");
                // Los grupos de la familia también se pausan y se desenganchan.
                PausarGrupos(fam);
                // El desenganche es idempotente.
                DesengancharFamilia(fam[0].Master);
                cuentasAmpliar = CuentasDeGrupos(fam);
            }

            // Ampliar SOLO si el panico sigue vivo de verdad (comprobado bajo el lock).
            List<Account> nuevas = new List<Account>();
            bool todaviaEnCurso;
            // The scope is widened only while the same panic is still running. Accounts already
            // covered are not added to nuevas, so they are not hit twice.
            lock (panicoLock)
            {
                todaviaEnCurso = panicoEnCurso;
                if (todaviaEnCurso)
                {
                    if (grupo == null)
                        panicoTotal = true;
                    else
                        foreach (JRGrupoEf gf in JRGrupos.Familia(config, grupo))
                            if (! panicoGrupos.Contains(gf.Nombre))
                                panicoGrupos.Add(gf.Nombre);
                    foreach (Account a in cuentasAmpliar)
                    {
                        panicoNombres.Add(a.Name);
                        if (! panicoCuentas.Contains(a))
                        {
                            panicoCuentas.Add(a);
                            nuevas.Add(a);
                        }
                    }
                }
            }
            // The previous panic ended after this call saw it running. PanicoInterno now goes
            // through the barrier again as a fresh panic.
            if (! todaviaEnCurso)
            {
                // La guardia anterior terminó entre la barrera y el lock: arranca un panico nuevo.
                Log("PANICO: la guardia anterior acababa de terminar — arranco un panico nuevo.");
                PanicoInterno(grupo);
                return;
            }
            if (nuevas.Count > 0)
            {
                Log("PANICO ampliado a: " + String.Join(", ", nuevas.Select(a => a.Name)));
                // A verifying instance only widens what it watches. It never flattens.
                if (panicoSoyAplanador)
                    GolpeInicial(nuevas);
            }
            if (OnStateChanged != null) OnStateChanged();
        }

        // ¿Es un cierre a mercado (el de "Cerrar"/"Close" de la plataforma o el de un Flatten)?
        // Misma prueba que la deteccion de CLOSE_POSITION de CreateSlaveOrders.
        internal static bool EsOrdenDeCierre(Order o)
        {
            return o != null && o.OrderEntry == OrderEntry.Manual
                && o.OrderType == OrderType.Market
                && String.IsNullOrEmpty(o.Oco)
                && (o.Name == "Cerrar" || o.Name == "Close" || o.Name == "Close position");
        }

        // ¿La posicion abierta de la cuenta sigue BAJANDO entre pasadas? Se compara la qty
        // abierta con la de la pasada anterior (qtyPasadaGuardia): si baja, el cierre esta
        // llenando y no se encola otro. Si deja de bajar, se sigue esperando hasta
        // ESPERA_ESTANCADO_SEG desde la ultima bajada (cicloCierre); pasado eso, estancada:
        // se puede volver a aplanar. Si sube (re-entrada), no es un cierre: se suelta el ciclo.
        private bool HayProgresoDeCierre(Account acc, List<Position> posiciones)
        {
            return HayProgresoDeCierre(qtyPasadaGuardia, cicloCierre, acc, posiciones, Log);
        }

        // El de Bots lo usa con sus propias marcas.
        internal static bool HayProgresoDeCierre(Dictionary<string, int> qtyPasadaGuardia, Dictionary<string, object[]> cicloCierre,
            Account acc, List<Position> posiciones, Action<string> log)
        {
            int qty = posiciones.Where(p => p != null && p.MarketPosition != MarketPosition.Flat)
                .Sum(p => Math.Abs(p.Quantity));
            int previa;
            bool habia;
            lock (qtyPasadaGuardia)
            {
                habia = qtyPasadaGuardia.TryGetValue(acc.Name, out previa);
                qtyPasadaGuardia[acc.Name] = qty;
            }
            lock (cicloCierre)
            {
                if (qty == 0 || (habia && qty > previa))
                {
                    cicloCierre.Remove(acc.Name);
                    return false;
                }
                if (habia && qty < previa)
                {
                    // Ultima bajada: hora y qty que quedaba.
                    cicloCierre[acc.Name] = new object[] { DateTime.Now, qty };
                    return true;
                }
                object[] ciclo;
                if (! cicloCierre.TryGetValue(acc.Name, out ciclo))
                    return false;
                if ((DateTime.Now - (DateTime)ciclo[0]).TotalSeconds < ESPERA_ESTANCADO_SEG)
                    return true;
                cicloCierre.Remove(acc.Name);
                log("PANICO " + acc.Name + ": posicion ESTANCADA en " + qty + " (" + ESPERA_ESTANCADO_SEG + " s sin bajar) — vuelvo a aplanar.");
                return false;
            }
        }

        // Freno por cuenta: como mucho un Flatten cada 5 s por cuenta (golpe inicial y guardia
        // comparten la marca), para no encolar dos cierres sobre la misma posicion.
        private bool PuedoAplanar(string cuenta)
        {
            return PuedoAplanar(ultimoFlattenCuenta, cuenta);
        }

        internal static bool PuedoAplanar(Dictionary<string, DateTime> ultimoFlattenCuenta, string cuenta)
        {
            lock (ultimoFlattenCuenta)
            {
                DateTime prev;
                if (ultimoFlattenCuenta.TryGetValue(cuenta ?? "", out prev) && (DateTime.Now - prev).TotalSeconds < 5)
                    return false;
                ultimoFlattenCuenta[cuenta ?? ""] = DateTime.Now;
                return true;
            }
        }

        // Flatten POR INSTRUMENTO, uno cada vez, en el orden de OrdenParaCierre (MNQ al final).
        // Un fallo en un instrumento no frena los demas.
        private void AplanarPorInstrumento(Account acc, List<Instrument> insts, string etiqueta)
        {
            AplanarPorInstrumento(acc, insts, etiqueta, Log);
        }

        internal static void AplanarPorInstrumento(Account acc, List<Instrument> insts, string etiqueta, Action<string> log)
        {
            foreach (Instrument i in OrdenParaCierre(insts))
            {
                try
                {
                    acc.Flatten(new[] { i });
                    log("PANICO " + acc.Name + ": Flatten " + i.FullName + (String.IsNullOrEmpty(etiqueta) ? "" : " " + etiqueta));
                }
                catch (Exception ex) { log("PANICO " + acc.Name + ": Flatten " + i?.FullName + " FAIL " + etiqueta + " — " + ex.Message); }
            }
        }

        // ¿Otro replicador tiene un panico EN CURSO? Su candado guardian-panico.lock existe,
        // lleva el nombre de OTRA clase y es fresco: el aplanador lo renueva en cada pasada y
        // pasados 120 s sin renovar se da por huerfano.
        private bool HayPanicoActivoEnOtroReplicador()
        {
            return HayPanicoActivoEnOtroReplicador(GetType().Name);
        }

        internal static bool HayPanicoActivoEnOtroReplicador(string miClase)
        {
            try
            {
                string lockFile = Path.Combine(Globals.UserDataDir, "guardian-panico.lock");
                if (! File.Exists(lockFile))
                    return false;
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(lockFile)).TotalSeconds > 120)
                    return false;
                return File.ReadAllText(lockFile).Trim() != miClase;
            }
            catch { return false; }
        }
        #endregion
    }
}
