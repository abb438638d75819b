/*
 * Handles two emergency paths for the replicator add-on: reversing an entry that got past the
 * no-ATM gatekeeper, and a panic that flattens accounts. DeshacerLeakPortero sends an opposite
 * market order for the filled quantity, cancels the brackets of an ATM when the entry was that
 * ATM's first order, and schedules DesactivarEstrategiaDe for strategy orders. Panico and
 * PanicoGrupo feed PanicoInterno, which sets the shared panic flags and lists under panicoLock,
 * gathers the target accounts, and turns replication off or pauses the group's family. A lock file
 * in the user data folder then picks which replicator flattens. That one runs GolpeInicial; both
 * start the guard. A new request during a running group panic goes to AmpliarPanico, which widens
 * the same panic instead of starting another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicatorBots : AddOnBase
    {
        /// <summary>Deshace la entrada que se colo por el portero sin-ATMs: la invierte a mercado en su cuenta.
        /// Si era la primera orden de un ATM, cancela tambien los brackets de ese ATM; si venia de una estrategia,
        /// la desactiva poco despues.</summary>
        private void DeshacerLeakPortero(Order ord)
        {
            try
            {
                // The owner object counts as an ATM only when its runtime type name contains
                // "Atm", in any case. Owners are later compared with ==, which on object is
                // reference identity.
                object dueno = DuenoAtm(ord);
                bool primeraDelAtm = false;
                if (dueno != null && dueno.GetType().Name.IndexOf("Atm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        Collection<Order> ordenes = ord.Account.Orders;
                        // The entry is the ATM's first order only when no other order in the
                        // account has a lower Id and the same owner. Example: the entry has Id 105
                        // and the same owner already placed 102, so hayAnteriores is true and the
                        // entry is treated as a scale-in.
                        bool hayAnteriores = ordenes != null
                            && ordenes.ToArray().Any(o => o != null && o.Id < ord.Id && DuenoAtm(o) == dueno);
                        primeraDelAtm = !hayAnteriores;
                    }
                    catch
                    {
                        // If the account's orders can't be read, the entry is treated as a
                        // scale-in, so no brackets are cancelled and the warning below is logged
                        // instead.
                        primeraDelAtm = false;
                    }
                    if (!primeraDelAtm)
                        Log("⚠\uFE0F UNDO en " + ord.Account.Name + ": la entrada deshecha era un scale-in de un ATM ya abierto; sus brackets pueden cubrir mas que la posicion. Revisa stop/objetivo.");
                }

                if (primeraDelAtm)
                {
                    // Records this ATM owner with the local time as undone; the write is made
                    // under the dictionary's own lock.
                    lock (atmsDeshechos)
                    {
                        atmsDeshechos[dueno] = DateTime.Now;
                    }
                    try
                    {
                        Collection<Order> ordenes = ord.Account.Orders;
                        // Brackets are the other orders of the same owner that are still Working,
                        // Accepted or TriggerPending; the entry itself is excluded by Id.
                        Order[] brackets = ordenes == null
                            ? null
                            : ordenes.ToArray().Where(o => o != null && o.Id != ord.Id && DuenoAtm(o) == dueno
                                && (o.OrderState == OrderState.Working || o.OrderState == OrderState.Accepted || o.OrderState == OrderState.TriggerPending)).ToArray();
                        if (brackets != null && brackets.Length != 0)
                        {
                            ord.Account.Cancel(brackets);
                            Log(string.Format("⛔ UNDO: cancelo {0} bracket(s) del ATM de la entrada deshecha en {1} (sobrarian y podrian girar la posicion)", brackets.Length, ord.Account.Name));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("UNDO brackets FAIL: " + ex.Message);
                    }
                }

                // Buy and BuyToCover are reversed with Sell, and every other action with
                // BuyToCover. The size is ord.Filled, so an order with 3 of 5 contracts filled is
                // undone with a market order for 3.
                OrderAction accion = ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover
                    ? OrderAction.Sell
                    : OrderAction.BuyToCover;
                Order undo = ord.Account.CreateOrder(ord.Instrument, accion, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                    ord.Filled, 0d, 0d, string.Empty, TAG_PREFIX + "PORTERO_UNDO", NinjaTrader.Core.Globals.MaxDate, null);
                ord.Account.Submit(new[] { undo });
                Log(string.Format("🚫 PORTERO SIN-ATM: UNDO {0} {1} {2} en {3}", accion, ord.Filled, ord.Instrument?.MasterInstrument?.Name, ord.Account.Name));

                // Only Automated orders come from a strategy; manual entries, ATM ones included,
                // are reversed without touching any strategy.
                if (ord.OrderEntry == OrderEntry.Automated)
                {
                    // The delay gives the undo order time to reach the account before the strategy
                    // is stopped.
                    // Failures in the continuation are logged inside DesactivarEstrategiaDe, not
                    // raised here.
                    Task.Delay(1500).ContinueWith(_ => DesactivarEstrategiaDe(ord));
                }
            }
            catch (Exception ex)
            {
                Log("PORTERO UNDO FAIL: " + ex.Message);
            }
        }

        /// <summary>Busca la estrategia duena de la orden deshecha y la termina; si no la encuentra, avisa para desactivarla a mano.</summary>
        private void DesactivarEstrategiaDe(Order ord)
        {
            try
            {
                // The names are captured with "?" fallbacks so every message below can be built
                // even when the order has no name or account.
                string nombreOrden = ord.Name ?? "?";
                string nombreCuenta = ord.Account?.Name ?? "?";
                StrategyBase duena = null;
                try
                {
                    // The strategies collection is locked while it is walked. The first strategy
                    // that holds this order, either as the same object or by an equal OrderId, is
                    // taken as the owner.
                    lock (ord.Account.Strategies)
                    {
                        foreach (StrategyBase estrategia in ord.Account.Strategies)
                        {
                            if (estrategia == null)
                                continue;
                            bool esSuya = false;
                            try
                            {
                                // A strategy whose Orders throws is skipped silently, so one
                                // faulty strategy does not stop the search.
                                esSuya = estrategia.Orders != null
                                    && estrategia.Orders.Any(o => o != null && (o == ord || o.OrderId != null && o.OrderId == ord.OrderId));
                            }
                            catch
                            {
                            }
                            if (esSuya)
                            {
                                duena = estrategia;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("🛑 busqueda de estrategia duena: " + ex.Message);
                }

                // Without an owner, the trader is asked through the log and the central entry feed
                // to switch the strategy off by hand, and the method returns.
                if (duena == null)
                {
                    Log("🛑 UNDO de orden de estrategia '" + nombreOrden + "' en " + nombreCuenta + ": NO encuentro la estrategia duena. DESACTIVALA A MANO en NT8 (pestana Estrategias) o quedara con posicion fantasma.");
                    try
                    {
                        EmpujarEntradaCentral("🛑 [" + nombreOrden + "] " + nombreCuenta + ": entrada DESHECHA por el portero. No pude apagar la estrategia: desactivala a mano en NT8 o se quedara con una posicion fantasma.");
                    }
                    catch
                    {
                    }
                    return;
                }

                string nombre = duena.Name ?? duena.GetType().Name;
                try
                {
                    // SetState(Terminated) is queued on the RandomDispatcher, not run on this
                    // thread. The success message after it is written as soon as the call is
                    // queued, without waiting for it to run.
                    NinjaTrader.Core.Globals.RandomDispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            duena.SetState(State.Terminated);
                        }
                        catch (Exception ex)
                        {
                            Log("🛑 SetState Terminated '" + nombre + "': " + ex.Message);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Log("🛑 no pude terminar '" + nombre + "': " + ex.Message);
                }
                Log("🛑 ESTRATEGIA '" + nombre + "' DESACTIVADA en NT8 tras deshacer su entrada '" + nombreOrden + "' en " + nombreCuenta + " (evita posicion fantasma). Reactivala cuando la apruebes en el panel.");
                try
                {
                    EmpujarEntradaCentral("🛑 [" + nombreOrden + "] " + nombreCuenta + ": entrada deshecha y estrategia '" + nombre + "' DESACTIVADA en NT8 para que no se quede con posicion fantasma. Apruebala en el panel del Guardian Bots y reactivala en NT8.");
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                Log("🛑 DesactivarEstrategiaDe: " + ex.Message);
            }
        }

        #region panico

        /// <summary>
        /// Exposes whether the post-panic guard is running; it is set at the end of PanicoInterno.
        /// </summary>
        public bool IsGuardiaActiva
        {
            get { return guardiaActiva; }
        }

        /// <summary>
        /// Does nothing when the guard is already off. Otherwise it logs who ended it and clears
        /// the flag.
        /// </summary>
        public void TerminarGuardia(string origen)
        {
            if (!guardiaActiva)
                return;
            Log("GUARDIA: terminada por el trader (" + origen + ").");
            guardiaActiva = false;
        }

        /// <summary>
        /// A group panic is any running panic that is not total.
        /// </summary>
        public bool IsPanicoDeGrupo
        {
            get { return panicoEnCurso && !panicoTotal; }
        }

        /// <summary>
        /// Joins the group names under the panic lock, so the list can't change while it is read.
        /// </summary>
        public string PanicoGruposTexto
        {
            get
            {
                lock (panicoLock)
                {
                    return string.Join(", ", panicoGrupos);
                }
            }
        }

        /// <summary>
        /// During a total panic every group counts as in panic. A null name is looked up as the
        /// empty string.
        /// </summary>
        public bool GrupoEnPanico(string grupo)
        {
            lock (panicoLock)
            {
                return panicoEnCurso && (panicoTotal || panicoGrupos.Contains(grupo ?? ""));
            }
        }

        /// <summary>
        /// Accounts are matched by name through panicoNombres. Both flags are checked before the
        /// lock is taken, so a total panic answers without locking.
        /// </summary>
        private bool CuentaEnPanico(Account a)
        {
            if (!panicoEnCurso || a == null)
                return false;
            if (panicoTotal)
                return true;
            lock (panicoLock)
            {
                return panicoNombres.Contains(a.Name);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while the panic lists keep
        /// changing.
        /// </summary>
        private List<Account> CuentasPanicoSnapshot()
        {
            lock (panicoLock)
            {
                return panicoCuentas.ToList();
            }
        }

        /// <summary>
        /// True only during a group panic and only when the lock file holds this class's type name,
        /// which is what PanicoInterno writes on winning the file. A missing or unreadable file
        /// gives false.
        /// </summary>
        private bool LockEsDeMiPanicoDeGrupo()
        {
            if (!panicoEnCurso || panicoTotal)
                return false;
            try
            {
                string lockPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-panico.lock");
                return File.Exists(lockPath) && File.ReadAllText(lockPath).Trim() == GetType().Name;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Config group names are trimmed and compared case-insensitively with the given names;
        /// each match is set inactive, and the config is saved once at the end.
        /// </summary>
        private void PausarGrupos(IEnumerable<JRGrupoEf> grupos)
        {
            try
            {
                ReplicatorConfig cfg = config;
                if (cfg == null || cfg.Grupos == null)
                    return;
                var nombres = new HashSet<string>(grupos.Select(g => g.Nombre), StringComparer.OrdinalIgnoreCase);
                foreach (GrupoCfg grupoCfg in cfg.Grupos)
                {
                    if (grupoCfg == null)
                        continue;
                    if (nombres.Contains((grupoCfg.Nombre ?? "").Trim()))
                        grupoCfg.Activo = false;
                }
                SaveConfig();
            }
            catch (Exception ex)
            {
                Log("PANICO grupo: no pude guardar el grupo en pausa (" + ex.Message + ")");
            }
        }

        public void Panico()
        {
            PanicoInterno(null);
        }

        /// <summary>
        /// Without configured groups, or with a blank name, the request becomes a total panic.
        /// </summary>
        public void PanicoGrupo(string grupo)
        {
            if (!JRGrupos.HayGrupos(config) || string.IsNullOrWhiteSpace(grupo))
            {
                Panico();
                return;
            }
            PanicoInterno(grupo.Trim());
        }

        private void PanicoInterno(string grupo)
        {
            // Under the lock: a running total panic ignores the call, and a running group panic is
            // widened. Otherwise a fresh panic starts, total when grupo is null, with all three
            // panic lists emptied.
            bool ampliar = false;
            lock (panicoLock)
            {
                if (panicoEnCurso)
                {
                    if (panicoTotal)
                    {
                        Log("PANICO ya en curso — ignorado");
                        return;
                    }
                    ampliar = true;
                }
                else
                {
                    panicoEnCurso = true;
                    panicoTotal = grupo == null;
                    panicoCuentas.Clear();
                    panicoNombres.Clear();
                    panicoGrupos.Clear();
                }
            }
            if (ampliar)
            {
                AmpliarPanico(grupo);
                return;
            }

            // The close-cycle and guard-pass records are cleared so the new guard starts with no
            // memory of an earlier panic.
            lock (cicloCierre)
            {
                cicloCierre.Clear();
            }
            lock (qtyPasadaGuardia)
            {
                qtyPasadaGuardia.Clear();
            }

            List<Account> cuentas = new List<Account>();
            if (grupo == null)
            {
                Log("================================================================");
                Log("🛑 PANICO PULSADO — replicacion OFF + aplanar TODAS las cuentas");
                Log("================================================================");
                try
                {
                    // Replication is switched off in the saved config, so it stays off after a
                    // reload. A save failure is logged and the panic goes on.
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
                // Master and slave accounts are gathered under lockObj and deduplicated by
                // reference.
                lock (lockObj)
                {
                    foreach (Account master in masterAccounts)
                    {
                        if (!cuentas.Contains(master))
                            cuentas.Add(master);
                    }
                    foreach (SlaveBinding binding in slaveBindings)
                    {
                        if (!cuentas.Contains(binding.Account))
                            cuentas.Add(binding.Account);
                    }
                }
                // The master is unwired before the group accounts are added, and listeners are
                // told that state changed.
                UnwireMaster();
                OnStateChanged?.Invoke();
                if (config != null)
                {
                    foreach (Account cuentaGrupo in CuentasDeGrupos(JRGrupos.Efectivos(config)))
                    {
                        if (!cuentas.Contains(cuentaGrupo))
                            cuentas.Add(cuentaGrupo);
                    }
                }
            }
            else
            {
                // An unknown group clears both flags again and leaves, so no panic stays marked as
                // running.
                List<JRGrupoEf> familia = JRGrupos.Familia(config, grupo);
                if (familia.Count == 0)
                {
                    Log("PANICO de grupo: no existe el grupo '" + grupo + "' — no hago nada.");
                    lock (panicoLock)
                    {
                        panicoEnCurso = false;
                        panicoTotal = false;
                    }
                    return;
                }
                Log("================================================================");
                Log("🛑 PANICO DE GRUPO '" + grupo + "' — familia de la maestra " + familia[0].Master + ": grupos [" + string.Join(", ", familia.Select(g => g.Nombre)) + "] PAUSADOS + aplanar SUS cuentas. Los demas grupos siguen.");
                Log("================================================================");
                // Only the family is touched: its groups are paused, the family's master is
                // unhooked and the account list becomes that family's accounts.
                PausarGrupos(familia);
                DesengancharFamilia(familia[0].Master);
                cuentas = CuentasDeGrupos(familia);
                lock (panicoLock)
                {
                    foreach (JRGrupoEf g in familia)
                    {
                        if (!panicoGrupos.Contains(g.Nombre))
                            panicoGrupos.Add(g.Nombre);
                    }
                }
                OnStateChanged?.Invoke();
            }

            // With nothing to flatten, the flags are cleared so a later panic can start from
            // scratch.
            if (cuentas.Count == 0)
            {
                Log("PANICO: sin cuentas que aplanar (config vacia)");
                lock (panicoLock)
                {
                    panicoEnCurso = false;
                    panicoTotal = false;
                }
                return;
            }

            // Registers the accounts for CuentaEnPanico and CuentasPanicoSnapshot before any
            // flattening starts.
            lock (panicoLock)
            {
                foreach (Account cuenta in cuentas)
                {
                    if (!panicoCuentas.Contains(cuenta))
                        panicoCuentas.Add(cuenta);
                    panicoNombres.Add(cuenta.Name);
                }
            }
            Log("PANICO sobre: " + string.Join(", ", cuentas.Select(a => a.Name)));

            // solo un replicador aplana: el que crea el archivo de candado; el otro vigila
            bool soyAplanador = true;
            // If building the path or any other step here throws, soyAplanador keeps its true
            // value, so this instance flattens.
            try
            {
                // A lock file older than 120 seconds is deleted first, so a file left by an
                // earlier panic can't block this one. Example: a file written 180 seconds ago
                // gives 180 > 120, so it is removed.
                string lockPath = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-panico.lock");
                try
                {
                    if (File.Exists(lockPath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath)).TotalSeconds > 120d)
                        File.Delete(lockPath);
                }
                catch
                {
                }
                try
                {
                    // CreateNew throws IOException when the file already exists, so only the first
                    // instance to create it writes its type name and becomes the flattener.
                    using (FileStream fs = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write))
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        writer.Write(GetType().Name);
                    }
                    soyAplanador = true;
                }
                catch (IOException)
                {
                    try
                    {
                        // When the file exists, this instance still flattens if the file holds its
                        // own type name. On a read failure it only verifies.
                        soyAplanador = File.ReadAllText(lockPath).Trim() == GetType().Name;
                    }
                    catch
                    {
                        soyAplanador = false;
                    }
                }
            }
            catch
            {
            }
            if (!soyAplanador)
                Log("PANICO en modo VERIFICAR: el otro replicador aplana; yo vigilo y confirmo.");
            // The role is kept for AmpliarPanico, which hits newly added accounts only when this
            // instance is the flattener.
            panicoSoyAplanador = soyAplanador;
            if (soyAplanador)
                GolpeInicial(cuentas);
            // The guard is started in both roles; the role is passed so it can act or only verify.
            guardiaActiva = true;
            OnStateChanged?.Invoke();
            ArrancarGuardia(soyAplanador);
        }

        /// <summary>Primer golpe del panico: por cada cuenta, en paralelo, cancela lo vivo y aplana instrumento a instrumento (hasta 20 reintentos).</summary>
        private void GolpeInicial(List<Account> cuentasGolpe)
        {
            // Each account gets its own thread-pool item, so accounts are hit in parallel. acc is
            // a per-iteration copy for the lambda.
            foreach (Account cuenta in cuentasGolpe)
            {
                Account acc = cuenta;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // At most 20 passes. A pass that reads the orders and positions without
                    // throwing ends the loop through the break below, whether or not it flattened
                    // anything.
                    for (int intento = 0; intento < 20; intento++)
                    {
                        try
                        {
                            List<Order> ordenes;
                            try
                            {
                                Collection<Order> vivas = acc.Orders;
                                ordenes = (vivas == null ? null : vivas.ToList()) ?? new List<Order>();
                            }
                            catch (InvalidOperationException)
                            {
                                // A failed snapshot of the orders, or below of the positions,
                                // waits 150 ms and uses up one attempt.
                                Thread.Sleep(150);
                                continue;
                            }

                            // Every active order is cancelled except market orders that
                            // EsOrdenDeCierre marks as closing, so a close already sent is not
                            // pulled back.
                            List<Order> aCancelar = ordenes.Where(o => o != null && IsActiveState(o.OrderState)
                                && (o.OrderType != OrderType.Market || !EsOrdenDeCierre(o))).ToList();
                            if (aCancelar.Count > 0)
                            {
                                Log(string.Format("PANICO {0}: cancelo {1} orden(es) viva(s) [golpe]", acc.Name, aCancelar.Count));
                                try
                                {
                                    acc.Cancel(aCancelar);
                                }
                                catch
                                {
                                }
                            }

                            // A closing market order still active means a flatten is already under
                            // way, and no second one is sent.
                            bool cierreEnVuelo = ordenes.Any(o => o != null && IsActiveState(o.OrderState)
                                && o.OrderType == OrderType.Market && EsOrdenDeCierre(o));

                            List<Position> posiciones;
                            try
                            {
                                Collection<Position> pos = acc.Positions;
                                posiciones = (pos == null ? null : pos.ToList()) ?? new List<Position>();
                            }
                            catch (InvalidOperationException)
                            {
                                Thread.Sleep(150);
                                continue;
                            }

                            // Non-flat positions are reduced to one instrument per FullName, so
                            // two positions in the same contract give one flatten.
                            List<Instrument> instrumentos = posiciones
                                .Where(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null)
                                .GroupBy(p => p.Instrument.FullName)
                                .Select(g => g.First().Instrument)
                                .ToList();

                            // Flattening needs open instruments, no close in flight, no close
                            // progress seen by HayProgresoDeCierre, and PuedoAplanar agreeing for
                            // this account. If any of these fails, the pass ends without
                            // flattening.
                            if (instrumentos.Count > 0 && !cierreEnVuelo && !HayProgresoDeCierre(acc, posiciones) && PuedoAplanar(acc.Name))
                            {
                                foreach (Position p in posiciones.Where(p => p != null && p.MarketPosition != MarketPosition.Flat))
                                    Log(string.Format("PANICO {0}: aplano {1} {2} {3} [golpe]", acc.Name, p.MarketPosition, Math.Abs(p.Quantity), p.Instrument?.MasterInstrument?.Name));
                                // The log shows the order that OrdenParaCierre gives the
                                // instruments in.
                                Log(string.Format("PANICO {0}: Flatten [golpe] instrumento a instrumento ({1}), MNQ al final si aplica: {2}", acc.Name, instrumentos.Count, string.Join(", ", OrdenParaCierre(instrumentos).Select(i => i.FullName))));
                                AplanarPorInstrumento(acc, instrumentos, "[golpe]");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Other errors wait 100 ms and retry. Only the 20th failure is logged,
                            // and the guard goes on after that.
                            if (intento == 19)
                                Log("PANICO " + acc.Name + ": golpe inicial agotó 20 reintentos sin exito — " + ex.Message + " (la guardia lo sigue intentando)");
                            Thread.Sleep(100);
                            continue;
                        }
                        break;
                    }
                });
            }
        }

        /// <summary>Amplia un panico de grupo en marcha: a todas las cuentas (global) o a la familia de otro grupo.</summary>
        private void AmpliarPanico(string grupo)
        {
            // A global widening repeats the total start: replication is saved as off, masters,
            // slaves and group accounts are gathered, and the master is unwired.
            List<Account> cuentas = new List<Account>();
            if (grupo == null)
            {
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
                    foreach (Account master in masterAccounts)
                    {
                        if (!cuentas.Contains(master))
                            cuentas.Add(master);
                    }
                    foreach (SlaveBinding binding in slaveBindings)
                    {
                        if (!cuentas.Contains(binding.Account))
                            cuentas.Add(binding.Account);
                    }
                }
                UnwireMaster();
                if (config != null)
                {
                    foreach (Account cuentaGrupo in CuentasDeGrupos(JRGrupos.Efectivos(config)))
                    {
                        if (!cuentas.Contains(cuentaGrupo))
                            cuentas.Add(cuentaGrupo);
                    }
                }
            }
            else
            {
                // An unknown group returns without changing the running panic.
                List<JRGrupoEf> familia = JRGrupos.Familia(config, grupo);
                if (familia.Count == 0)
                {
                    Log("PANICO de grupo: no existe el grupo '" + grupo + "' — no hago nada.");
                    return;
                }
                Log("🛑 PANICO DE GRUPO '" + grupo + "' con otra guardia en marcha — la AMPLIO a su familia (" + familia[0].Master + ").");
                PausarGrupos(familia);
                DesengancharFamilia(familia[0].Master);
                cuentas = CuentasDeGrupos(familia);
            }

            List<Account> nuevas = new List<Account>();
            bool sigueEnCurso;
            // The running flag is read again under the lock, since the guard may have ended after
            // PanicoInterno released it.
            lock (panicoLock)
            {
                sigueEnCurso = panicoEnCurso;
                if (sigueEnCurso)
                {
                    if (grupo == null)
                    {
                        panicoTotal = true;
                    }
                    else
                    {
                        // The family is looked up again so its group names join panicoGrupos under
                        // the lock.
                        foreach (JRGrupoEf g in JRGrupos.Familia(config, grupo))
                        {
                            if (!panicoGrupos.Contains(g.Nombre))
                                panicoGrupos.Add(g.Nombre);
                        }
                    }
                    // Only accounts not already in the panic go into nuevas, so accounts already
                    // being flattened are not hit again.
                    foreach (Account cuenta in cuentas)
                    {
                        panicoNombres.Add(cuenta.Name);
                        if (!panicoCuentas.Contains(cuenta))
                        {
                            panicoCuentas.Add(cuenta);
                            nuevas.Add(cuenta);
                        }
                    }
                }
            }
            // If the earlier panic ended in between, a full new panic is started for the same
            // request.
            if (!sigueEnCurso)
            {
                Log("PANICO: la guardia anterior acababa de terminar — arranco un panico nuevo.");
                PanicoInterno(grupo);
                return;
            }
            if (nuevas.Count > 0)
            {
                Log("PANICO ampliado a: " + string.Join(", ", nuevas.Select(a => a.Name)));
                // Only the flattener hits the new accounts; a verifier leaves them to the running
                // guard.
                if (panicoSoyAplanador)
                    GolpeInicial(nuevas);
            }
            OnStateChanged?.Invoke();
        }

        #endregion panico
    }
}
