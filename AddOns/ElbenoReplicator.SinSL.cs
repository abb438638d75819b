using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        // Vigila posiciones abiertas SIN stop de protección:
        //  · avisa por el log (y bip) si lleva > 8 s (3 s con ATM parcial) y pregunta al trader
        //  · con SlEmergenciaTicks > 0 planta un SL de emergencia sobre los contratos desnudos
        // Un bracket suelto (OCO stop/objetivo sin su executor) haría girar una posición inversa.
        private void VigilarSinSL()
        {
            // LOCK en todo el cuerpo: PosicionSinConfirmar y estos diccionarios también se usan desde CerrarInstrumentoTodas
            lock (lockSinSl) { try {
            var cfg = config;
            if (cfg == null) return;
            // During a full-scope panic every order belongs to the panic, including guards and
            // orphans, so this sweep makes no changes.
            if (panicoEnCurso && panicoTotal) return; // ALCANCE TOTAL: todo suyo, también los golpes/huérfanos sobre huérfanas
            if (HayPanicoActivoEnOtroReplicador() && !LockEsDeMiPanicoDeGrupo()) return; // el pánico de otro replicador es dueño del cierre
            List<Account> cuentasVigiladas = CuentasVigiladas();
            // claves de pregunta con posición viva en alguna cuenta: al quedar plana se borra la pregunta y, si reabre, vuelve a preguntar
            var clavesPregVivas = new HashSet<string>();
            foreach (Account acc in cuentasVigiladas)
            {
                // An account in panic is skipped entirely, including the orphan cancels below.
                if (CuentaEnPanico(acc)) continue; // PÁNICO: el cierre es nuestro; no actuar sobre su estado intermedio
                List<Position> posicionesHoy; List<Order> ordenesHoy;
                // A failure while taking the snapshot skips only this account for this pass.
                try { posicionesHoy = acc.Positions?.ToList() ?? new List<Position>(); ordenesHoy = acc.Orders?.ToList() ?? new List<Order>(); }
                catch { continue; }
                List<Order> ordenesVivas = ordenesHoy.Where(o => o != null && IsActiveState(o.OrderState)).ToList();
                RegistrarPosYFills(acc, posicionesHoy, ordenesHoy); // re-sync de contadores por lo que NT ya reporta
                // Limpiar SL de emergencia huérfanos (la posición que protegían ya no existe) — si no, al reabrir se dispararían solos contra posiciones
                foreach (Order g in ordenesVivas.Where(o => (o.Name ?? "").StartsWith(TAG_PREFIX + "SLGUARD_")))
                {
                    string instrG = g.Instrument?.MasterInstrument?.Name;
                    // Matching is by master instrument name, so a guard on one contract month
                    // stays alive while any contract of the same master is open on the side it
                    // protects and at least as large as what it still has to fill. A guard left
                    // larger than a reduced position, or on the wrong side after a reversal, is
                    // cancelled too: filled, it would open a position the other way.
                    if (!posicionesHoy.Any(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument?.MasterInstrument?.Name == instrG
                        && (p.MarketPosition == MarketPosition.Long) == (g.OrderAction == OrderAction.Sell)
                        && Math.Abs(p.Quantity) >= g.Quantity - g.Filled))
                    {
                        Log("SIN-SL " + acc.Name + ": cancelo SL de emergencia huerfano (" + instrG + ")");
                        try { acc.Cancel(new[] { g }); } catch { }
                    }
                }
                // Brackets huérfanos (OCO: stop/objetivo sin su executor): si llevan 3 s sin posición en su instrumento se cancelan
                // (la broker puede confirmar el fill antes que el update de posición; disparados habrían abierto posición inversa).
                foreach (Order o in ordenesVivas.Where(o => !string.IsNullOrEmpty(o.Oco) && !((o.Name ?? "").StartsWith(TAG_PREFIX + "SLGUARD_"))))
                {
                    string instrB = o.Instrument?.MasterInstrument?.Name;
                    // This check also ignores direction: any open position on the instrument keeps
                    // the bracket alive.
                    bool hayPos = posicionesHoy.Any(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument?.MasterInstrument?.Name == instrB);
                    // The key uses the order Id, so each bracket leg is timed separately, and per
                    // account.
                    string claveB = acc.Name + "|" + o.Id.ToString();
                    // Once a position appears, the timer is reset. A bracket that loses its
                    // position again starts a fresh 3 s wait.
                    if (hayPos) { bracketHuerfanoDesde.Remove(claveB); continue; }
                    DateTime t;
                    // The first sighting only starts the clock. The cancel comes on a later pass,
                    // once 3 s have gone by and the bracket still has no position.
                    if (!bracketHuerfanoDesde.TryGetValue(claveB, out t)) { bracketHuerfanoDesde[claveB] = DateTime.Now; continue; }
                    if ((DateTime.Now - t).TotalSeconds < 3) continue;
                    bracketHuerfanoDesde.Remove(claveB);
                    Log(string.Format("HUERFANO {0}: cancelo '{1}' {2} OCO={3} sin posicion en {4} (habria abierto posicion inversa)", acc.Name, o.Name, o.OrderType, o.Oco, instrB));
                    try { acc.Cancel(new[] { o }); } catch (Exception ex) { Log("HUERFANO cancel FAIL " + o.Name + ": " + ex.Message); }
                }

                foreach (Position p in posicionesHoy.Where(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null))
                {
                    string instr = p.Instrument.MasterInstrument?.Name ?? "?";
                    // filtro de instrumentos: si config.Instrumentos no los limita (null) -> todos; si no -> solo esos
                    HashSet<string> filtroInstr = ParseInstrumentos(cfg?.Instrumentos);
                    if (filtroInstr != null && !filtroInstr.Contains(instr)) continue;
                    string key = acc.Name + "|" + instr;
                    bool esLong = p.MarketPosition == MarketPosition.Long;
                    // CERRADA SIN CONFIRMAR: NT sigue reportando la posicion pero ya se cerro en el broker —
                    // aviso informativo, cero SL, cero pregunta, cero re-cierre.
                    if (PosicionSinConfirmar(key, esLong ? Math.Abs(p.Quantity) : -Math.Abs(p.Quantity)))
                    {
                        sinSlDesde.Remove(key);
                        // Add returns false once the key is present, so the message is logged once
                        // per stretch instead of on every pass. The Remove below re-arms it when the
                        // state ends.
                        if (avisadoSinConfirmar.Add(key))
                            Log(string.Format("⏳ SIN-SL {0}: {1} {2} {3} ya se cerro en el broker pero NinjaTrader aun no lo confirma — no aviso, no planto stop y no cierro (evita darle la vuelta).", acc.Name, p.MarketPosition, Math.Abs(p.Quantity), instr));
                        continue;
                    }
                    avisadoSinConfirmar.Remove(key);
                    // ATM INCOMPLETO: los stops del ATM que existen cubren menos contratos
                    // que la posicion -> hay contratos a la intemperie. AVISAMOS, con throttle 30 s.
                    int cubiertos = ordenesVivas.Where(o => (o.OrderType == OrderType.StopMarket
                        || o.OrderType == OrderType.StopLimit)
                        && o.Instrument?.MasterInstrument?.Name == instr
                        && (esLong ? (o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort)
                                   : (o.OrderAction == OrderAction.Buy  || o.OrderAction == OrderAction.BuyToCover))
                        ).Sum(o => Math.Max(0, o.Quantity - o.Filled));
                    // Equality counts as fully covered. Extra stop quantity beyond the position is
                    // not flagged here.
                    bool atmCubreTodo = cubiertos >= Math.Abs(p.Quantity);
                    if (cubiertos > 0 && !atmCubreTodo && (DateTime.Now - ultimoAvisoStopCorto).TotalSeconds > 30)
                    {
                        ultimoAvisoStopCorto = DateTime.Now;
                        int desnudos = Math.Abs(p.Quantity) - cubiertos;
                        Log(string.Format("⚠️ SIN-SL ATM INCOMPLETO {0} {1}: el ATM cubre {2} de {3} — {4} contratos SIN proteger. Amplia el ATM a toda la posicion o pon stop.",
                            acc.Name, instr, cubiertos, Math.Abs(p.Quantity), desnudos));
                        try { Console.Beep(1800, 250); Console.Beep(1400, 250); } catch { }
                    }
                    // Full coverage also clears the replant timer, so if the position becomes
                    // uncovered again an emergency stop can go in at once.
                    if (atmCubreTodo) { sinSlDesde.Remove(key); slGuardPlantadoEn.Remove(key); continue; }
                    // The first pass without a stop only records the time. Warnings and the stop
                    // begin on later passes.
                    if (!sinSlDesde.ContainsKey(key)) { sinSlDesde[key] = DateTime.Now; continue; }
                    // ATM parcial (cubiertos>0, no cubre todo): la PREGUNTA es rápida (3 s) — el trader ve el
                    // diálogo enseguida y puede ampliar el ATM a toda la posición. Sin ATM ninguno (cubiertos==0): 8 s.
                    int waitSl = cubiertos > 0 ? 3 : GRACIA_SIN_SL_SEG;
                    if ((DateTime.Now - sinSlDesde[key]).TotalSeconds < waitSl)
                        continue;
                    string clavePreg = ClavePreguntaSinSl(cfg, acc.Name, instr);
                    // Dialogo cerrado a mano (X/Escape): durante GRACIA_SIN_SL_SEG no se vuelve a
                    // preguntar por esa clave; pasada la calma, la marca se borra.
                    DateTime tCalma;
                    bool enCalma = sinSlEnCalma.TryGetValue(clavePreg, out tCalma) && (DateTime.Now - tCalma).TotalSeconds < GRACIA_SIN_SL_SEG;
                    if (!enCalma) sinSlEnCalma.Remove(clavePreg);
                    // Only one dialog per question key can be open. In group mode the key is
                    // shared by a whole family, and without groups by every account, so one
                    // account's dialog suppresses the others.
                    if (!enCalma && !sinSlPreguntado.Contains(clavePreg))
                    {
                        sinSlPreguntado.Add(clavePreg);
                        string instrCap = instr, accCap = acc.Name, claveCap = clavePreg;
                        int qtyCap = Math.Abs(p.Quantity); string dirCap = esLong ? "LONG" : "SHORT";
                        // The dialog is built on a dispatcher thread, outside this lock. The
                        // values are copied into locals first so the lambda does not read the
                        // loop's changing state.
                        try { NinjaTrader.Core.Globals.RandomDispatcher.BeginInvoke(new Action(() => PreguntarSinSl(accCap, dirCap, qtyCap, instrCap, claveCap))); }
                        catch (Exception ex) { Log("SIN-SL dialogo ERROR: " + ex.Message); }
                    }
                    // This timestamp is shared by every account and instrument, so at most one
                    // alert fires every 15 s across all of them.
                    if ((DateTime.Now - ultimaAlertaSinSl).TotalSeconds >= 15)
                    {
                        ultimaAlertaSinSl = DateTime.Now;
                        Log(string.Format("⚠️ SIN-SL: {0} {1} {2} {3} lleva {4}+ s SIN stop de proteccion. ¡Ponle SL o cierra!",
                            acc.Name, p.MarketPosition, Math.Abs(p.Quantity), instr, GRACIA_SIN_SL_SEG));
                        try { Console.Beep(1600, 300); Console.Beep(1600, 300); } catch { }
                    }
                    // SL de EMERGENCIA: cubre SOLO los contratos pelados (cantidad − cubiertos) a SlEmergenciaTicks
                    // del precio medio — así no duplica ni se suma a un ATM medio puesto.
                    if (cfg.SlEmergenciaTicks > 0)
                    {
                        // no replantar antes de 15 s desde el último plantado
                        DateTime _slg; if (slGuardPlantadoEn.TryGetValue(key, out _slg)) { if ((DateTime.Now - _slg).TotalSeconds < 15) continue; }
                        // The timestamp is stored before the submit, so a failed submit still
                        // waits 15 s before the next attempt instead of retrying on every pass.
                        slGuardPlantadoEn[key] = DateTime.Now;
                        try
                        {
                            double tick = p.Instrument.MasterInstrument.TickSize;
                            // The stop sits SlEmergenciaTicks away from the average price, on the
                            // losing side. Example: long at 4500.00, tick 0.25, 8 ticks gives
                            // 4498.00; a short would give 4502.00.
                            double px = esLong
                                ? p.AveragePrice - cfg.SlEmergenciaTicks * tick
                                : p.AveragePrice + cfg.SlEmergenciaTicks * tick;
                            // Rounding to the tick keeps a non-tick price, produced by the
                            // floating-point product, from being submitted.
                            px = p.Instrument.MasterInstrument.RoundToTickSize(px);
                            // The Max(1, …) floor only matters when every contract is already
                            // covered, but that case returned earlier through atmCubreTodo, so
                            // here the value is always quantity minus cubiertos. Example: a long
                            // of 5 with an ATM stop for 2 gives a stop of 3.
                            int stopQty = Math.Max(1, Math.Abs(p.Quantity) - cubiertos); // cubrir los pelados; si pelados<=0, nunca se usa (atmCubreTodo se devuelve antes)
                            Order sg = acc.CreateOrder(p.Instrument,
                                esLong ? OrderAction.Sell : OrderAction.BuyToCover,
                                OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Day,
                                stopQty, 0, px, string.Empty,
                                TAG_PREFIX + "SLGUARD_" + Math.Abs(key.GetHashCode()).ToString("X"),
                                NinjaTrader.Core.Globals.MaxDate, null);
                            acc.Submit(new[] { sg });
                            Log(string.Format("🛡️ SIN-SL {0}: PLANTO SL de emergencia StopMarket {1} {2} @ {3} (cubre los {4} desnudos; {5} ticks del medio {6})",
                                acc.Name, stopQty, instr, px, stopQty, cfg.SlEmergenciaTicks, p.AveragePrice));
                            // Clearing the timer makes the next pass restart the 3 or 8 s count
                            // before any new warning.
                            sinSlDesde.Remove(key); // ya llevas SL; el próximo aviso llega si la posición se desnuda
                        }
                        catch (Exception ex) { Log("SIN-SL " + acc.Name + " PLANTAR SL FAIL: " + ex.Message); }
                    }
                }
                // claves cuenta|instrumento con posición viva en esta cuenta
                var vivasKeys = new HashSet<string>(posicionesHoy.Where(p => p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument != null)
                    .Select(p => acc.Name + "|" + (p.Instrument.MasterInstrument?.Name ?? "?")));
                // sin posición viva en un instrumento → limpiar su timer (si vuelve a abrir, recontrola desde cero)
                foreach (string k in sinSlDesde.Keys.Where(k => k.StartsWith(acc.Name + "|") && !vivasKeys.Contains(k)).ToList())
                    sinSlDesde.Remove(k);
                foreach (string vk in vivasKeys)
                    clavesPregVivas.Add(ClavePreguntaSinSl(cfg, acc.Name, vk.Substring(vk.IndexOf('|') + 1)));
            }
            // This runs after every account is scanned, so a key stays if any account still holds
            // the instrument.
            sinSlPreguntado.RemoveWhere(i => !clavesPregVivas.Contains(i)); // si quedo plana y reabre, vuelve a preguntar
            } catch (Exception ex) { try { Log("VigilarSinSL ERROR: " + ex.Message); } catch { } } } // lock(lockSinSl)
        }

        // Clave de pregunta de "Posicion sin ATM": por FAMILIA de grupo (con grupos separados) o global (sin grupos)
        private static string ClavePreguntaSinSl(ReplicatorConfig cfg, string cuenta, string instr)
        {
            // Without groups the key is just the instrument, so a single question covers every
            // account.
            if (!JRGrupos.HayGrupos(cfg)) return instr;
            return JRGrupos.FamiliaDeCuenta(cfg, cuenta) + "#" + instr;
        }

        // Cierra los diálogos de Posición sin ATM abiertos, marcando antes terminandoDialogos = true.
        private void CerrarDialogosSinSl()
        {
            System.Windows.Window[] abiertos;
            // The flag is set before the snapshot, so code that checks terminandoDialogos can see
            // the shutdown while the windows are still closing.
            terminandoDialogos = true;
            // The list is copied and cleared under the lock, and each window is closed afterwards
            // on its own dispatcher, because it was built on a random dispatcher thread.
            lock (dialogosSinSl) { abiertos = dialogosSinSl.ToArray(); dialogosSinSl.Clear(); }
            if (abiertos.Length == 0) return;
            foreach (System.Windows.Window w in abiertos)
            {
                try { w.Dispatcher.BeginInvoke(new Action(() => { try { w.Close(); } catch { } })); } catch { } // Closed del dialogo limpia sinSlPreguntado
            }
        }

        // Pregunta por posición sin ATM con una ventana WPF no modal, siempre encima:
        //   · "Voy — le pongo el ATM": cierra la ventana; si la posición sigue desnuda, se vuelve a avisar.
        //   · "🛑 CERRAR en todas": cierra el instrumento a mercado en todas las cuentas del replicador
        //     (con grupos, solo en las cuentas de su familia).
        private void PreguntarSinSl(string accName, string dir, int qty, string instr, string clavePreg)
        {
            try
            {
                System.Windows.Controls.TextBlock msg = new System.Windows.Controls.TextBlock { Text = string.Format(JRTexts.T("{0}: {1} {2} {3} SIN ATM/stop de proteccion.\n\n⚠️ PONLE UN ATM/SL AHORA.\nEn cuanto detecte el stop me callo. Si en ~{4} s sigue desnuda, vuelvo a avisar."), accName, dir, qty, instr, GRACIA_SIN_SL_SEG) + (
                    JRGrupos.HayGrupos(config) ? Environment.NewLine + Environment.NewLine + JRTexts.TG("Con grupos, 'CERRAR en todas' cierra este instrumento solo en las cuentas de su grupo (y los grupos con la misma maestra).") : ""),
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(16), FontSize = 14 };
                var btnVoy = new System.Windows.Controls.Button { Content = JRTexts.T("Voy — le pongo el ATM"), Margin = new System.Windows.Thickness(8), Padding = new System.Windows.Thickness(16, 8, 16, 8), FontWeight = System.Windows.FontWeights.Bold };
                var btnCerrar = new System.Windows.Controls.Button { Content = JRTexts.T("🛑 CERRAR en todas"), Margin = new System.Windows.Thickness(8), Padding = new System.Windows.Thickness(16, 8, 16, 8) };
                var botonera = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 0, 12) };
                botonera.Children.Add(btnVoy); botonera.Children.Add(btnCerrar);
                var panel = new System.Windows.Controls.StackPanel();
                panel.Children.Add(msg); panel.Children.Add(botonera);
                var win = new System.Windows.Window
                {
                    Title = JRTexts.T("Elbeno Guardian — posicion sin ATM"),
                    Content = panel,
                    SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                    Topmost = true,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    ShowActivated = true
                };
                // This is true only when the code closes the window (Voy or CERRAR). A close from
                // X or Escape leaves it false, and the Closed handler then records a quiet period for this
                // key.
                bool cerraPorCodigo = false;
                btnVoy.Click += (s, e) => { cerraPorCodigo = true; win.Close(); };
                btnCerrar.Click += (s, e) =>
                {
                    // Remove and then Add keeps the key marked as asked while the close runs, so
                    // the watcher does not open a second dialog.
                    lock (lockSinSl) { sinSlPreguntado.Remove(clavePreg); sinSlPreguntado.Add(clavePreg); }
                    CerrarInstrumentoTodas(instr, accName);
                    cerraPorCodigo = true; win.Close();
                    // This runs after the close request, so a position that never reaches Flat
                    // starts a fresh no-stop timer.
                    lock (lockSinSl) { sinSlDesde.Remove(accName + "|" + instr); } // por si el cierre no llegó a Flat, reempieza limpio
                };
                win.Closed += (s, e) => // Voy / X / Escape — desbloquear, limpiar
                {
                    // The window is removed from the list on every close path, so
                    // CerrarDialogosSinSl never holds a closed window.
                    lock (dialogosSinSl) { dialogosSinSl.Remove(win); }
                    lock (lockSinSl)
                    {
                        sinSlPreguntado.Remove(clavePreg); // permite re-preguntar
                        if (!cerraPorCodigo) sinSlEnCalma[clavePreg] = DateTime.Now;
                    }
                };
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                lock (dialogosSinSl) { dialogosSinSl.Add(win); }
                win.Show();
            }
            catch (Exception ex) { Log("SIN-SL dialogo ERROR: " + ex.Message); lock (lockSinSl) sinSlPreguntado.Remove(clavePreg); }
        }

        // Cierra a mercado TODAS las posiciones del instrumento dado en las cuentas del replicador
        // (maestras + esclavas + todas las cuentas de los grupos) o, con grupos y cuenta de origen,
        // solo en la familia de esa cuenta. Omite las cuentas con un cierre a mercado ya en vuelo y
        // las posiciones ya cerradas en el broker que NT aún no confirma.
        private void CerrarInstrumentoTodas(string instrName, string cuentaOrigen = null)
        {
            try
            {
                var cierres = new List<Account>();
                ReplicatorConfig cfg = config;
                // An empty familia means the close covers all replicator accounts. Scoping to a
                // family happens only with groups and a known source account.
                string familia = (cfg != null && JRGrupos.HayGrupos(cfg) && cuentaOrigen != null) ? JRGrupos.FamiliaDeCuenta(cfg, cuentaOrigen) : ""; // GRUPOS: el trader pidió cerrar ESTE instrumento desde la posición sin ATM de UNA cuenta — SOLO su grupo
                if (familia.Length > 0)
                {
                    var sel = JRGrupos.Efectivos(cfg).Where(g => string.Equals(g.Master, familia, StringComparison.OrdinalIgnoreCase));
                    cierres = CuentasDeGrupos(sel);
                    Log("SIN-SL: el trader decide CERRAR " + instrName + " en la familia de '" + familia + "' (" + string.Join(", ", cierres.Select(ca => ca.Name)) + ")");
                }
                else
                {
                    Log("SIN-SL: el trader decide CERRAR " + instrName + " en todas las cuentas del replicador");
                    lock (lockObj)
                    {
                        // Contains avoids adding the same Account twice, because an account can be
                        // both a master and in a binding.
                        foreach (Account m in masterAccounts) if (!cierres.Contains(m)) cierres.Add(m);
                        foreach (SlaveBinding s in slaveBindings) if (!cierres.Contains(s.Account)) cierres.Add(s.Account);
                    }
                    // + TODAS las cuentas de los grupos (aunque estén huérfanas/apagadas en vivo): "CERRAR en todas" = todas de verdad
                    if (cfg != null)
                    {
                        var extra = new List<string>(); foreach (var g in JRGrupos.Efectivos(cfg)) extra.AddRange(g.Cuentas());
                        // Matching is by exact account name. Names that do not resolve to an
                        // Account are skipped.
                        lock (Account.All) { foreach (string n in extra.Distinct()) { var ca = Account.All.FirstOrDefault(x => x.Name == n); if (ca != null && !cierres.Contains(ca)) cierres.Add(ca); } }
                    }
                }
                foreach (Account a in cierres)
                {
                    try
                    {
                        List<Position> ps; try { ps = a.Positions?.ToList() ?? new List<Position>(); } catch { continue; }
                        List<Order> ords; try { ords = a.Orders?.ToList() ?? new List<Order>(); } catch { ords = new List<Order>(); }
                        // Any market close already working on this instrument skips the whole
                        // account, so a second close cannot overshoot into a reverse position.
                        if (ords.Any(o => o != null && IsActiveState(o.OrderState) && o.OrderType == OrderType.Market && (o.Instrument?.MasterInstrument?.Name ?? "") == instrName
                            && (EsOrdenDeCierre(o) || (o.Name ?? "").Contains("SLGUARD_CLOSE")))) { Log("SIN-SL CIERRE " + a.Name + ": OMITIDO, ya hay un cierre a mercado en vuelo para " + instrName + " (evita overshoot)"); continue; }
                        foreach (Position p in ps.Where(p => p != null && p.MarketPosition != MarketPosition.Flat && (p.Instrument?.MasterInstrument?.Name ?? "") == instrName))
                        {
                            // no rearmar si esta misma posicion ya se cerro en el broker y solo NT no lo ha confirmado — bajo lockSinSl
                            bool yaCerrada; lock (lockSinSl) { yaCerrada = PosicionSinConfirmar(a.Name + "|" + instrName, p.MarketPosition == MarketPosition.Long ? Math.Abs(p.Quantity) : -Math.Abs(p.Quantity)); }
                            if (yaCerrada) { Log("SIN-SL CIERRE " + a.Name + ": OMITIDO, " + p.MarketPosition + " " + Math.Abs(p.Quantity) + " " + instrName + " ya se cerro en el broker (NT aun no lo confirma) — cerrar otra vez la daria la vuelta"); continue; }
                            OrderAction action = p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover;
                            // The close uses the full position size at market, named
                            // JREPL_SLGUARD_CLOSE, which is the name the in-flight check above
                            // matches.
                            Order co = a.CreateOrder(p.Instrument, action, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
                                Math.Abs(p.Quantity), 0, 0, string.Empty, TAG_PREFIX + "SLGUARD_CLOSE",
                                NinjaTrader.Core.Globals.MaxDate, null);
                            a.Submit(new[] { co });
                            Log(string.Format("SIN-SL CIERRE {0}: {1} {2} {3}", a.Name, action, Math.Abs(p.Quantity), instrName));
                        }
                    }
                    catch (Exception ex) { Log("SIN-SL CIERRE FAIL " + a.Name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { Log("CerrarInstrumentoTodas ERROR: " + ex.Message); }
        }

        // Dueño ATM (estrategia propietaria de la orden); null si no hay o si la consulta falla
        internal static object DuenoAtm(Order o) { try { return o?.GetOwnerStrategy(); } catch { return null; } }
        // ATMs YA deshechos (las entradas de más de 60 s se purgan): sus brackets se filtran
        private bool EsBracketDeAtmDeshecho(Order o) { return EsBracketDeAtmDeshecho(atmsDeshechos, o); }
        internal static bool EsBracketDeAtmDeshecho(Dictionary<object, DateTime> atmsDeshechos, Order o) { object d = DuenoAtm(o); if (d == null) return false; lock (atmsDeshechos) { foreach (object k in atmsDeshechos.Where(x => (DateTime.Now - x.Value).TotalSeconds > 60).Select(x => x.Key).ToList()) atmsDeshechos.Remove(k); return atmsDeshechos.ContainsKey(d); } }
    } // cierre de class
} // cierre de namespace
