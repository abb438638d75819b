/*
 * Replicates orders from a master account into its slave accounts and keeps the slave side
 * consistent afterwards. CreateSlaveOrders handles two cases. A manual close-position market order
 * cancels the slaves' tagged live orders and closes each slave's counted net. Any other order gets
 * its OCO id translated and goes to SubmitIndividualSlaveOrders, which scales quantities, submits,
 * and records the slave orders in orderMap under the master's key. OnSlaveOrderUpdate watches
 * tagged slave fills under lockObj: it feeds slaveNetPos through UpdateSlaveNetPos and resizes or
 * cancels OCO siblings. Master fill handling moves orderMap entries into finishedMasterFilled, and
 * ReconciliarParcialCancelado and MirrorLateFill send market orders to close fill gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.Data;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        // ================== AUTO-CANCEL SLAVE OCO SIBLING ==================
        private void OnSlaveOrderUpdate(object sender, OrderEventArgs e)
        {
            // The whole handler is wrapped so that any exception is only logged and never escapes
            // the order event.
            try
            {
                Order ord = e.Order;
                if (ord == null || ord.Instrument == null) return;
                // Every order this code creates is named with TAG_PREFIX, so only replicated
                // orders pass and the slave's own manual orders are ignored.
                if (string.IsNullOrEmpty(ord.Name) || !ord.Name.StartsWith(TAG_PREFIX))
                    return;

                // Filled or PartFilled
                if (ord.OrderState != OrderState.Filled && ord.OrderState != OrderState.PartFilled)
                    return;

                // lockObj serializes the counter update and the sibling handling, so overlapping
                // fill events do not interleave their dictionary and order writes.
                lock (lockObj)
                {
                    // This runs for both PartFilled and Filled, before any OCO check, and counts
                    // only fill not yet seen. For example, PartFilled at 2 and then Filled at 5
                    // adds 2 and then 3.
                    UpdateSlaveNetPos(ord);

                    // A partial fill with an OCO ends at the return below. A partial fill without
                    // an OCO falls through and stops at the Filled check.
                    if (ord.OrderState == OrderState.PartFilled &&
                        !string.IsNullOrEmpty(ord.Oco))
                    {
                        // Fill parcial: ajustar las hermanas OCO activas a la cantidad restante.
                        int restante = ord.Quantity - ord.Filled;
                        // For example, Quantity 5 with Filled 2 gives restante 3, and each active
                        // sibling is changed to 3. At restante 0 nothing is resized.
                        if (restante > 0)
                        {
                            // The o.Quantity != restante filter skips siblings that are
                            // already resized, so repeated partial-fill events do not send
                            // redundant Change requests. If the account's order collection keeps
                            // changing through OrdenesDe's three reads, this event resizes nothing.
                            List<Order> siblingsParciales = OrdenesDe(ord.Account)?
                                .Where(o => o != null
                                         && o != ord
                                         && o.Oco == ord.Oco
                                         && IsActiveState(o.OrderState)
                                         && o.Quantity != restante)
                                .ToList();
                            // If OrdenesDe returns null, the ?. leaves the list null and the loop
                            // runs over an empty list instead.
                            foreach (Order other in siblingsParciales ?? new List<Order>())
                            {
                                // Each sibling has its own try, so one failed Change is logged and
                                // the rest are still resized.
                                try
                                {
                                    // The new quantity goes in QuantityChanged before Change is
                                    // called, because Change sends the order's changed values.
                                    other.QuantityChanged = restante;
                                    ord.Account.Change(new[] { other });
                                    Log(string.Format("[SLAVE] PARCIAL {0} '{1}' {2}/{3}: recorto hermana '{4}' a {5}",
                                        ord.Account.Name, ord.Name, ord.Filled, ord.Quantity, other.Name, restante));
                                }
                                catch (Exception ex)
                                {
                                    Log("[SLAVE] PARCIAL recorte FAIL " + other.Name + ": " + ex.Message);
                                }
                            }
                        }
                        // Partial fills never reach the cancel path, whether or not a resize
                        // happened.
                        return;
                    }

                    // Complete fill path (Filled): cancel all other active OCO siblings.
                    if (ord.OrderState != OrderState.Filled)
                        return;
                    // Without an OCO id there is no group to cancel; the counter was already
                    // updated above.
                    if (string.IsNullOrEmpty(ord.Oco))
                        return;

                    Log(string.Format("[SLAVE] FILL detected {0} '{1}' {2} {3} @{4} OCO={5}",
                        ord.Account.Name, ord.Name, ord.OrderAction, ord.Filled,
                        ord.AverageFillPrice, ord.Oco));

                    List<Order> siblings;
                    // Account.Orders is enumerated live here. If it changes during ToList, the
                    // exception drops cancellation for this event and nothing retries it.
                    try
                    {
                        siblings = ord.Account.Orders
                            .Where(o => o != null
                                     && o != ord
                                     && !string.IsNullOrEmpty(o.Oco)
                                     && o.Oco == ord.Oco
                                     && IsActiveState(o.OrderState))
                            .ToList();
                    }
                    catch (InvalidOperationException)
                    {
                        Log("[SLAVE] OCO cancel skip: coleccion modificada durante enumeracion (retrying se omite)");
                        return;
                    }

                    // An empty list only logs; the fill is still counted.
                    if (siblings.Count == 0)
                    {
                        Log("[SLAVE] no hay hermana activa con OCO=" + ord.Oco + " en " + ord.Account.Name);
                        return;
                    }

                    foreach (Order other in siblings)
                    {
                        try
                        {
                            // Each sibling is cancelled in its own call, so a failure is logged
                            // per order and does not block the others.
                            ord.Account.Cancel(new[] { other });
                            Log(string.Format("[SLAVE] CANCEL hermana {0} '{1}' state={2} OCO={3}",
                                ord.Account.Name, other.Name, other.OrderState, other.Oco));
                        }
                        catch (Exception inner)
                        {
                            Log("[SLAVE] CANCEL FAIL " + other.Name + ": " + inner.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-order tries end up here, including a null Account on a
                // tagged order.
                Log("OnSlaveOrderUpdate ERROR: " + ex.Message);
            }
        }

        // ================== CONTADOR INDEPENDIENTE DE POSICION ==================
        // Net de la esclava por instrumento, derivado de los fills de sus propias órdenes.
        // Se lleva el último Filled contado POR orden y sólo se acumula el delta.
        private void UpdateSlaveNetPos(Order ord)
        {
            try
            {
                // The key combines account name and order id, so equal ids in different accounts
                // keep separate counts.
                string ordKey = ord.Account.Name + ":" + ord.Id.ToString();
                int yaContado;
                // For an order not seen before, TryGetValue leaves yaContado at 0, so the first
                // event counts the whole Filled.
                countedSlaveQty.TryGetValue(ordKey, out yaContado);
                int delta = ord.Filled - yaContado;
                // Repeated or stale events give a delta of 0 or less and are ignored. For example,
                // two Filled events at 3 add 3 once, never 6.
                if (delta <= 0) return;
                countedSlaveQty[ordKey] = ord.Filled;
                // Orders without an instrument name are counted under the "?" key.
                string instr = ord.Instrument?.MasterInstrument?.Name ?? "?";
                // Buy and BuyToCover add and every other action subtracts. For example, a Sell
                // fill of 2 on net 3 leaves 1, and on net 0 leaves -2.
                int incremento = (ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover)
                                 ? delta : -delta;
                string posKey = PosKeyOf(ord.Account.Name, instr);
                int cur;
                slaveNetPos.TryGetValue(posKey, out cur);
                int nuevo = cur + incremento;
                slaveNetPos[posKey] = nuevo;
                Log(string.Format("[SLAVE] netpos {0} = {1} (tras {2} {3})", posKey, nuevo, ord.OrderAction, delta));
            }
            catch (Exception ex) { Log("UpdateSlaveNetPos ERROR: " + ex.Message); }
        }

        // ================== RECONCILIACION FILL PARCIAL ==================
        // Para cada esclava activa: comparar lo que llenó con round(master.Filled * ratio)
        // y enviar un market por la diferencia.
        private void ReconciliarParcialCancelado(Order m, string masterKey)
        {
            try
            {
                List<Order> slaveRefs;
                // A master key with no entry in orderMap has no slave orders to reconcile.
                if (!orderMap.TryGetValue(masterKey, out slaveRefs)) return;

                foreach (Order slaveRef in slaveRefs)
                {
                    // The binding is matched by account. A missing or paused binding, or one with
                    // ratio 0 or less, is skipped.
                    SlaveBinding sb = slaveBindings.FirstOrDefault(x => x.Account == slaveRef.Account);
                    if (sb == null || !sb.Active || sb.Ratio <= 0) continue;

                    // Leer Filled CURRENT de la orden esclava.
                    Order liveSlave = null;
                    // Re-reads the live slave order by Id. Any exception is swallowed, and
                    // slaveRef's own Filled is used instead.
                    try { liveSlave = slaveRef.Account.Orders?.FirstOrDefault(o => o.Id == slaveRef.Id); } catch { }
                    int slaveFilled = liveSlave != null ? liveSlave.Filled : slaveRef.Filled;

                    int masterFilled = m.Filled;
                    // With ratio 0.5: master filled 3 gives Math.Round(1.5) = 2, master filled 1
                    // gives Math.Round(0.5) = 0 raised to 1, and master filled 0 gives 0.
                    int expected = masterFilled <= 0 ? 0
                        : Math.Max(1, (int)Math.Round(masterFilled * sb.Ratio));
                    // A positive delta means the slave is behind and trades in the master's
                    // direction. A negative delta means it filled too much.
                    int delta = expected - slaveFilled;
                    if (delta == 0) continue;

                    OrderAction act = m.OrderAction;
                    // For example, a master Buy with expected 2 and slave filled 3 gives delta -1,
                    // which becomes a Sell of 1.
                    if (delta < 0)
                    {
                        // Esclava llenó MÁS que esperado — invertir dirección.
                        act = (m.OrderAction == OrderAction.Buy || m.OrderAction == OrderAction.BuyToCover)
                              ? OrderAction.Sell : OrderAction.Buy;
                        delta = -delta;
                    }

                    Log(string.Format(
                        "RECONCILIA {0}: master llenó {1} y cancelo; esclava llenó {2}, esperado {3} → {4} {5} market",
                        slaveRef.Account.Name, masterFilled, slaveFilled, expected, act, delta));

                    // The Day market order has zero prices and no OCO. Its name carries
                    // TAG_PREFIX, so its fills reach OnSlaveOrderUpdate and the net counter.
                    Order mktOrder = slaveRef.Account.CreateOrder(
                        m.Instrument, act, OrderType.Market, OrderEntry.Manual,
                        TimeInForce.Day, delta, 0, 0, string.Empty,
                        TAG_PREFIX + "RECON_" + m.Id.ToString(),
                        Globals.MaxDate, null);
                    // Every submit sits inside the single outer try, so an exception at one slave
                    // also skips the slaves after it.
                    slaveRef.Account.Submit(new[] { mktOrder });
                }
            }
            catch (Exception ex) { Log("RECONCILIA ERROR: " + ex.Message); }
        }

        // ================== MIRROR LATE FILL ==================
        // Replica un fill tardío del master en cada esclava activa: market por el delta
        // escalado por el ratio.
        private void MirrorLateFill(Order m, int deltaQty)
        {
            // Each binding of the master's account is handled independently, and a failed submit
            // at one does not stop the rest.
            foreach (SlaveBinding sb in BindingsDe(m.Account))
            {
                if (!sb.Active) { Log("LATE skip " + sb.Account.Name + ": pausada"); continue; }
                if (sb.Ratio <= 0) { Log(string.Format("LATE skip {0}: ratio invalido ({1})", sb.Account.Name, sb.Ratio)); continue; }
                // For example, delta 3 at ratio 0.5 gives 2, and delta 1 at ratio 0.2 rounds to 0
                // and is raised to 1, so every active slave gets at least one contract.
                int qty = Math.Max(1, (int)Math.Round(deltaQty * sb.Ratio));
                // MotivoOmitir returns null to go ahead; any other string is the reason, which is
                // logged before the slave is skipped.
                string motivo = MotivoOmitir(sb, m, null, qty);
                if (motivo != null) { Log("LATE " + motivo); continue; }
                // LimitarPorTopeContratos can reduce the quantity, and a result of 0 or less skips
                // the slave.
                qty = LimitarPorTopeContratos(sb.Account, m.Instrument, m.OrderAction, qty, sb.Ratio, "LATE");
                if (qty <= 0) continue;
                try
                {
                    // The mirror keeps the master's action but is always a Day market order named
                    // LATE_ plus the master id. It is not added to orderMap.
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

        // Cancela cualquier orden JREPL del esclavo que todavía esté viva en este instrumento.
        private void CancelActiveReplOrders(Account acc, string instrName)
        {
            if (acc == null) return;
            List<Order> ordersSnap;
            // Works on a ToList snapshot, so cancelling does not enumerate the live collection. A
            // change during the snapshot aborts the whole method.
            try { ordersSnap = acc.Orders == null ? new List<Order>() : acc.Orders.ToList(); }
            catch (InvalidOperationException)
            {
                Log("CLOSE_POS cancel skip " + acc.Name + ": Orders modificado durante snapshot");
                return;
            }
            // Matches tagged orders on the same master instrument name. Unlike IsActiveState, this
            // list includes Initialized and leaves out Submitted and ChangePending.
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
                try
                {
                    // Orders are cancelled one by one, and a failure is logged without stopping
                    // the loop.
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

        // CLEAN tracking de hermanas NATIVAS de OCO.
        // Mueve las hermanas OCO del tracking `orderMap` a `finishedMasterFilled`,
        // sin cancelarlas manualmente.
        private void CleanSiblingTrackingByOco(Order filledMaster)
        {
            // A master without an OCO has no native siblings to untrack.
            if (string.IsNullOrEmpty(filledMaster.Oco)) return;
            // The filled master's own entry stays in orderMap.
            string exceptKey = KeyOf(filledMaster);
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
            // Each tracked key is matched against the filled master's account snapshot, so only
            // masters of that account sharing its OCO qualify. Matches are collected first,
            // because removing from orderMap during this loop would throw.
            foreach (KeyValuePair<string, List<Order>> kv in orderMap)
            {
                if (kv.Key == exceptKey) continue;
                Order hermana = ordersSnap.FirstOrDefault(o => KeyOf(o) == kv.Key);
                if (hermana == null || hermana.Oco != filledMaster.Oco) continue;
                // The sibling's Filled at this moment is what is stored in finishedMasterFilled.
                toMove.Add(new KeyValuePair<string, int>(kv.Key, hermana.Filled));
            }
            foreach (var p in toMove)
            {
                // The slave orders are only dropped from tracking here; CancelSlaveOrders is not
                // called.
                orderMap.Remove(p.Key);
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
            string exceptKey = KeyOf(filledMaster);
            List<Order> ordersSnap;
            try
            {
                // A null account or null Orders gives an empty snapshot, so neither level finds a
                // sibling.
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
                Log("DIAG → buscando hermanas OCO='" + filledMaster.Oco + "'");
                var toCancelOco = new List<KeyValuePair<string, int>>();
                // Level 1 matches the same way as CleanSiblingTrackingByOco, but it also calls
                // CancelSlaveOrders for each match.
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
                    CancelSlaveOrders(p.Key);
                    orderMap.Remove(p.Key);
                    finishedMasterFilled[p.Key] = p.Value;
                }
                // Level 2 runs only when the master has no OCO, or when its OCO matched no tracked
                // sibling.
                if (toCancelOco.Count > 0) return;
            }

            // ---- Nivel 2: heurística por instrumento + action + qty + tiempo ----
            string mInstr = filledMaster.Instrument?.MasterInstrument?.Name ?? "";
            OrderAction mAction = filledMaster.OrderAction;
            int mQty = filledMaster.Quantity;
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
                // The window reaches 5 seconds either side of the master's Time. For example, a
                // sibling 4.9 s away qualifies and one 5.1 s away does not.
                if (Math.Abs((hermana.Time - mTime).TotalSeconds) > 5.0) continue; // solo entrada CREATE reciente
                // No reclamar una hermana ya filled.
                if (hermana.Filled > 0) continue;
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

        /// <summary>
        /// Only these six states return true. Filled, Cancelled, Rejected, Initialized and all
        /// other states count as inactive.
        /// </summary>
        internal static bool IsActiveState(OrderState s)
        {
            return s == OrderState.Working
                || s == OrderState.Accepted
                || s == OrderState.ChangePending
                || s == OrderState.TriggerPending
                || s == OrderState.Submitted
                || s == OrderState.PartFilled;
        }

        /// <summary>
        /// Close-position orders are handled in full here; every other master order is passed on
        /// with its slave OCO id.
        /// </summary>
        private void CreateSlaveOrders(Order m)
        {
            // Detectar CLOSE_POSITION: Market order manual sin OCO con name de cierre de posición.
            bool esClosePosition = m.OrderEntry == OrderEntry.Manual
                && m.OrderType == OrderType.Market
                && string.IsNullOrEmpty(m.Oco)
                && (m.Name == "Cerrar" || m.Name == "Close" || m.Name == "Close position");
            // A close is recognised only when it is a manual market order with no OCO whose name
            // matches one of the three strings exactly.
            if (esClosePosition)
            {
                string masterInstr = m.Instrument?.MasterInstrument?.Name ?? "?";
                Log(string.Format("DIAG → CLOSE_POSITION detectada de master ({0} {1} {2})",
                    m.OrderAction, m.Quantity, masterInstr));

                // Ratio is not used on this path: each active slave closes its whole counted net.
                foreach (var s in BindingsDe(m.Account))
                {
                    if (!s.Active) { Log("SKIP " + s.Account.Name + ": pausada (Activa=off)"); continue; }
                    try
                    {
                        // 1) Cancelar las órdenes JREPL vivas del esclavo en este instrumento.
                        CancelActiveReplOrders(s.Account, masterInstr);

                        // 2) Consultar el contador independiente de la esclava; si está plana, no enviar nada.
                        string posKey = PosKeyOf(s.Account.Name, masterInstr);
                        int esclavaNeto;
                        slaveNetPos.TryGetValue(posKey, out esclavaNeto);
                        // The net comes from slaveNetPos, built from tagged fills, and not from
                        // the account's reported position. Fills of untagged slave orders are not
                        // included in it.
                        if (esclavaNeto == 0)
                        {
                            Log("CLOSE_POS skip " + s.Account.Name + ": flat segun contador interno (net=0)");
                            continue;
                        }
                        // 3) Enviar la orden OPUESTA por el contador exacto.
                        OrderAction closeAction = esclavaNeto > 0 ? OrderAction.Sell : OrderAction.BuyToCover;
                        // For example, net 3 gives Sell 3 and net -2 gives BuyToCover 2. The
                        // counter changes only later, when this order's fills reach
                        // OnSlaveOrderUpdate.
                        int closeQty = Math.Abs(esclavaNeto);
                        Order closeOrder = s.Account.CreateOrder(
                            m.Instrument, closeAction, OrderType.Market, OrderEntry.Manual,
                            TimeInForce.Day, closeQty, 0, 0, string.Empty,
                            TAG_PREFIX + "CLOSE_" + m.Id.ToString(),
                            Globals.MaxDate, null);
                        s.Account.Submit(new[] { closeOrder });
                        Log(string.Format("CLOSE_POS {0}: {1} {2} {3} (net interno={4})",
                            s.Account.Name, closeAction, closeQty, masterInstr, esclavaNeto));
                    }
                    catch (Exception ex) { Log("CLOSE_POS FAIL " + s.Account.Name + ": " + ex.Message); }
                }

                // Marcar como ya contada.
                finishedMasterFilled[KeyOf(m)] = m.Quantity;
                // The close master is never added to orderMap, and no OCO mapping is made for it.
                return;
            }

            string slaveOco = string.Empty;
            if (!string.IsNullOrEmpty(m.Oco))
            {
                // The key is account name plus master OCO, so every leg of one master bracket,
                // even one created later, gets the same slave OCO id. That id is shared by all
                // slave accounts.
                string mapKey = m.Account?.Name + "|" + m.Oco;
                if (!masterToSlaveOco.TryGetValue(mapKey, out slaveOco))
                {
                    // A new id is TAG_PREFIX followed by the first 12 hex characters of a GUID,
                    // and it is stored for the later legs.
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
            // Every slave copy of this master order carries the same name, TAG_PREFIX plus the
            // master id.
            string tag = TAG_PREFIX + m.Id.ToString();

            foreach (SlaveBinding s in BindingsDe(m.Account))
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
                // Same scaling as MirrorLateFill: a rounded quantity at ratio times master
                // quantity, never below 1.
                int qty = System.Math.Max(1, (int)System.Math.Round(m.Quantity * s.Ratio));
                string motivoOmitir = MotivoOmitir(s, m, null, qty);
                if (motivoOmitir != null) { Log(motivoOmitir); continue; }
                qty = LimitarPorTopeContratos(s.Account, m.Instrument, m.OrderAction, qty, s.Ratio, "CREATE");
                if (qty <= 0) continue;
                // The anti-inversion check applies only to market master orders; limit and stop
                // copies keep the capped quantity.
                if (m.OrderType == OrderType.Market)
                {
                    // Anti-inversión: la esclava no abre en sentido contrario más de lo que
                    // el master abre (escalado por ratio), según su contador interno.
                    string instrName = m.Instrument?.MasterInstrument?.Name ?? "";
                    // esperado is masterAbre scaled by the ratio, and it is 0 when masterAbre is 0
                    // or less.
                    int masterAbre = CuantoAbre(m.Account, instrName, m.OrderAction, m.Quantity, -1);
                    int esperado = masterAbre <= 0 ? 0 : Math.Max(1, (int)Math.Round(masterAbre * s.Ratio));
                    bool isBuy = m.OrderAction == OrderAction.Buy || m.OrderAction == OrderAction.BuyToCover;
                    int esclavaNeto;
                    slaveNetPos.TryGetValue(PosKeyOf(s.Account.Name, instrName), out esclavaNeto);
                    // abriria is the part of qty that would open beyond the slave's net. A flat
                    // slave, or one already on the order's side, opens all of qty. For example,
                    // net +3 with a Sell of 5 opens 2.
                    int abriria = esclavaNeto == 0 || (esclavaNeto > 0) == isBuy
                        ? qty
                        : Math.Max(0, qty - Math.Abs(esclavaNeto));
                    // Continuing the example, esperado 0 cuts qty from 5 to 3, which only flattens
                    // the slave. With esperado 1, qty becomes 4.
                    if (abriria > esperado)
                    {
                        int qtyAntes = qty;
                        qty = Math.Max(0, qty - (abriria - esperado));
                        Log(string.Format("🛡\uFE0F ANTI-INVERSION {0}: {1} recortada {2}→{3} {4} (abriria {5} inverso; master abre {6}). Esclava desincronizada, NO se invierte.",
                            s.Account.Name, m.OrderAction, qtyAntes, qty, instrName, abriria, esperado));
                        if (qty <= 0) continue;
                    }
                }
                try
                {
                    // The copy keeps the master's type, time in force, limit and stop prices, and
                    // uses the shared slave OCO id.
                    Order mo = s.Account.CreateOrder(
                        m.Instrument, m.OrderAction, m.OrderType, OrderEntry.Manual,
                        m.TimeInForce, qty, m.LimitPrice, m.StopPrice, slaveOcoId, tag,
                        Globals.MaxDate, null);
                    s.Account.Submit(new[] { mo });
                    // Only orders whose create and submit threw no exception are tracked.
                    mapped.Add(mo);
                    Log(string.Format("CREATE {0}: {1} {2} {3} {4} L={5} S={6} OCO={7}",
                        s.Account.Name, m.OrderAction, m.OrderType, qty,
                        m.Instrument.MasterInstrument?.Name ?? "?",
                        m.LimitPrice, m.StopPrice,
                        string.IsNullOrEmpty(slaveOcoId) ? "(none)" : slaveOcoId));
                }
                catch (Exception ex)
                {
                    Log("CREATE FAIL " + s.Account.Name + ": " + ex.Message);
                }
            }

            // The entry is always overwritten, even with an empty list when every slave was
            // skipped, so later lookups by master key find no slave orders.
            orderMap[KeyOf(m)] = mapped;
        }
    }
}
