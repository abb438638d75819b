#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NinjaTrader.Cbi;
using OrderType = NinjaTrader.Cbi.OrderType;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.SuperDom;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        private void UnwireMaster()
        {
            // Vaciado TOTAL al desenganchar la maestra: todo el estado lleva el nombre
            // de la cuenta vieja, así que si el arranque salta a mitad de trade, la señal se
            // descarta por "inválida" en vez de llegar a órdenes vivas de la cuenta nueva con
            // qty de la vieja. El Centinela y la alineación ya no aplican.
            List<SlaveBinding> slavesADesenganchar;
            lock (lockObj)
            {
                // Both arrays are merged and deduplicated, so every master is detached once,
                // including one that is wired but no longer configured or the other way round.
                // Errors while detaching are swallowed, so one bad account does not stop the rest.
                foreach (var m in masterAccounts.Concat(mastersWired).Distinct())
                    try { m.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                masterAccounts = new NinjaTrader.Cbi.Account[0];
                mastersWired = new NinjaTrader.Cbi.Account[0];
                wiredAtPorMaestra.Clear();
                familiasPendientes.Clear();
                // Bindings are copied under the lock so the slave handlers can be detached after
                // it is released.
                slavesADesenganchar = new List<SlaveBinding>(slaveBindings);
                finishedMasterFilled.Clear();
                orderMap.Clear();
                masterToSlaveOco.Clear();
                slaveNetPos.Clear();
                countedSlaveQty.Clear();
            }
            foreach (var b in slavesADesenganchar)
                try { b.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { }
            wired = false;
            lastBlockReason = null;
            // El sello, los cupos por cuenta y la alineación avisada NO se borran: el sello
            // describe la CONFIG ELEGIDA, no la cuenta — quitar la maestra no permite pasar
            // con la config rota, y así al reenganchar no arranca en blanco (antes con sello
            // nulo todo se desenganchaba enseguida).
        }

        // ---------------------------------------------------------------
        // Desengancha SOLO la familia de una cuenta maestra. Las demás familias
        // siguen enganchadas: borrar TODAS las suscripciones aquí era el fallo (una cuenta
        // inconexa arrastraba a las sanas y se echaban las copias abajo todas juntas).
        // ---------------------------------------------------------------
        private void DesengancharFamilia(string nombreMaestra)
        {
            NinjaTrader.Cbi.Account maestra;
            List<SlaveBinding> bindingsFamilia;
            lock (lockObj)
            {
                maestra = mastersWired.Concat(masterAccounts)
                    .FirstOrDefault(m => string.Equals(m.Name, nombreMaestra,
                        StringComparison.OrdinalIgnoreCase));
                // An unknown master still has its pending entry removed, so a stale pending notice
                // does not keep asking for a rewire.
                if (maestra == null) { familiasPendientes.Remove(nombreMaestra ?? ""); return; }
                try { maestra.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                mastersWired  = mastersWired.Where(m => m != maestra).ToArray();
                masterAccounts = masterAccounts.Where(m => m != maestra).ToArray();
                wiredAtPorMaestra.Remove(maestra.Name);
                familiasPendientes.Remove(maestra.Name);
                bindingsFamilia = slaveBindings.Where(sb => sb.Master == maestra).ToList();
                // Bindings are removed inside the lock, but the slave handlers are detached
                // outside it. This keeps lockObj from being held while the platform raises or
                // removes events.
                foreach (var b in bindingsFamilia) slaveBindings.Remove(b);
                // Estado de la familia desenganchada (orderMap lleva la cuenta en sus
                // claves "OCO|esclava" y en las claves de REVERT, todas con el nombre).
                var nombresEsc = new HashSet<string>(bindingsFamilia.Select(b => b.Account.Name),
                    StringComparer.Ordinal);
                // orderMap entries are removed when any mapped order belongs to one of the
                // family's followers. The keys themselves are not parsed, so both the
                // "OCO|follower" keys and the revert keys are covered.
                foreach (var k in orderMap.Where(kv => kv.Value != null && kv.Value.Any(o =>
                             o != null && o.Account != null
                             && nombresEsc.Contains(o.Account.Name))).Select(kv => kv.Key).ToList())
                    orderMap.Remove(k);
                // slaveNetPos keys start with the follower name before the first '|'.
                // countedSlaveQty keys start with it before the first ':'. A follower name that
                // itself contains the separator would not match.
                foreach (var k in slaveNetPos.Keys.Where(k2 =>
                             nombresEsc.Contains(k2.Split('|')[0])).ToList())
                    slaveNetPos.Remove(k);
                foreach (var k in countedSlaveQty.Keys.Where(k2 =>
                             nombresEsc.Contains(k2.Split(':')[0])).ToList())
                    countedSlaveQty.Remove(k);
                // masterToSlaveOco keys are prefixed with the master name and '|'. The match is
                // ordinal, while the master lookup above ignores case.
                foreach (var k in masterToSlaveOco.Keys.Where(k2 =>
                             k2.StartsWith(maestra.Name + "|", StringComparison.Ordinal)).ToList())
                    masterToSlaveOco.Remove(k);
                // finishedMasterFilled NO se toca: es por maestra y el nombre no se reusa.
            }
            foreach (var b in bindingsFamilia)
                try { b.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { }
            Log("GRUPOS: familia de '" + nombreMaestra + "' DESENGANCHADA (" + bindingsFamilia.Count
                + " esclava(s)); el resto de grupos sigue enganchado.");
            // Only the families that are still wired keep wired true. Once the last family is
            // unhooked, the add-on counts as unwired.
            wired = mastersWired.Length > 0;
        }

        // ---------------------------------------------------------------
        // Lista de desalineos para la interfaz: vacía si todo alineado o Centinela
        // inactivo; si no, una línea por grupo con la razón (BLOQUEADO = no replicará).
        // ---------------------------------------------------------------
        public System.Collections.Generic.List<string> AvisosAlineado()
        {
            return AvisosAlineado(config);
        }

        // El de Bots lo usa con su propia config.
        internal static System.Collections.Generic.List<string> AvisosAlineado(ReplicatorConfig config)
        {
            var res = new System.Collections.Generic.List<string>();
            try
            {
                var c = config; if (c == null) return res;
                var est = JRCentinela.Estado();
                // Without a seal, no alignment list is produced. Any failure also yields an empty
                // list, so the interface shows no warnings.
                if (!est.Sellado) return res;
                foreach (var g in JRGrupos.Efectivos(c).Where(x => !string.IsNullOrWhiteSpace(x.Master))
                             .GroupBy(x => x.Master, StringComparer.OrdinalIgnoreCase))
                    res.AddRange(JRCentinela.Desalineos(c, est, g.SelectMany(x => x.Cuentas())));
            }
            catch { }
            return res;
        }

        // ---------------------------------------------------------------
        // Alineación CONSTANTE con el Centinela. Mientras la familia esté enganchada
        // se vigila cada ~10s; si deja de estar alineada con el sello y está plana, se
        // DESENGANCHA en ese mismo tick.
        // ---------------------------------------------------------------
        private void VigilarCentinela()
        {
            try
            {
                var c = config;
                if (c == null || !c.Enabled) return;
                // Throttled to one check every 10 seconds. The timestamp is updated before the
                // work, so a failing check still waits a full interval.
                if ((DateTime.Now - ultimoChequeoCentinela).TotalSeconds < 10) return;
                ultimoChequeoCentinela = DateTime.Now;
                var est = JRCentinela.Estado();
                // ToList takes a snapshot because DesengancharFamilia replaces mastersWired during
                // the loop.
                foreach (var m in mastersWired.ToList())
                {
                    List<NinjaTrader.Cbi.Account> miembros;
                    lock (lockObj)
                    {
                        miembros = new List<NinjaTrader.Cbi.Account> { m };
                        miembros.AddRange(slaveBindings.Where(b => b.Master == m)
                            .Select(b => b.Account));
                    }
                    var malas = JRCentinela.Desalineos(c, est, miembros.Select(a => a.Name));
                    if (malas.Count == 0) { avisoDesalineadaConPos.Remove(m.Name); continue; }
                    // CON POSICIONES no se desengancha: avisa (como mucho cada 5 min)
                    // y sigue replicando hasta que queden planas (se desengancha entonces).
                    // Sin posiciones, como siempre.
                    bool conPos = miembros.Any(a =>
                    {
                        try
                        {
                            var lst = a.Positions?.ToList() ?? new List<Position>();
                            return lst.Any(p => p != null && p.MarketPosition
                                != MarketPosition.Flat);
                        }
                        catch { return true; } // leída rara -> mejor conservador
                    });
                    if (conPos)
                    {
                        // The warning repeats at most every 5 minutes for each master. It is
                        // cleared once the family aligns again, so a later misalignment warns
                        // right away.
                        if (avisoDesalineadaConPos.TryGetValue(m.Name, out DateTime prevA)
                            && (DateTime.Now - prevA).TotalMinutes < 5) continue;
                        avisoDesalineadaConPos[m.Name] = DateTime.Now;
                        Log("⛔ ALINEADO: la familia de " + m.Name + " ya no esta alineada con"
                            + " el sello del Centinela (" + malas[0] + "). HAY POSICIONES:"
                            + " sigo replicando SOLO hasta que este plana; entonces la"
                            + " desengancho. Iguala tu stop de emergencia con el sello del"
                            + " Centinela.");
                        continue;
                    }
                    Log("⛔ ALINEADO: la familia de " + m.Name + " ya no esta alineada con el"
                        + " sello del Centinela. Esta plana: la DESENGANCHO hasta que iguales"
                        + " tu stop de emergencia (y tu cupo) con el sello.");
                    DesengancharFamilia(m.Name);
                    // Aviso persistente (el botón REARMAR NO reengancha una familia por esto:
                    // hace falta igualar el stop / RReal a mano).
                    MarcarPendiente(m.Name, "ALINEADO: " + string.Join(" ", malas),
                        malas.Select(x => "   · " + x).ToArray());
                }
                bool hayPendientesAlineado;
                // Any family pending for an alignment reason triggers a rewire attempt. Whether it
                // actually gets rewired is decided inside TryWireAccounts.
                lock (lockObj) hayPendientesAlineado = familiasPendientes.Values.Any(v => v.StartsWith("ALINEADO"));
                if (hayPendientesAlineado) TryWireAccounts();
            }
            catch (Exception ex) { try { Log("VigilarCentinela ERROR: " + ex.Message); } catch { } }
        }

        // Todas las cuentas relevantes: maestras, esclavas y cualquiera de los grupos efectivos.
        private System.Collections.Generic.List<NinjaTrader.Cbi.Account> CuentasVigiladas()
        {
            return CuentasVigiladas(lockObj, masterAccounts, slaveBindings.Select(b => b.Account), config);
        }

        // El de Bots lo usa con sus maestras y esclavas (las esclavas se recorren bajo lockObj).
        internal static System.Collections.Generic.List<NinjaTrader.Cbi.Account> CuentasVigiladas(object lockObj,
            System.Collections.Generic.IEnumerable<NinjaTrader.Cbi.Account> masterAccounts,
            System.Collections.Generic.IEnumerable<NinjaTrader.Cbi.Account> esclavas, ReplicatorConfig c)
        {
            var set = new System.Collections.Generic.List<NinjaTrader.Cbi.Account>();
            lock (lockObj)
            {
                foreach (var m in masterAccounts) if (!set.Contains(m)) set.Add(m);
                foreach (var a in esclavas) if (!set.Contains(a)) set.Add(a);
            }
            if (c != null)
            {
                var nombres = new System.Collections.Generic.List<string>();
                foreach (var g in JRGrupos.Efectivos(c)) nombres.AddRange(g.Cuentas());
                lock (NinjaTrader.Cbi.Account.All)
                {
                    foreach (var nombre in nombres.Distinct())
                    {
                        // The name match here is case-sensitive. CuentasDeGrupos deduplicates
                        // names ignoring case but still looks them up with ==.
                        var a = NinjaTrader.Cbi.Account.All.FirstOrDefault(x => x.Name == nombre);
                        if (a != null && !set.Contains(a)) set.Add(a);
                    }
                }
            }
            return set;
        }

        // Cuentas de los grupos dados (motor por grupo — cada grupo con los suyos).
        internal static System.Collections.Generic.List<NinjaTrader.Cbi.Account> CuentasDeGrupos(
            System.Collections.Generic.IEnumerable<JRGrupoEf> grupos)
        {
            var set = new System.Collections.Generic.List<NinjaTrader.Cbi.Account>();
            var nombres = grupos.SelectMany(g => g.Cuentas())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            lock (NinjaTrader.Cbi.Account.All)
            {
                foreach (var nombre in nombres)
                {
                    var a = NinjaTrader.Cbi.Account.All.FirstOrDefault(x => x.Name == nombre);
                    if (a != null && !set.Contains(a)) set.Add(a);
                }
            }
            return set;
        }

        // Cambio de día: el reinicio es POR DÍA, no por arranque (antes, cerrar y abrir el
        // programa en mitad de día dejaba tapadas las cuentas que ya habían gastado su
        // cupo). Al cambiar la fecha el día no puede estar cerrado: se vacían las cuentas
        // bloqueadas para que solo vuelvan a tapar si REALMENTE vuelven a llegar al tope.
        private void EnsureCupoDelDia()
        {
            EnsureCupoDelDia(ref ultimoDiaCupoContratos, cuentasEnTope, cupoBase, ref rearmeSeq, Log, OnStateChanged);
        }

        // El de Bots lo usa con sus propias marcas.
        internal static void EnsureCupoDelDia(ref DateTime ultimoDiaCupoContratos, System.Collections.Generic.HashSet<string> cuentasEnTope,
            System.Collections.Generic.Dictionary<string, int[]> cupoBase, ref int rearmeSeq, Action<string> log, Action onStateChanged)
        {
            DateTime hoy = DateTime.Now.Date;
            // Runs once per calendar day on the local clock. Accounts blocked at their cap are
            // released when the date changes, not when the program restarts.
            if (hoy == ultimoDiaCupoContratos) return;
            bool hubo;
            lock (cuentasEnTope) { hubo = cuentasEnTope.Count > 0; cuentasEnTope.Clear(); }
            // rearmeSeq is bumped under the cupoBase lock so that code reading it under that lock
            // sees the day change.
            lock (cupoBase) { rearmeSeq++; }
            ultimoDiaCupoContratos = hoy;
            if (hubo)
            {
                log("TOPE CONTRATOS: nuevo dia — cuentas bloqueadas por cupo agotado, liberadas automaticamente.");
                try { onStateChanged?.Invoke(); } catch { }
            }
        }

        // ---------------------------------------------------------------
        // TOPE DE CONTRATOS POR CUENTA (por-cuenta si está marcado, si no el GLOBAL de
        // Ajustes→Cuentas). Devuelve la qty que aún cabe hasta el tope; el resto se
        // recorta (el traspié desaparece: en vez de COE rechazado) y siguen las demás cuentas.
        // ---------------------------------------------------------------
        private int LimitarPorTopeContratos(NinjaTrader.Cbi.Account acc, NinjaTrader.Cbi.Instrument instr,
                                            NinjaTrader.Cbi.OrderAction accion, int qty, double ratio, string quien)
        {
            var c = config;
            EnsureCupoDelDia();
            return LimitarPorTopeContratos(c, acc, instr, accion, qty, quien, topeAlcanzado || MaestraEnTopeDe(acc),
                cuentasEnTope, CupoUsadoCuenta, Log, OnStateChanged);
        }

        // El de Bots lo usa con sus propias marcas: maestraEnTope = el tope global o el de la
        // maestra de la cuenta.
        internal static int LimitarPorTopeContratos(ReplicatorConfig c, NinjaTrader.Cbi.Account acc, NinjaTrader.Cbi.Instrument instr,
            NinjaTrader.Cbi.OrderAction accion, int qty, string quien, bool maestraEnTope,
            System.Collections.Generic.HashSet<string> cuentasEnTope, Func<NinjaTrader.Cbi.Account, string, int> cupoUsado,
            Action<string> log, Action onStateChanged)
        {
            try
            {
                bool enTope; lock (cuentasEnTope) enTope = cuentasEnTope.Contains(acc.Name);
                // If the global flag, this account, or its master is at the cap, only orders that
                // open something are blocked. Reductions always pass.
                if (maestraEnTope || enTope)
                {
                    // Passing 0 as the fallback means an unreadable position counts as opening
                    // nothing. A blocked account can still send closes and stops even when its
                    // positions cannot be read.
                    if (CuantoAbre(acc, instr?.MasterInstrument?.Name ?? "", accion, qty, 0) <= 0)
                        return qty; // no abre nada: cierres y stops pasan
                    log("TOPE CONTRATOS: " + acc.Name + " sin cupo y pendiente de REARMAR - " + quien + " BLOQUEADA. Las demas cuentas siguen.");
                    return 0;
                }
                int cm = 0, cmi = 0;
                if (c != null) JRGrupos.TopesContratos(c, acc.Name, out cm, out cmi);
                // With no config, or both caps at zero or below, no cap applies and the full
                // quantity passes.
                if (c == null || (cm <= 0 && cmi <= 0)) return qty; // apagado o sin contratos
                var raiz = instr?.MasterInstrument?.Name ?? "";
                // Lo que no abre (solo reduce o cierra posición) no se frena nunca por tope.
                if (CuantoAbre(acc, raiz, accion, qty, 0) <= 0) return qty;
                int tope = JRContratos.TopeDe(raiz, cm, cmi);
                // A zero or negative cap for this root means no limit applies to it.
                if (tope <= 0) return qty;
                // Apagado GLOBAL del tipo (Ajustes → Cuentas): MNQ/MYM o NQ/YM sin capital para
                // Micros/Minis. Apagarlo aquí manda SIEMPRE — aunque la cuenta lleve el tope en la
                // otra unidad y aunque el conteo diga 0 —, que si no se abriría igual mandando la
                // orden y rechazándola en el broker (y con un toast rojo por copia).
                bool esMicro = JRContratos.EsMicro(raiz);
                // The && operators bind before ||. This reads as "micro with micros off" or "mini
                // with minis off". It runs after the null check above, so c is not null here.
                if (esMicro && !c.UsarMicros || !esMicro && !c.UsarMinis)
                {
                    log("⛔ TOPE CONTRATOS: " + raiz + " es " + JRContratos.Etiqueta(raiz)
                        + " y ese tipo esta APAGADO en Ajustes — " + quien + " BLOQUEADA.");
                    return 0;
                }
                // Cuenta OBLIGADA a controlar esta unidad (Micro/Mini) y sin su tope escrito = SIN
                // MOVIDA: no se deduce nada de la otra unidad, la cuenta queda bloqueada.
                if (esMicro && cm <= 0 || !esMicro && cmi <= 0)
                {
                    log("⛔ TOPE CONTRATOS: " + raiz + " es " + JRContratos.Etiqueta(raiz)
                        + " y no tiene tope propio. No deduzco nada — " + quien
                        + " BLOQUEADA. Escribe el tope de " + JRContratos.Etiqueta(raiz)
                        + " en Ajustes.");
                    return 0;
                }
                // El contador trabaja en MICROS: un Mini son 10 Micros, así que el tope de Minis
                // se pasa a micros y lo que quede se vuelve a la unidad de la orden.
                if (!JRContratos.EsMicro(raiz)) tope *= 10;
                var abierta = cupoUsado(acc, raiz);
                var quedan = tope - abierta;
                // Integer division truncates toward zero. A leftover below one mini, or a negative
                // one, ends up at zero or below and blocks the order.
                if (!JRContratos.EsMicro(raiz)) quedan /= 10;
                if (quedan <= 0)
                {
                    log(string.Format("⛔ TOPE CONTRATOS {0}: {1} ya en {2} ({3}, tope {4}) — {5} BLOQUEADA",
                        acc.Name, raiz, abierta, JRContratos.Etiqueta(raiz), tope, quien));
                    // Only a full exhaustion marks the account. A trimmed order leaves it
                    // unmarked, so later orders are checked again.
                    lock (cuentasEnTope) cuentasEnTope.Add(acc.Name);
                    try { onStateChanged?.Invoke(); } catch { }
                    return 0;
                }
                if (qty > quedan)
                {
                    log(string.Format("⚠ TOPE CONTRATOS {0}: {1} recortado {2}→{3} (abierta {4}, tope {5} {6})",
                        acc.Name, raiz, qty, quedan, abierta, tope, JRContratos.Etiqueta(raiz)));
                    return quedan;
                }
                return qty;
            }
            catch (Exception ex) { log("TOPE CONTRATOS error: " + ex.Message); return qty; }
        }

        // Anota contratos + P&L por cuenta como mucho una vez por minuto (no spamea: la
        // curva se muestrea cada minuto, no por cada orden).
        private void MuestrearHistorial()
        {
            try
            {
                var ahora = DateTime.Now;
                // The timestamp is set before the config check, so samples stay at least 60
                // seconds apart even when there is nothing to record.
                if ((ahora - ultimoHistorial).TotalSeconds < 60) return;
                ultimoHistorial = ahora;
                var c = config; if (c == null) return;
                var cuentas = new System.Collections.Generic.List<string>();
                // Each account is recorded once per sample, even if it belongs to several groups.
                foreach (var g in JRGrupos.Efectivos(c)) foreach (var nombre in g.Cuentas()) if (!cuentas.Contains(nombre)) cuentas.Add(nombre);
                foreach (var nombre in cuentas)
                {
                    NinjaTrader.Cbi.Account acc;
                    lock (NinjaTrader.Cbi.Account.All) acc = NinjaTrader.Cbi.Account.All.FirstOrDefault(a => a.Name == nombre);
                    if (acc == null) continue;
                    double rPnL = 0, uPnL = 0, cash = 0;
                    // Each value is read separately and stays 0 if its read fails. A failure in
                    // one metric does not drop the others.
                    try { rPnL = acc.Get(NinjaTrader.Cbi.AccountItem.RealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar); } catch { }
                    try { uPnL = acc.Get(NinjaTrader.Cbi.AccountItem.UnrealizedProfitLoss, NinjaTrader.Cbi.Currency.UsDollar); } catch { }
                    try { cash = acc.Get(NinjaTrader.Cbi.AccountItem.CashValue, NinjaTrader.Cbi.Currency.UsDollar); } catch { }
                    int[] conteo = JRHistorial.LeerConteo(nombre);
                    // The total passed is realized plus unrealized P&L. For example, realized 120
                    // and unrealized -45 give 75.
                    JRHistorial.Anotar(nombre, ahora, rPnL + uPnL, rPnL, uPnL, cash, conteo[0], conteo[1]);
                }
            }
            catch { }
        }

        public string[] CuentasEnTope { get { lock (cuentasEnTope) return cuentasEnTope.ToArray(); } }
        /// <summary>
        /// This is true when the global cap flag is set or any master is at its cap.
        /// </summary>
        public bool TopeContratosAlcanzado { get { if (topeAlcanzado) return true; lock (maestrasEnTope) { return maestrasEnTope.Count > 0; } } }
        public string TopeContratosMotivo { get { return topeMotivo; } }

        // Copia de las ordenes de la cuenta. La coleccion puede cambiar mientras se lee, asi que
        // se intenta hasta 3 veces, como las posiciones en CuantoAbre; null si no se pudo leer.
        internal static List<Order> OrdenesDe(NinjaTrader.Cbi.Account acc)
        {
            for (int intento = 0; intento < 3; intento++)
            {
                try { return acc.Orders?.ToList() ?? new List<Order>(); }
                catch (InvalidOperationException) { Thread.Sleep(15); }
            }
            return null;
        }

        // ¿Cuánto de la orden ABRE en la cuenta? Se lee el neto de la raíz en sus
        // posiciones (hasta 3 intentos: la lectura puede fallar); lo que solo reduce el neto no
        // cuenta. Si no se puede leer: siNoSeLee si se da (>= 0), si no la qty entera.
        internal static int CuantoAbre(NinjaTrader.Cbi.Account acc, string raiz,
                                      NinjaTrader.Cbi.OrderAction accion, int qty, int siNoSeLee = -1)
        {
            int neto = 0;
            bool leido = false;
            // Up to 3 reads with a 15 ms pause after each failure. neto is reset on every attempt,
            // so a partial sum from a failed read is never used.
            for (int intento = 0; intento < 3 && !leido; intento++)
            {
                try
                {
                    neto = 0;
                    var posiciones = acc.Positions?.ToArray();
                    if (posiciones != null)
                    {
                        foreach (var p in posiciones)
                        {
                            if (p == null || p.Instrument?.MasterInstrument?.Name != raiz) continue;
                            if (p.MarketPosition == MarketPosition.Long) neto += p.Quantity;
                            else if (p.MarketPosition == MarketPosition.Short) neto -= p.Quantity;
                        }
                    }
                    leido = true;
                }
                catch { Thread.Sleep(15); }
            }
            diagCuantoAbre = leido ? string.Format("pos {0} leida={1}", raiz, neto) : "pos " + raiz + " ILEGIBLE";
            // When the position cannot be read, the caller's fallback is used if it is 0 or more.
            // Otherwise the whole quantity is treated as opening.
            if (!leido) return siNoSeLee >= 0 ? siNoSeLee : qty;
            bool compra = accion == OrderAction.Buy || accion == OrderAction.BuyToCover;
            if (neto == 0) return qty;
            // If the order is on the same side as the net position, all of it opens. If it is on
            // the opposite side, only the part beyond the net opens. For example, net +3 long and
            // a sell of 5 gives 5 - 3 = 2 opened. A sell of 2 against the same net gives 0.
            if (neto > 0 == compra) return qty;
            return Math.Max(0, qty - Math.Abs(neto));
        }
    }
}
