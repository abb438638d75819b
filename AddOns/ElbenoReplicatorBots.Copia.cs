/*
 * Copies each master account's orders to the slave accounts bound to it: it creates, modifies,
 * cancels and closes the copies, scaled by each slave's ratio. Copies carry the TAG_PREFIX name so
 * the master handler skips them. orderMap links a master key to its live copies. When a master
 * order leaves tracking, its key moves to finishedMasterFilled with the filled quantity, and all
 * legs of a master OCO share one generated slave OCO through masterToSlaveOco. Every new copy
 * passes the same gates in order: active binding, positive ratio, bot list, group strategy switch,
 * MotivoOmitir, contract cap and, for market orders, an anti-inversion trim against slaveNetPos.
 * The contract cap, loss cap, panic and guard sections hand this class's own state to static
 * helpers of ElbenoReplicator, so the logic is shared but the marks stay separate.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicatorBots : AddOnBase
    {
        // Prefijo de las ordenes que manda este replicador (copias, cierres, UNDO, RECON):
        // el handler de la master las salta para no copiarse a si mismo.
        private const string TAG_PREFIX = "JBOTS_";

        // ---------------- Replicacion ----------------
        // clave de la orden master (KeyOf) -> sus copias en las esclavas
        private readonly Dictionary<string, List<Order>> orderMap = new Dictionary<string, List<Order>>();
        /// <summary>
        /// Master key -&gt; filled quantity, written when a master order stops being tracked: a
        /// close-position order, or an OCO or heuristic sibling that was cancelled or cleaned.
        /// </summary>
        private readonly Dictionary<string, int> finishedMasterFilled = new Dictionary<string, int>();
        /// <summary>
        /// "masterAccountName|masterOco" -&gt; generated slave OCO id. Nothing in this file removes
        /// entries, so later legs with the same master OCO reuse the same slave OCO.
        /// </summary>
        private readonly Dictionary<string, string> masterToSlaveOco = new Dictionary<string, string>();
        /// <summary>
        /// PosKeyOf(slave, instrument) -&gt; signed net position from the internal counter
        /// (positive long, negative short). A missing key reads as 0, which means flat.
        /// </summary>
        private readonly Dictionary<string, int> slaveNetPos = new Dictionary<string, int>();
        private readonly Dictionary<string, int> countedSlaveQty = new Dictionary<string, int>();

        // ---------------- Portero, aduana de estrategias y ATM ----------------
        private readonly HashSet<string> bloqueadasSinAtm = new HashSet<string>();
        private readonly HashSet<string> leakDeshechoSinAtm = new HashSet<string>();
        private readonly HashSet<string> bloqueadasTope = new HashSet<string>();
        private readonly HashSet<string> bloqueadasEstrategia = new HashSet<string>();
        private readonly HashSet<string> leakDeshechoEstrategia = new HashSet<string>();
        /// <summary>
        /// ATM owner object -&gt; time, passed to EsBracketDeAtmDeshecho to filter brackets of ATMs
        /// already dismantled.
        /// </summary>
        private readonly Dictionary<object, DateTime> atmsDeshechos = new Dictionary<object, DateTime>();
        // maestra|instrumento -> hasta cuando se bloquean los brackets sin estrategia
        private readonly Dictionary<string, DateTime> ventanaBloqueoBracket = new Dictionary<string, DateTime>();
        // maestra|instrumento -> ultima estrategia vista operando ahi
        private readonly Dictionary<string, string> stratActualPorInstrumento = new Dictionary<string, string>();

        // ---------------- Tope de contratos ----------------
        private volatile bool topeAlcanzado;
        /// <summary>
        /// Reason text for the cap. Per-master marks store it as "master · reason".
        /// </summary>
        private string topeMotivo = "";
        /// <summary>
        /// Names of masters that hit the contract cap when groups exist. It compares
        /// case-insensitively and is locked on itself at each access here.
        /// </summary>
        private readonly HashSet<string> maestrasEnTope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> cuentasEnTope = new HashSet<string>();
        /// <summary>
        /// Per-account usage base for the contract quota, passed together with rearmeSeq to the
        /// ElbenoReplicator quota helpers, which update the sequence by ref.
        /// </summary>
        private readonly Dictionary<string, int[]> cupoBase = new Dictionary<string, int[]>();
        private int rearmeSeq;
        /// <summary>
        /// Starts at MinValue and is only changed through the ref passed to EnsureCupoDelDia's
        /// helper.
        /// </summary>
        private DateTime ultimoDiaCupoContratos = DateTime.MinValue;

        // ---------------- Tope de perdida ----------------
        private bool topeDisparado;
        /// <summary>
        /// Groups whose loss cap already fired. It compares case-insensitively, is locked on
        /// itself, and GrupoConTopeDisparado reads it.
        /// </summary>
        private readonly HashSet<string> topeDisparadoGrupos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> topeSoloRegistroAvisado = new HashSet<string>();
        /// <summary>
        /// Per-account loss baseline and its day, both handed to VigilarTope (the day by ref) so
        /// the helper can reset them.
        /// </summary>
        private readonly Dictionary<string, double> topeBaseline = new Dictionary<string, double>();
        private DateTime topeBaselineDia = DateTime.Today;

        // ---------------- Panico ----------------
        private readonly object panicoLock = new object();
        /// <summary>
        /// The panic flags are volatile, so a write on one thread is seen by reads on other threads
        /// without a lock.
        /// </summary>
        private volatile bool panicoEnCurso;
        private volatile bool guardiaActiva;
        private volatile bool panicoTotal;
        /// <summary>
        /// Starts true.
        /// </summary>
        private volatile bool panicoSoyAplanador = true;
        private readonly List<Account> panicoCuentas = new List<Account>();
        private readonly HashSet<string> panicoNombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> panicoGrupos = new List<string>();
        /// <summary>
        /// Per-account time of the last flatten, used by PuedoAplanar.
        /// </summary>
        private readonly Dictionary<string, DateTime> ultimoFlattenCuenta = new Dictionary<string, DateTime>();
        /// <summary>
        /// cicloCierre and qtyPasadaGuardia are the guard's close-progress state, read and updated
        /// only through HayProgresoDeCierre.
        /// </summary>
        private readonly Dictionary<string, object[]> cicloCierre = new Dictionary<string, object[]>();
        private readonly Dictionary<string, int> qtyPasadaGuardia = new Dictionary<string, int>();

        // Lo que el replicador manual ya tiene igual y estatico se le pide a el.
        private static string KeyOf(Order o) { return ElbenoReplicator.KeyOf(o); }
        private static string PosKeyOf(string account, string instr) { return ElbenoReplicator.PosKeyOf(account, instr); }
        private static bool IsActiveState(OrderState s) { return ElbenoReplicator.IsActiveState(s); }
        private static bool EsOrdenDeCierre(Order o) { return ElbenoReplicator.EsOrdenDeCierre(o); }
        private static IEnumerable<Instrument> OrdenParaCierre(IEnumerable<Instrument> instrs) { return ElbenoReplicator.OrdenParaCierre(instrs); }
        private static object DuenoAtm(Order o) { return ElbenoReplicator.DuenoAtm(o); }
        /// <summary>
        /// Callers here treat a result above zero as the part of qty that would open or extend a
        /// position, and zero as pure reduction. siNoSeLee defaults to -1.
        /// </summary>
        private static int CuantoAbre(Account acc, string raiz, OrderAction accion, int qty, int siNoSeLee = -1) { return ElbenoReplicator.CuantoAbre(acc, raiz, accion, qty, siNoSeLee); }
        // Detalle de la ultima lectura de CuantoAbre en este hilo.
        private static string diagCuantoAbre { get { return ElbenoReplicator.diagCuantoAbre; } }

        // ================== REPLICACION ==================
        private void CreateSlaveOrders(Order m)
        {
            // Detectar CLOSE_POSITION: Market order manual sin OCO con name de cierre de posición.
            bool esClosePosition = m.OrderEntry == OrderEntry.Manual
                && m.OrderType == OrderType.Market
                && string.IsNullOrEmpty(m.Oco)
                && (m.Name == "Cerrar" || m.Name == "Close" || m.Name == "Close position");
            // Close position is handled apart from normal copying: each slave is flattened by its
            // own internal counter, not by the master quantity, because ratios make slave sizes
            // differ.
            if (esClosePosition)
            {
                string masterInstr = m.Instrument?.MasterInstrument?.Name ?? "?";
                Log(string.Format("DIAG → CLOSE_POSITION detectada de master ({0} {1} {2})",
                    m.OrderAction, m.Quantity, masterInstr));

                // ToList snapshots the bindings, so a change to slaveBindings during the loop does
                // not break enumeration.
                foreach (SlaveBinding s in slaveBindings.Where(sb => sb.Master == m.Account).ToList())
                {
                    // A paused slave keeps its position untouched.
                    if (!s.Active) { Log("SKIP " + s.Account.Name + ": pausada (Activa=off)"); continue; }
                    try
                    {
                        // 1) Cancelar las órdenes JBOTS vivas del esclavo en este instrumento.
                        CancelActiveReplOrders(s.Account, masterInstr);

                        // 2) Consultar el contador independiente de la esclava; si está plana, no enviar nada.
                        string posKey = PosKeyOf(s.Account.Name, masterInstr);
                        int esclavaNeto;
                        // TryGetValue leaves 0 for an untracked key, so a slave the counter never
                        // saw is treated as flat and gets no order.
                        slaveNetPos.TryGetValue(posKey, out esclavaNeto);
                        if (esclavaNeto == 0)
                        {
                            Log("CLOSE_POS skip " + s.Account.Name + ": flat segun contador interno (net=0)");
                            continue;
                        }
                        // 3) Enviar la orden OPUESTA por el contador exacto.
                        OrderAction closeAction = esclavaNeto > 0 ? OrderAction.Sell : OrderAction.BuyToCover;
                        int closeQty = Math.Abs(esclavaNeto);
                        Order closeOrder = s.Account.CreateOrder(
                            m.Instrument, closeAction, OrderType.Market, OrderEntry.Manual,
                            TimeInForce.Day, closeQty, 0, 0, string.Empty,
                            TAG_PREFIX + "CLOSE_" + m.Id.ToString(),
                            Globals.MaxDate, null);
                        // Each slave sits in its own try, so a failed submit is logged and the
                        // remaining slaves are still flattened.
                        s.Account.Submit(new[] { closeOrder });
                        Log(string.Format("CLOSE_POS {0}: {1} {2} {3} (net interno={4})",
                            s.Account.Name, closeAction, closeQty, masterInstr, esclavaNeto));
                    }
                    catch (Exception ex) { Log("CLOSE_POS FAIL " + s.Account.Name + ": " + ex.Message); }
                }

                // Marcar como ya contada.
                finishedMasterFilled[KeyOf(m)] = m.Quantity;
                return;
            }

            // Empty when the master order has no OCO; the slaves then get independent orders.
            string slaveOco = string.Empty;
            if (!string.IsNullOrEmpty(m.Oco))
            {
                // Todas las patas de un bracket de la master comparten un OCO propio en cada esclava.
                string mapKey = m.Account?.Name + "|" + m.Oco;
                if (!masterToSlaveOco.TryGetValue(mapKey, out slaveOco))
                {
                    // New id is TAG_PREFIX plus the first 12 hex characters of a fresh GUID.
                    slaveOco = TAG_PREFIX + Guid.NewGuid().ToString("N").Substring(0, 12);
                    masterToSlaveOco[mapKey] = slaveOco;
                    Log("DIAG → OCO mapping nuevo: master '" + m.Oco + "' → slave '" + slaveOco + "'");
                }
                else
                {
                    Log("DIAG → OCO mapping existente: master '" + m.Oco + "' → slave '" + slaveOco + "'");
                }
            }

            SubmitIndividualSlaveOrders(m, slaveOco);
        }

        private void SubmitIndividualSlaveOrders(Order m, string slaveOcoId)
        {
            var mapped = new List<Order>();
            // Every copy of this master order gets the same name, TAG_PREFIX plus the master Id.
            // The prefix is what CancelActiveReplOrders and the master handler recognise.
            string tag = TAG_PREFIX + m.Id.ToString();
            // Resolved once and reused for every slave.
            string bot = BotDeOrden(m);

            foreach (SlaveBinding s in slaveBindings.Where(sb => sb.Master == m.Account).ToList())
            {
                if (!s.Active)
                {
                    Log("SKIP " + s.Account.Name + ": pausada (Activa=off) — no se replica");
                    continue;
                }
                if (s.Ratio <= 0)
                {
                    Log(string.Format("SKIP {0}: ratio inválido ({1}), no se replica", s.Account.Name, s.Ratio));
                    continue;
                }
                // Esclava con lista de bots: solo copia los de su lista.
                if (s.Bots != null && (bot == null || !s.Bots.Contains(bot)))
                {
                    Log("SKIP " + s.Account.Name + ": el bot '" + (bot ?? "(sin estrategia)") + "' no esta en su lista — no se replica");
                    continue;
                }
                // Math.Round uses banker's rounding. Master 3 at ratio 0.5 gives Round(1.5)=2.
                // Master 1 at ratio 0.5 gives Round(0.5)=0, which Math.Max raises to 1, so every
                // copy starts at one contract or more.
                int qty = Math.Max(1, (int)Math.Round(m.Quantity * s.Ratio));
                if (EstrategiaOffEnSuGrupo(s, m, bot, qty))
                {
                    Log("SKIP " + s.Account.Name + ": el bot '" + bot + "' esta OFF en su grupo '" + s.Grupo + "' — no se replica");
                    continue;
                }
                // A non-null result is the log message for a skipped copy.
                string motivoOmitir = ElbenoReplicator.MotivoOmitir(s.Account, m, qty, Log);
                if (motivoOmitir != null) { Log(motivoOmitir); continue; }
                // The cap may shrink qty or return 0 or less, which drops this slave.
                qty = LimitarPorTopeContratos(s, m, qty, "CREATE");
                if (qty <= 0) continue;
                if (m.OrderType == OrderType.Market)
                {
                    // Anti-inversión: la esclava no abre en sentido contrario más de lo que
                    // el master abre (escalado por ratio), según su contador interno.
                    string instrName = m.Instrument?.MasterInstrument?.Name ?? "";
                    // How much of the master order opens the master's position; 0 or less means
                    // the master only reduces.
                    int masterAbre = CuantoAbre(m.Account, instrName, m.OrderAction, m.Quantity, -1);
                    // Expected opening in the slave, scaled like qty; 0 when the master opens
                    // nothing.
                    int esperado = masterAbre <= 0 ? 0 : Math.Max(1, (int)Math.Round(masterAbre * s.Ratio));
                    bool isBuy = m.OrderAction == OrderAction.Buy || m.OrderAction == OrderAction.BuyToCover;
                    int esclavaNeto;
                    slaveNetPos.TryGetValue(PosKeyOf(s.Account.Name, instrName), out esclavaNeto);
                    // Flat or same-side slave: all of qty opens. Opposite side: only the excess
                    // over its position opens. Example: slave net +2, master Sell 5 at ratio 1
                    // gives abriria 3. If the master only reduces (esperado 0), qty is trimmed to
                    // 2, which just closes the slave's long.
                    int abriria = esclavaNeto == 0 || (esclavaNeto > 0) == isBuy
                        ? qty
                        : Math.Max(0, qty - Math.Abs(esclavaNeto));
                    if (abriria > esperado)
                    {
                        int qtyAntes = qty;
                        // Only the opening excess is removed, so the reducing part still goes
                        // through.
                        qty = Math.Max(0, qty - (abriria - esperado));
                        Log(string.Format("🛡\uFE0F ANTI-INVERSION {0}: {1} recortada {2}→{3} {4} (abriria {5} inverso; master abre {6}). Esclava desincronizada, NO se invierte.",
                            s.Account.Name, m.OrderAction, qtyAntes, qty, instrName, abriria, esperado));
                        if (qty <= 0) continue;
                    }
                }
                try
                {
                    // The copy keeps the master's type, action, time in force and prices, is
                    // entered as Manual, and uses the shared slave OCO.
                    Order mo = s.Account.CreateOrder(
                        m.Instrument, m.OrderAction, m.OrderType, OrderEntry.Manual,
                        m.TimeInForce, qty, m.LimitPrice, m.StopPrice, slaveOcoId, tag,
                        Globals.MaxDate, null);
                    s.Account.Submit(new[] { mo });
                    // Only copies whose submit did not throw are tracked.
                    mapped.Add(mo);
                    Log(string.Format("CREATE {0}: {1} {2} {3} {4} L={5} S={6} OCO={7} bot={8}",
                        s.Account.Name, m.OrderAction, m.OrderType, qty,
                        m.Instrument.MasterInstrument?.Name ?? "?",
                        m.LimitPrice, m.StopPrice,
                        string.IsNullOrEmpty(slaveOcoId) ? "(none)" : slaveOcoId, bot ?? "-"));
                }
                catch (Exception ex)
                {
                    Log("CREATE FAIL " + s.Account.Name + ": " + ex.Message);
                }
            }

            // Always written, even as an empty list, and it replaces any earlier entry for this
            // key. An empty list leaves modify and cancel with nothing to act on.
            orderMap[KeyOf(m)] = mapped;
        }

        // Estrategia del bot OFF en el grupo de la esclava (sin entrada en el grupo, la de la
        // aduana general): no se le copia lo que le abriria; lo que solo reduce pasa, como en la maestra.
        private bool EstrategiaOffEnSuGrupo(SlaveBinding s, Order m, string bot, int qty)
        {
            // Read once, so the group lookup and EstrategiaOn use the same config.
            ReplicatorConfig c = config;
            // Group matched by name, ignoring case. With no match g is null and is passed to
            // EstrategiaOn as is.
            JRGrupoEf g = JRGrupos.Efectivos(c).FirstOrDefault(x => string.Equals(x.Nombre, s.Grupo, StringComparison.OrdinalIgnoreCase));
            // True only when the strategy is off and the copy would open. The && skips the
            // CuantoAbre read when the strategy is on.
            return !JRGrupos.EstrategiaOn(c, g, bot) && CuantoAbre(s.Account, m.Instrument?.MasterInstrument?.Name ?? "", m.OrderAction, qty, -1) > 0;
        }

        // Bot de la orden: su estrategia o, si no la tiene (bracket de un ATM), la ultima
        // estrategia vista en esa maestra e instrumento.
        private string BotDeOrden(Order m)
        {
            string bot = NombreEstrategiaDe(m);
            string instr = m.Instrument?.MasterInstrument?.Name;
            if (bot == null && instr != null)
                stratActualPorInstrumento.TryGetValue(ClaveMaestraInstr(m.Account, instr), out bot);
            return bot;
        }

        /// <summary>
        /// Applies the master's current limit, stop and quantity to each live copy in orderMap,
        /// sending a Change only when something differs.
        /// </summary>
        void ModifySlaveOrders(Order m)
        {
            string key = KeyOf(m);
            List<Order> slaves;
            if (!orderMap.TryGetValue(key, out slaves)) { Log("MOD skip: no slaves para key '" + key + "' (name='" + m.Name + "')"); return; }

            foreach (var slaveRef in slaves)
            {
                try
                {
                    // The binding is looked up by slave account, so a copy whose binding was
                    // removed is skipped.
                    var b = slaveBindings.FirstOrDefault(s => s.Account == slaveRef.Account);
                    if (b == null) { Log("MOD skip: " + slaveRef.Account.Name + " no en slaveBindings"); continue; }
                    if (!b.Active) { continue; }
                    if (b.Ratio <= 0) { Log(string.Format("MOD skip: {0} ratio inválido ({1})", slaveRef.Account.Name, b.Ratio)); continue; }
                    List<Order> slaveOrders;
                    // Orders is snapshotted with ToList; an InvalidOperationException from a
                    // collection changed mid-enumeration skips only this copy.
                    try { slaveOrders = slaveRef.Account.Orders?.ToList() ?? new List<Order>(); }
                    catch (InvalidOperationException) { Log("MOD skip " + slaveRef.Account.Name + ": Orders modificado durante snapshot"); continue; }
                    // Matched by Id among active states only; filled or cancelled copies are left
                    // alone.
                    var slaveCopy = slaveOrders.FirstOrDefault(o => o.Id == slaveRef.Id && IsActiveState(o.OrderState));
                    if (slaveCopy == null)
                    {
                        var solo = slaveOrders.FirstOrDefault(o => o.Id == slaveRef.Id);
                        Log(string.Format("MOD skip: slave '{0}' id={1} en {2} {3}", slaveRef.Name, slaveRef.Id, slaveRef.Account.Name,
                            solo != null ? "state=" + solo.OrderState + " no modificable" : "no encontrada"));
                        continue;
                    }
                    // Math.Max evita qty=0
                    int desiredQty = Math.Max(1, (int)Math.Round(m.Quantity * b.Ratio));
                    desiredQty = LimitarPorTopeContratos(b, m, desiredQty, "MOD");
                    if (desiredQty <= 0) { continue; }
                    bool changed = false;
                    // The 1e-9 tolerance keeps floating-point noise from sending pointless
                    // changes.
                    if (Math.Abs(slaveCopy.LimitPrice - m.LimitPrice) > 1e-9) { slaveCopy.LimitPriceChanged = m.LimitPrice; changed = true; }
                    if (Math.Abs(slaveCopy.StopPrice - m.StopPrice) > 1e-9) { slaveCopy.StopPriceChanged = m.StopPrice; changed = true; }
                    if (slaveCopy.Quantity != desiredQty) { slaveCopy.QuantityChanged = desiredQty; changed = true; }
                    if (changed)
                    {
                        // One Change call carries every changed field together.
                        slaveCopy.Account.Change(new[] { slaveCopy });
                        Log(string.Format("MOD {0} [{1}]: L={2} S={3} Q={4} <- master {5} L={6} S={7} Q={8}",
                            slaveCopy.Account.Name, slaveCopy.Name, m.LimitPrice, m.StopPrice, desiredQty,
                            m.Name, m.LimitPrice, m.StopPrice, m.Quantity));
                    }
                    else { Log("MOD nada que cambiar en " + slaveCopy.Account.Name + " [" + slaveCopy.Name + "]"); }
                }
                catch (Exception ex) { Log("MOD FAIL " + (slaveRef?.Account?.Name ?? "?") + " [" + slaveRef?.Name + "]: " + ex.Message); }
            }
        }

        // Cancela solo las copias aun activas; la entrada de orderMap la quita quien llama.
        private void CancelSlaveOrders(string masterKey)
        {
            // Keys with no entry are only logged.
            List<Order> slaves;
            if (!orderMap.TryGetValue(masterKey, out slaves))
            {
                Log("CANCEL skip: no slaves para key '" + masterKey + "'");
                return;
            }

            foreach (var slaveRef in slaves)
            {
                try
                {
                    List<Order> acctOrders;
                    try { acctOrders = slaveRef.Account.Orders?.ToList() ?? new List<Order>(); }
                    catch (InvalidOperationException) { Log("CANCEL skip " + slaveRef.Account.Name + ": Orders modificado durante snapshot"); continue; }
                    // Only copies still in an active state are cancelled; anything already filled
                    // or cancelled is skipped.
                    var slaveCopy = acctOrders.FirstOrDefault(o => o.Id == slaveRef.Id && IsActiveState(o.OrderState));
                    if (slaveCopy == null)
                    {
                        Log(string.Format("CANCEL skip: '{0}' id={1} en {2} — ya inactiva o no encontrada",
                            slaveRef.Name, slaveRef.Id, slaveRef.Account.Name));
                        continue;
                    }
                    // Cancel goes through the copy's own account.
                    slaveCopy.Account.Cancel(new[] { slaveCopy });
                    Log("CANCEL " + slaveCopy.Account.Name + ": '" + slaveCopy.Name + "' " + slaveCopy.Instrument?.MasterInstrument?.Name);
                }
                catch (Exception ex)
                {
                    Log("CANCEL FAIL " + slaveRef.Account.Name + " [" + slaveRef.Name + "]: " + ex.Message);
                }
            }
        }

        // ================== MIRROR LATE FILL ==================
        // Replica un fill tardío del master en cada esclava activa: market por el delta
        // escalado por el ratio.
        private void MirrorLateFill(Order m, int deltaQty)
        {
            // Uses the same gates as create except the anti-inversion trim, and always sends a
            // Market Day order.
            string bot = BotDeOrden(m);
            foreach (SlaveBinding sb in slaveBindings.Where(x => x.Master == m.Account).ToList())
            {
                if (!sb.Active) { Log("LATE skip " + sb.Account.Name + ": pausada"); continue; }
                if (sb.Ratio <= 0) { Log(string.Format("LATE skip {0}: ratio invalido ({1})", sb.Account.Name, sb.Ratio)); continue; }
                if (sb.Bots != null && (bot == null || !sb.Bots.Contains(bot))) { Log("LATE skip " + sb.Account.Name + ": el bot '" + (bot ?? "(sin estrategia)") + "' no esta en su lista"); continue; }
                // Example: a late delta of 2 at ratio 1.5 gives Round(3.0)=3.
                int qty = Math.Max(1, (int)Math.Round(deltaQty * sb.Ratio));
                if (EstrategiaOffEnSuGrupo(sb, m, bot, qty)) { Log("LATE skip " + sb.Account.Name + ": el bot '" + bot + "' esta OFF en su grupo '" + sb.Grupo + "'"); continue; }
                string motivo = ElbenoReplicator.MotivoOmitir(sb.Account, m, qty, Log);
                if (motivo != null) { Log("LATE " + motivo); continue; }
                qty = LimitarPorTopeContratos(sb, m, qty, "LATE");
                if (qty <= 0) continue;
                try
                {
                    // Late copies are not added to orderMap, so master modify or cancel never
                    // touches them.
                    Order mo = sb.Account.CreateOrder(
                        m.Instrument, m.OrderAction, OrderType.Market, OrderEntry.Manual,
                        TimeInForce.Day, qty, 0, 0, string.Empty,
                        TAG_PREFIX + "LATE_" + m.Id.ToString(), Globals.MaxDate, null);
                    sb.Account.Submit(new[] { mo });
                    Log(string.Format("LATE MIRROR {0}: {1} Market {2} {3} (delta master={4})",
                        sb.Account.Name, m.OrderAction, qty, m.Instrument.MasterInstrument?.Name ?? "?", deltaQty));
                }
                catch (Exception ex) { Log("LATE MIRROR FAIL " + sb.Account.Name + ": " + ex.Message); }
            }
        }

        // Cancela cualquier orden JBOTS del esclavo que todavía esté viva en este instrumento.
        private void CancelActiveReplOrders(Account acc, string instrName)
        {
            // A null account does nothing.
            if (acc == null) return;
            List<Order> ordersSnap;
            try { ordersSnap = acc.Orders == null ? new List<Order>() : acc.Orders.ToList(); }
            catch (InvalidOperationException)
            {
                Log("CLOSE_POS cancel skip " + acc.Name + ": Orders modificado durante snapshot");
                return;
            }
            // Matches by prefix and root instrument name only, so live copies of every master on
            // that instrument are cancelled, not just those of the closing order.
            foreach (Order o in ordersSnap.Where(x =>
                x != null
                && x.Name != null
                && x.Name.StartsWith(TAG_PREFIX)
                && x.Instrument?.MasterInstrument?.Name == instrName
                && (x.OrderState == OrderState.Accepted
                    || x.OrderState == OrderState.Working
                    || x.OrderState == OrderState.PartFilled
                    || x.OrderState == OrderState.Initialized
                    || x.OrderState == OrderState.TriggerPending)).ToList())
            {
                // Each cancel is tried separately, so one failure does not stop the rest.
                try
                {
                    acc.Cancel(new[] { o });
                    Log(string.Format("CLOSE_POS cancel orden viva {0} '{1}' {2}",
                        acc.Name, o.Name, o.OrderState));
                }
                catch (Exception ex)
                {
                    Log("CLOSE_POS cancel FAIL " + acc.Name + " '" + o.Name + "': " + ex.Message);
                }
            }
        }

        // CLEAN tracking de hermanas NATIVAS de OCO: pasan de orderMap a finishedMasterFilled
        // sin cancelarlas a mano.
        private void CleanSiblingTrackingByOco(Order filledMaster)
        {
            // Without an OCO there are no native siblings to clean.
            if (string.IsNullOrEmpty(filledMaster.Oco)) return;
            string exceptKey = KeyOf(filledMaster);
            // Keys are collected first and removed afterwards, because removing from orderMap
            // while enumerating it would throw.
            List<KeyValuePair<string, int>> toMove = new List<KeyValuePair<string, int>>();
            List<Order> ordersSnap;
            try
            {
                ordersSnap = filledMaster.Account?.Orders == null
                    ? new List<Order>()
                    : filledMaster.Account.Orders.ToList();
            }
            catch (InvalidOperationException)
            {
                Log("CLEAN OCO skip: Orders modificado durante snapshot");
                return;
            }
            foreach (KeyValuePair<string, List<Order>> kv in orderMap)
            {
                if (kv.Key == exceptKey) continue;
                // The sibling is found by key in the master account's snapshot; keys whose order
                // is no longer there are skipped.
                Order hermana = ordersSnap.FirstOrDefault(o => KeyOf(o) == kv.Key);
                if (hermana == null || hermana.Oco != filledMaster.Oco) continue;
                toMove.Add(new KeyValuePair<string, int>(kv.Key, hermana.Filled));
            }
            foreach (var p in toMove)
            {
                orderMap.Remove(p.Key);
                // Records the sibling's Filled as it stood in the snapshot.
                finishedMasterFilled[p.Key] = p.Value;
                Log("CLEAN tracking sibling master=" + p.Key + " (slave cancelada por OCO nativa, sin cancel manual)");
            }
        }

        // CANCEL-EN-ESCLAVAS: al llegar el fill de una orden master, cancelar las hermanas
        // de su bracket en las esclavas.
        //   Nivel 1 (OCO nativo) — hermanas con el mismo Oco.
        //   Nivel 2 (heurística) — mismo instrumento + action + qty, creada dentro de 5s del fill master.
        private void CancelSiblingsInSlaves(Order filledMaster)
        {
            // The filled order's own key is excluded so its copies stay tracked.
            string exceptKey = KeyOf(filledMaster);
            List<Order> ordersSnap;
            try
            {
                ordersSnap = filledMaster.Account == null
                    ? new List<Order>()
                    : (filledMaster.Account.Orders == null ? new List<Order>() : filledMaster.Account.Orders.ToList());
            }
            catch (InvalidOperationException)
            {
                Log("CANCEL siblings skip: Orders modificado durante snapshot");
                return;
            }

            // ---- Nivel 1: OCO nativo ----
            if (!string.IsNullOrEmpty(filledMaster.Oco))
            {
                // Level 1 matches orders tracked in orderMap whose master order has the same Oco.
                Log("DIAG → buscando hermanas OCO='" + filledMaster.Oco + "'");
                var toCancelOco = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, List<Order>> kv in orderMap)
                {
                    if (kv.Key == exceptKey) continue;
                    Order hermana = ordersSnap.FirstOrDefault(o => KeyOf(o) == kv.Key);
                    if (hermana == null || hermana.Oco != filledMaster.Oco) continue;
                    toCancelOco.Add(new KeyValuePair<string, int>(kv.Key, hermana.Filled));
                }
                Log(string.Format("DIAG → hermanas por OCO: {0}", toCancelOco.Count));
                foreach (var p in toCancelOco)
                {
                    // CancelSlaveOrders reads orderMap by key, so it must run before the entry is
                    // removed.
                    CancelSlaveOrders(p.Key);
                    orderMap.Remove(p.Key);
                    finishedMasterFilled[p.Key] = p.Value;
                }
                // The heuristic only runs when the OCO search finds nothing.
                if (toCancelOco.Count > 0) return;
            }

            // ---- Nivel 2: heurística por instrumento + action + qty + tiempo ----
            string mInstr = filledMaster.Instrument?.MasterInstrument?.Name ?? "";
            OrderAction mAction = filledMaster.OrderAction;
            int mQty = filledMaster.Quantity;
            // The five-second window is measured against the master order's Time.
            DateTime mTime = filledMaster.Time;
            Log(string.Format("DIAG → fallback heurístico bracket sin OCO, instr={0} action={1} qty={2} time={3:HH:mm:ss.fff}",
                mInstr, mAction, mQty, mTime));
            var toCancelHeur = new List<KeyValuePair<string, int>>();
            foreach (KeyValuePair<string, List<Order>> kv in orderMap)
            {
                if (kv.Key == exceptKey) continue;
                Order hermana = ordersSnap.FirstOrDefault(o => KeyOf(o) == kv.Key);
                if (hermana == null) continue;
                if (hermana.Instrument?.MasterInstrument?.Name != mInstr) continue;
                if (hermana.OrderAction != mAction) continue;
                if (hermana.Quantity != mQty) continue;
                // The window works in both directions because the absolute difference is used.
                if (Math.Abs((hermana.Time - mTime).TotalSeconds) > 5.0) continue; // solo entrada CREATE reciente
                // No reclamar una hermana ya filled.
                if (hermana.Filled > 0) continue;
                // Filled is always 0 here because of the check above.
                toCancelHeur.Add(new KeyValuePair<string, int>(kv.Key, hermana.Filled));
            }
            Log(string.Format("DIAG → hermanas heurísticas: {0}", toCancelHeur.Count));
            foreach (var p in toCancelHeur)
            {
                CancelSlaveOrders(p.Key);
                orderMap.Remove(p.Key);
                finishedMasterFilled[p.Key] = p.Value;
            }
        }

        // ================== ESTRATEGIAS Y ATM ==================
        // Nombre de la estrategia (bot) duena de la orden; null si la orden es manual o la
        // lleva un ATM.
        private static string NombreEstrategiaDe(Order o)
        {
            // The owner returned by DuenoAtm is cast to StrategyBase. A non-strategy owner, or one
            // whose type name contains "Atm" in any case, counts as no bot.
            StrategyBase duena = DuenoAtm(o) as StrategyBase;
            if (duena == null || duena.GetType().Name.IndexOf("Atm", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;
            // Falls back to the type name when Name is null.
            return duena.Name ?? duena.GetType().Name;
        }

        // Clave maestra|instrumento de la aduana y de la ventana de brackets.
        private static string ClaveMaestraInstr(Account maestra, string instrumento)
        {
            // A null master gives "|instrument".
            return (maestra != null ? maestra.Name : "") + "|" + instrumento;
        }

        // ATMs YA deshechos (las entradas de más de 60 s se purgan): sus brackets se filtran
        private bool EsBracketDeAtmDeshecho(Order o) { return ElbenoReplicator.EsBracketDeAtmDeshecho(atmsDeshechos, o); }

        // Aduana general (estrategia -> aprobada), copiada; vacia si aun no hay ninguna.
        public Dictionary<string, bool> GetEstrategias()
        {
            // Reads config under lockObj and returns a new dictionary, so the caller's edits never
            // reach config.Estrategias.
            lock (lockObj)
            {
                ReplicatorConfig c = config;
                return c != null && c.Estrategias != null ? new Dictionary<string, bool>(c.Estrategias) : new Dictionary<string, bool>();
            }
        }

        // ================== TOPE DE CONTRATOS ==================
        // Cupo usado por la cuenta en la raíz desde el ultimo REARMAR (minis x10).
        public int CupoUsadoCuenta(Account acc, string raiz)
        {
            // rearmeSeq goes by ref so the helper can update this class's sequence.
            return ElbenoReplicator.CupoUsadoCuenta(cupoBase, ref rearmeSeq, acc, raiz);
        }

        private void EnsureCupoDelDia()
        {
            // Passes this class's quota state by ref, plus Log and OnStateChanged for notices.
            ElbenoReplicator.EnsureCupoDelDia(ref ultimoDiaCupoContratos, cuentasEnTope, cupoBase, ref rearmeSeq, Log, OnStateChanged);
        }

        // Cupo µ/mini de la esclava (el de su grupo); con su maestra (o el global) en tope solo pasa lo que no abre.
        private int LimitarPorTopeContratos(SlaveBinding s, Order m, int qty, string quien)
        {
            // The day check runs before every limit, so each cap decision uses the current day's
            // quota.
            EnsureCupoDelDia();
            // The cap flag passed in is true for the global cap or for the slave's own master cap.
            return ElbenoReplicator.LimitarPorTopeContratos(config, s.Account, m.Instrument, m.OrderAction, qty, quien,
                TopeAlcanzadoMaestra(s.Master), cuentasEnTope, CupoUsadoCuenta, Log, OnStateChanged);
        }

        // REARMAR (al Guardar y aplicar): tope global, maestras y cuentas, con cupo nuevo.
        private void RearmarTopeContratos()
        {
            // Does nothing unless some global, master or account cap is marked.
            if (!ElbenoReplicator.HayTopeQueRearmarEn(topeAlcanzado, maestrasEnTope, cuentasEnTope)) return;
            // The global flag is cleared here; the master and account sets are reset by the
            // helper.
            topeAlcanzado = false;
            topeMotivo = "";
            ElbenoReplicator.RearmarTopeContratos(maestrasEnTope, cupoBase, ref rearmeSeq, cuentasEnTope, Log, OnStateChanged);
        }

        /// <summary>
        /// With groups and a known master, the cap is marked on that master alone; otherwise it
        /// sets the global cap. Each case notifies only the first time.
        /// </summary>
        void MarcarTopeAlcanzado(string motivo, Account maestra = null)
        {
            // Con grupos el tope se marca por maestra y se avisa una sola vez.
            if (maestra != null && JRGrupos.HayGrupos(config))
            {
                bool nuevo;
                // HashSet.Add returns false when the name is already there, which ends the call
                // without a second notice.
                lock (maestrasEnTope) nuevo = maestrasEnTope.Add(maestra.Name);
                if (!nuevo) return;              // ya avisado
                topeMotivo = maestra.Name + " · " + motivo;
                // Exceptions from the UI callback are swallowed so marking the cap cannot fail.
                try { OnStateChanged?.Invoke(); } catch { }   // repintar
                return;
            }
            // Once set, the global cap stays until RearmarTopeContratos clears it.
            if (topeAlcanzado) return;
            topeAlcanzado = true;
            topeMotivo = motivo ?? "";
            try { OnStateChanged?.Invoke(); } catch { }
        }

        bool TopeAlcanzadoMaestra(Account m)
        {
            // The global cap blocks every master.
            if (topeAlcanzado) return true;            // tope global
            if (m == null) return false;
            lock (maestrasEnTope) return maestrasEnTope.Contains(m.Name);
        }

        // ================== TOPE DE PERDIDA ==================
        // La vigilancia del Manual sobre las cuentas, marcas y panicos de esta clase.
        private void VigilarTope()
        {
            // The watched accounts come through a lambda, so they are built from masterAccounts,
            // the current bindings and config when the helper calls it. topeDisparado and
            // topeBaselineDia go by ref so the helper can update them.
            ElbenoReplicator.VigilarTope(config, () => ElbenoReplicator.CuentasVigiladas(lockObj, masterAccounts, slaveBindings.Select(b => b.Account), config),
                CuentaEnPanico, panicoEnCurso, panicoTotal, ref topeDisparado, topeDisparadoGrupos, topeSoloRegistroAvisado,
                topeBaseline, ref topeBaselineDia, EnsureCupoDelDia, Panico, PanicoGrupo, Log);
        }

        // True si el grupo ya disparó su PANICO por tope de pérdida.
        public bool GrupoConTopeDisparado(string grupo)
        {
            // A null group is looked up as the empty string.
            lock (topeDisparadoGrupos) return topeDisparadoGrupos.Contains(grupo ?? "");
        }

        // ================== PANICO Y GUARDIA ==================
        // Guardia y panico: la logica es la del Manual, sobre las marcas de esta clase.
        private bool HayProgresoDeCierre(Account acc, List<Position> posiciones)
        {
            // Delegates with this class's guard marks, qtyPasadaGuardia and cicloCierre.
            return ElbenoReplicator.HayProgresoDeCierre(qtyPasadaGuardia, cicloCierre, acc, posiciones, Log);
        }

        private bool PuedoAplanar(string cuenta)
        {
            // Uses this class's per-account flatten times.
            return ElbenoReplicator.PuedoAplanar(ultimoFlattenCuenta, cuenta);
        }

        private void AplanarPorInstrumento(Account acc, List<Instrument> insts, string etiqueta)
        {
            // The flatten logic is entirely the helper's; this class passes only its Log.
            ElbenoReplicator.AplanarPorInstrumento(acc, insts, etiqueta, Log);
        }

        private bool HayPanicoActivoEnOtroReplicador()
        {
            // Passes this type's name to the helper.
            return ElbenoReplicator.HayPanicoActivoEnOtroReplicador(GetType().Name);
        }
    }
}
