using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        /// <summary>Contratos abiertos en el día de referencia (hoy si hubo ejecuciones hoy, si no
        /// el último día con ejecuciones), sumando solo los aumentos de la posición en orden
        /// cronológico. Los minis cuentan x10. filtroRaiz limita el conteo a una sola raíz.</summary>
        internal static int ContratosAbiertosHoy(Account acc, string filtroRaiz = null)
        {
            try
            {
                List<Execution> snap;
                // The list is copied under the collection's lock so the rest of the work runs on a
                // stable snapshot.
                lock (acc.Executions) { snap = acc.Executions.ToList(); }
                var todas = snap.Where(x => x != null && x.Instrument?.MasterInstrument != null).ToList();
                if (todas.Count == 0) return 0;

                // Día de referencia: hoy si hay executions hoy, sino el día más reciente disponible.
                DateTime hoy = DateTime.Now.Date;
                // Max cannot see an empty list because the early return above handles that case.
                // Without executions today, yesterday's counts keep limiting the quota.
                DateTime diaRef = todas.Any(x => x.Time.Date == hoy)
                    ? hoy
                    : todas.Max(x => x.Time.Date);

                var deHoy = todas.Where(x => x.Time.Date == diaRef).ToList();
                int total = 0;
                foreach (var g in deHoy.GroupBy(x => x.Instrument.MasterInstrument.Name))
                {
                    if (filtroRaiz != null && !string.Equals(g.Key, filtroRaiz, StringComparison.OrdinalIgnoreCase)) continue;
                    int neto = 0, abiertos = 0;
                    // Only growth in the absolute net counts, in time order. For example, buy 2,
                    // sell 1, buy 3 gives net 2, 1, 4 and adds 2 + 3 = 5. Flipping from +2 to -3
                    // adds 1.
                    foreach (var ex in g.OrderBy(x => x.Time))
                    {
                        int prev = neto;
                        neto += ex.MarketPosition == MarketPosition.Long ? ex.Quantity : -ex.Quantity;
                        // Solo cuenta lo que aumenta la posición absoluta.
                        if (Math.Abs(neto) > Math.Abs(prev))
                            abiertos += Math.Abs(neto) - Math.Abs(prev);
                    }
                    // micro = 1, mini = 10.
                    total += JRContratos.EsMicro(g.Key) ? abiertos : abiertos * 10;
                }
                return total;
            }
            catch { return 0; }
        }
        /// <summary>Cupo usado por la cuenta en la raíz desde el último REARMAR. La base se fija
        /// en el primer chequeo tras cada REARMAR; la primera vez de la cuenta cuenta todo el día.</summary>
        public int CupoUsadoCuenta(Account acc, string raiz)
        {
            return CupoUsadoCuenta(cupoBase, ref rearmeSeq, acc, raiz);
        }

        // El de Bots lo usa con sus propias marcas.
        internal static int CupoUsadoCuenta(Dictionary<string, int[]> cupoBase, ref int rearmeSeq, Account acc, string raiz)
        {
            int abiertos = ContratosAbiertosHoy(acc, raiz);
            string key = acc.Name + "|" + raiz;
            lock (cupoBase)
            {
                int[] bas;
                if (!cupoBase.TryGetValue(key, out bas) || bas[0] != rearmeSeq)
                {
                    // A missing key gets base 0, so the account's first check counts the whole
                    // day's openings. A key left from an earlier rearmeSeq gets today's current
                    // count as base, so usage restarts at 0. For example, with 30 opened before
                    // REARMAR, the base becomes 30, and 35 opened later reports 5 used.
                    bas = new int[] { rearmeSeq, cupoBase.ContainsKey(key) ? abiertos : 0 };
                    cupoBase[key] = bas;
                }
                // Max keeps usage non-negative when the reference day rolls over and the count
                // drops below the base.
                return Math.Max(0, abiertos - bas[1]);
            }
        }


        void MarcarTopeAlcanzado(string motivo, Account maestra = null)
        {
            // Con grupos el tope se marca por maestra y se avisa una sola vez hasta el REARMAR.
            if (maestra != null && JRGrupos.HayGrupos(config))
            {
                bool nuevo;
                lock (maestrasEnTope) nuevo = maestrasEnTope.Add(maestra.Name);
                if (!nuevo) return;              // ya avisado
                // The reason is overwritten by the latest master that reached its cap, so only
                // that one is shown.
                topeMotivo = maestra.Name + " · " + motivo;
                try { OnStateChanged?.Invoke(); } catch { }   // repintar
                return;
            }
            // Without groups, or without a master, the global cap is marked only once until
            // REARMAR.
            if (topeAlcanzado) return;
            topeAlcanzado = true;
            topeMotivo = motivo ?? "";
            try { OnStateChanged?.Invoke(); } catch { }
        }

        bool TopeAlcanzadoMaestra(Account m)
        {
            if (topeAlcanzado) return true;            // tope global
            if (m == null) return false;
            lock (maestrasEnTope) return maestrasEnTope.Contains(m.Name);
        }

        /// <summary>True si la maestra de la cuenta (o la cuenta misma si no es esclava) tiene
        /// el tope de grupo agotado y no hay tope global.</summary>
        bool MaestraEnTopeDe(Account acc)
        {
            // This is a fast exit without touching lockObj when no master is at its cap.
            lock (maestrasEnTope) { if (maestrasEnTope.Count == 0) return false; }
            Account m = acc;
            lock (lockObj)
            {
                var b = slaveBindings.FirstOrDefault(x => x.Account == acc);
                if (b != null) m = b.Master;
            }
            // This returns true only for a group cap. When the global cap is set, it returns
            // false, because the global cap already covers every account.
            if (TopeAlcanzadoMaestra(m)) return !topeAlcanzado;
            return false;
        }

        /// <summary>Topes de micros y minis del grupo de la cuenta (0 = sin tope).</summary>
        public void TopesContratosDe(string cuenta, out int micros, out int minis)
        {
            JRGrupos.TopesContratos(config, cuenta, out micros, out minis);
        }
        public bool HayTopeQueRearmar
        {
            get { return HayTopeQueRearmarEn(topeAlcanzado, maestrasEnTope, cuentasEnTope); }
        }
        internal static bool HayTopeQueRearmarEn(bool topeAlcanzado, HashSet<string> maestrasEnTope, HashSet<string> cuentasEnTope)
        {
            if (topeAlcanzado) return true; lock (maestrasEnTope) { if (maestrasEnTope.Count > 0) return true; } lock (cuentasEnTope) return cuentasEnTope.Count > 0;
        }
        public void RearmarTopeContratos()
        {
            // REARMAR does nothing when no global, master or account cap is active, so the usage
            // bases are not reset needlessly.
            if (!HayTopeQueRearmar) return;
            topeAlcanzado = false;
            topeMotivo = "";
            RearmarTopeContratos(maestrasEnTope, cupoBase, ref rearmeSeq, cuentasEnTope, Log, OnStateChanged);
        }

        // El de Bots lo usa con sus propias marcas (el tope global y el motivo los limpia quien llama).
        internal static void RearmarTopeContratos(HashSet<string> maestrasEnTope, Dictionary<string, int[]> cupoBase, ref int rearmeSeq,
            HashSet<string> cuentasEnTope, Action<string> log, Action onStateChanged)
        {
            lock (maestrasEnTope) maestrasEnTope.Clear();
            // rearmeSeq is raised under the cupoBase lock, the same lock CupoUsadoCuenta reads it
            // under, so each check sees either the old or the new sequence.
            lock (cupoBase) rearmeSeq++;       // el cupo nuevo nace 0 usado en cada cuenta
            lock (cuentasEnTope) cuentasEnTope.Clear();
            log("TOPE CONTRATOS rearmado a mano - cupo nuevo, se vuelve a permitir abrir.");
            try { onStateChanged?.Invoke(); } catch { }
        }

        void VigilarTope()
        {
            VigilarTope(config, CuentasVigiladas, CuentaEnPanico, panicoEnCurso, panicoTotal, ref topeDisparado, topeDisparadoGrupos,
                topeSoloRegistroAvisado, topeBaseline, ref topeBaselineDia, EnsureCupoDelDia, Panico, PanicoGrupo, Log);
        }

        // El de Bots lo usa con sus propias cuentas, marcas y panicos.
        internal static void VigilarTope(ReplicatorConfig cfg, Func<List<Account>> cuentasVigiladas, Func<Account, bool> cuentaEnPanico,
            bool panicoEnCurso, bool panicoTotal, ref bool topeDisparado, HashSet<string> topeDisparadoGrupos,
            HashSet<string> topeSoloRegistroAvisado, Dictionary<string, double> topeBaseline, ref DateTime topeBaselineDia,
            Action ensureCupoDelDia, Action panico, Action<string> panicoGrupo, Action<string> log)
        {
            try
            {
            ensureCupoDelDia();
            if (cfg == null) return;
            if (!JRGrupos.HayGrupos(cfg))     // sin grupos: tope global
            {
                if (cfg.MaxPerdidaCuenta <= 0) return;
                if (panicoEnCurso || topeDisparado) return;
                foreach (Account acc in cuentasVigiladas())
                {
                    double perd, tot;
                    if (!LeerPerdidaDesdeRearme(topeBaseline, ref topeBaselineDia, acc, out perd, out tot, log)) continue;
                    if (perd <= -cfg.MaxPerdidaCuenta)
                    {
                        // Cuenta sellada por el Centinela: solo se avisa en el Log.
                        if (CentinelaSoloRegistro(topeSoloRegistroAvisado, acc.Name, perd, cfg.MaxPerdidaCuenta, log)) continue;
                        // The flag is set before Panico so later cycles do nothing while the
                        // flatten runs. Only the first account that breaks the cap is logged.
                        topeDisparado = true;
                        log("================================================================");
                        log(string.Format("🛑 TOPE DE SEGURIDAD ROTO: {0} en {1:0.00}$ desde el rearme (dia: {2:0.00}$, tope -{3:0}$)",
                            acc.Name, perd, tot, cfg.MaxPerdidaCuenta));
                        log("   Disparo PANICO automatico. Hoy no se recupera: se revisa y punto.");
                        log("================================================================");
                        panico();
                        return;
                    }
                }
                return;
            }
            // --- Por GRUPO: su tope de pérdida frena a ese grupo y manda PANICO a su familia ---
            if (panicoEnCurso && panicoTotal) return;
            foreach (JRGrupoEf g in JRGrupos.Efectivos(cfg))
            {
                // A group limit of 0 or less falls back to the global limit. If both are 0 or
                // less, the group is not watched.
                double tope = g.MaxPerdidaCuenta > 0 ? g.MaxPerdidaCuenta : cfg.MaxPerdidaCuenta;
                if (tope <= 0) continue;
                lock (topeDisparadoGrupos) { if (topeDisparadoGrupos.Contains(g.Nombre)) continue; }
                foreach (Account acc in CuentasDeGrupos(new[] { g }))
                {
                    // Accounts already in panic are skipped so they cannot trigger another one.
                    if (cuentaEnPanico(acc)) continue;
                    double perd, tot;
                    if (!LeerPerdidaDesdeRearme(topeBaseline, ref topeBaselineDia, acc, out perd, out tot, log)) continue;
                    if (perd > -tope) continue;
                    if (CentinelaSoloRegistro(topeSoloRegistroAvisado, acc.Name, perd, tope, log)) continue;
                    // SOLO-REGISTRO en el grupo → NO dispara panico: un aviso por
                    // grupo, cuenta y dia en el Log.
                    if (g.TopeSoloRegistro)
                    {
                        // The key carries group, account and date, so the notice is logged once
                        // per day. A new date logs it again.
                        string kk = g.Nombre + "|" + acc.Name + "|" + System.DateTime.Today.ToString("yyyyMMdd");
                        bool primera;
                        lock (topeSoloRegistroAvisado) primera = topeSoloRegistroAvisado.Add(kk);
                        if (primera)
                            log(string.Format("📝 TOPE (solo aviso) grupo '{0}': {1} en {2:0.00}$ desde el rearme (tope -{3:0}$). Este grupo tiene el tope en SOLO REGISTRO: no disparo panico."
                                , g.Nombre, acc.Name, perd, tope));
                        continue;
                    }
                    // Se marcan todos los grupos de la familia: no se manda un segundo PANICO.
                    lock (topeDisparadoGrupos)
                    {
                        // The whole family is marked before PanicoGrupo, so other accounts in
                        // those groups do not send a second panic in this cycle or later ones.
                        foreach (JRGrupoEf hg in JRGrupos.Familia(cfg, g.Nombre)) topeDisparadoGrupos.Add(hg.Nombre);
                    }
                    log("================================================================");
                    log(string.Format("🛑 TOPE DE SEGURIDAD ROTO grupo '{0}': {1} en {2:0.00}$ desde el rearme (dia: {3:0.00}$, tope -{4:0}$)",
                        g.Nombre, acc.Name, perd, tot, tope));
                    log("   Disparo PANICO del GRUPO (su familia). Los demas grupos siguen. Hoy no se recupera: se revisa y punto.");
                    log("================================================================");
                    panicoGrupo(g.Nombre);   // solo cancela/cierra/apaga las cuentas de ese grupo
                    return;
                }
            }
            }
            catch (Exception ex) { try { log("VigilarTope ERROR: " + ex.Message); } catch { } }
        }

        static bool CentinelaSoloRegistro(HashSet<string> topeSoloRegistroAvisado, string cuenta, double perdida, double tope, Action<string> log)
        {
            try
            {
                if (!JRCentinela.Estado().EsSellada(cuenta)) return false;
                // The CENT prefix keeps these keys apart from group keys in the same set.
                string key = "CENT|" + cuenta + "|" + System.DateTime.Today.ToString("yyyyMMdd");
                bool primera;
                lock (topeSoloRegistroAvisado) primera = topeSoloRegistroAvisado.Add(key);
                if (primera)
                    log(string.Format("📝 TOPE (solo registro): {0} en {1:0.00}$ (tope Guardian -{2:0}$). Esta cuenta la SELLA el Centinela: el corte del dia es suyo; Guardian no dispara panico por ella."
                        , cuenta, perdida, tope));
                return true;
            }
            catch { return false; }
        }

        // True si el grupo ya disparó su PANICO por tope de pérdida.
        public bool GrupoConTopeDisparado(string grupo)
        {
            // A null group is treated as an empty name, so the lookup never receives null.
            lock (topeDisparadoGrupos) return topeDisparadoGrupos.Contains(grupo ?? "");
        }

        /// <summary>Pérdida desde la foto del día: total (realizado + flotante) menos el realizado
        /// de la primera lectura del día. False en la primera lectura o si no se puede leer.</summary>
        static bool LeerPerdidaDesdeRearme(Dictionary<string, double> topeBaseline, ref DateTime topeBaselineDia, Account acc,
            out double perdida, out double total, Action<string> log)
        {
            perdida = 0; total = 0;
            double realizado, flotante;
            try
            {
                realizado = acc.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar);
                flotante = acc.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar);
                total = realizado + flotante;
            }
            catch { return false; }
            lock (topeBaseline)
            {
                // Día nuevo: nueva foto en todas las cuentas.
                if (topeBaselineDia != DateTime.Today)
                {
                    topeBaselineDia = DateTime.Today; if (topeBaseline.Count > 0) log("TOPE base: dia nuevo, nueva foto de PnL en todas las cuentas");
                    topeBaseline.Clear();
                }
                double bl;
                if (!topeBaseline.TryGetValue(acc.Name, out bl))
                {
                    topeBaseline[acc.Name] = realizado;     // 1ra vez para esta cuenta en este día, snapshot
                    if (Math.Abs(realizado) > 0.005) log(string.Format("TOPE base {0}: realizado {1:0.00}$ (vigilo lo que empeore desde aqui; el flotante cuenta entero)", acc.Name, realizado));
                    // The first read of the day only records the snapshot and never triggers, so a
                    // cap can break no earlier than the second cycle.
                    return false;
                }
                // Only the realized part is frozen in the snapshot, so floating P&L counts in
                // full. For example, realized -200 at first read, later realized -250 and floating
                // -100 gives total -350 and loss -150.
                perdida = total - bl;  // negativo cuando perdiendo
            }
            return true;
        }

        // --- Anti copito-perdido ---
        /// <summary>Cada ciclo: actualiza posVista (cuándo cambió el neto visto) y ultimoFillVisto
        /// (cuándo apareció el último fill, con su sentido).</summary>
        void RegistrarPosYFills(Account acc, List<Position> posiciones, List<Order> ordenes)
        {
            DateTime ahora = DateTime.Now;
            var enVivo = new Dictionary<string, int>();
            foreach (var p in posiciones)
            {
                if (p == null || p.Instrument == null || p.MarketPosition == MarketPosition.Flat) continue;
                string k = acc.Name + "|" + (p.Instrument.MasterInstrument?.Name ?? "?");
                enVivo[k] = p.MarketPosition == MarketPosition.Long ? Math.Abs(p.Quantity) : -Math.Abs(p.Quantity);
            }
            // posiciones que desaparecieron → neto 0 con la hora del cambio
            foreach (var k in posVista.Keys.Where(k => k.StartsWith(acc.Name + "|")).ToList())
            {
                if (!enVivo.ContainsKey(k))
                {
                    // The time changes only on the transition to 0, so a flat position keeps the
                    // time it went flat.
                    if (posVista[k].Key != 0) posVista[k] = new KeyValuePair<int, DateTime>(0, ahora);
                }
            }
            foreach (var kv in enVivo)
            {
                KeyValuePair<int, DateTime> ante;
                if (!posVista.TryGetValue(kv.Key, out ante) || ante.Key != kv.Value)
                    posVista[kv.Key] = new KeyValuePair<int, DateTime>(kv.Value, ahora);
            }
            foreach (var o in ordenes)
            {
                if (o == null || o.OrderState != OrderState.Filled || o.Instrument == null || o.Filled <= 0) continue;
                string fid = acc.Name + "|" + o.Id;
                // The first time a fill is seen is kept. Re-seeing the same filled order on later
                // cycles must not move its time forward.
                if (!fillsVistos.Add(fid)) continue;   // ya visto: no pisar hora real
                // BuyToCover counts as positive together with Buy. The sign is the direction of
                // the fill, not whether it opens.
                bool compra = o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
                string k = acc.Name + "|" + (o.Instrument.MasterInstrument?.Name ?? "?");
                ultimoFillVisto[k] = new KeyValuePair<int, DateTime>(compra ? o.Filled : -o.Filled, ahora);
            }
        }

        /// <summary>True si la posición (key, neto) tiene un fill reciente, llegado al menos 1 s
        /// después del cambio visto, del lado contrario y de tamaño no menor que el neto.</summary>
        bool PosicionSinConfirmar(string key, int neto)
        {
            KeyValuePair<int, DateTime> fill, vis;
            if (neto == 0 || !ultimoFillVisto.TryGetValue(key, out fill) || !posVista.TryGetValue(key, out vis)) return false;
            // A fill that arrives less than 1 s after the seen position change, or before it, is
            // taken as the cause of that change.
            if ((fill.Value - vis.Value).TotalSeconds < 1.0) return false;   // fill antes o junto al cambio
            // Fills older than 180 s are ignored so that a stale fill never flags a position.
            if ((DateTime.Now - fill.Value).TotalSeconds > 180) return false; // fill viejo: no cuenta
            bool posLarga = neto > 0;
            bool fillCompra = fill.Key > 0;
            // A fill on the same side as the position explains it. Only a fill on the opposite
            // side with size at least the net suggests the position should be gone.
            if (posLarga == fillCompra) return false;                            // fill del mismo lado
            return Math.Abs(fill.Key) >= Math.Abs(neto);
        }

        /// <summary>Motivo legible cuando el Centinela tiene cerrada la esclava o su maestra
        /// y la orden abriría contratos; null si no aplica.</summary>
        string MotivoOmitir(SlaveBinding sb, Order m, string strat, int qty)
        {
            return MotivoOmitir(sb.Account, m, qty, Log);
        }

        // El de Bots lo usa con sus esclavas.
        internal static string MotivoOmitir(Account esclava, Order m, int qty, Action<string> log)
        {
            try
            {
                string raiz = m.Instrument?.MasterInstrument?.Name ?? "";
                // Only orders that would open contracts are held back, so closing orders still
                // replicate to a sealed account.
                if (CuantoAbre(esclava, raiz, m.OrderAction, qty, -1) > 0)
                {
                    JRCentinelaEstado ce = JRCentinela.Estado();
                    string mm;
                    if (ce.CerradasHoy.TryGetValue(esclava.Name, out mm))
                        return "🔒 CENTINELA: " + esclava.Name + " esta CERRADA hoy por el Centinela (" + mm + ") — no le replico " +
                            m.OrderAction + " " + qty + " " + raiz + ". El resto sigue.";
                    // The slave is checked first, so when both are closed the message names the
                    // slave.
                    if (m.Account != null && ce.CerradasHoy.TryGetValue(m.Account.Name, out mm))
                        return "🔒 CENTINELA: la maestra " + m.Account.Name + " esta CERRADA hoy por el Centinela (" + mm + ") — no replico sus aperturas en " + esclava.Name + " (seria un eco).";
                }
            } catch (Exception e) { log("MotivoOmitir ERROR: " + e.Message); }
            return null;
        }
    }
}
