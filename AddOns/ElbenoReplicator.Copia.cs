using System;
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        // ================== COPIA MAESTRA -> ESCLAVAS ==================
        // OrderUpdate de cada maestra enganchada: orden nueva -> CreateSlaveOrders; cambio de
        // precio/qty -> ModifySlaveOrders; cancelada -> CancelSlaveOrders; llena -> hermanas y
        // finishedMasterFilled; fill tardio -> MirrorLateFill. Antes pasan el filtro de
        // instrumentos, los interruptores de grupo/estrategia, el PORTERO SIN-ATM y el tope de
        // contratos de la maestra.
        private void OnMasterOrderUpdate(object sender, OrderEventArgs e)
        {
            try
            {
                Order ord = e.Order;
                if (ord == null || ord.Instrument == null) return;
                // Las ordenes propias (copias, SL de emergencia, UNDO, cierres) no se replican.
                if (!string.IsNullOrEmpty(ord.Name) && ord.Name.StartsWith(TAG_PREFIX)) return;
                if (!EsMaestraEnganchada(ord.Account)) return;
                if (!InstrumentoPermitido(ord)) return;

                // Bracket de un ATM cuya entrada se deshizo: se cancela y no se replica.
                if (ord.Filled == 0 && EsBracketDeAtmDeshecho(ord)
                    && (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working))
                {
                    Log(string.Format("⛔ UNDO: cancelo '{0}' {1} {2} en {3} — bracket del ATM de una entrada deshecha", ord.Name, ord.OrderAction, ord.Quantity, ord.Account.Name));
                    try { ord.Account.Cancel(new[] { ord }); } catch (Exception ex) { Log("UNDO bracket cancel FAIL: " + ex.Message); }
                    return;
                }

                object dueno = DuenoAtm(ord);
                Log(string.Format("DIAG event: name='{0}' id={1} type={2} action={3} state={4} L={5} S={6} Q={7} Oco='{8}' OrderEntry={9} Filled={10} dueno={11}",
                    ord.Name, ord.Id, ord.OrderType, ord.OrderAction, ord.OrderState, ord.LimitPrice, ord.StopPrice, ord.Quantity,
                    ord.Oco ?? "(null)", ord.OrderEntry, ord.Filled, dueno?.GetType().Name ?? "-"));

                // Orden bloqueada (portero o tope) que LLENO antes del cancel: se deshace una sola vez.
                string keyPortero = KeyOf(ord);
                if (bloqueadasSinAtm.Contains(keyPortero))
                {
                    if (ord.OrderState == OrderState.Filled && ord.Filled > 0 && !leakDeshechoSinAtm.Contains(keyPortero))
                    {
                        leakDeshechoSinAtm.Add(keyPortero);
                        Log(string.Format("{0}: la orden bloqueada LLENO antes del cancel — deshago {1} {2} en el master",
                            bloqueadasTope.Contains(keyPortero) ? "⛔ TOPE CONTRATOS" : "🚫 PORTERO SIN-ATM", ord.Filled, ord.Instrument?.MasterInstrument?.Name));
                        DeshacerLeakPortero(ord);
                    }
                    return;
                }

                var c = config;
                bool nuevaViva = ord.Filled == 0
                    && (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working);
                string instr = ord.Instrument?.MasterInstrument?.Name ?? "";

                // PORTERO SIN-ATM: una entrada MANUAL sin ATM que abre posicion se cancela en la
                // maestra. Los cierres y lo que solo reduce pasan siempre.
                if (c != null && c.Enabled && c.PorteroSinAtm && nuevaViva && ord.OrderEntry == OrderEntry.Manual && dueno == null
                    && !EsOrdenDeCierre(ord) && CuantoAbre(ord.Account, instr, ord.OrderAction, ord.Quantity, 0) > 0)
                {
                    bool yaReplicada;
                    lock (lockObj) yaReplicada = orderMap.ContainsKey(keyPortero);
                    if (!yaReplicada)
                    {
                        bloqueadasSinAtm.Add(keyPortero);
                        Log(string.Format("🚫 PORTERO SIN-ATM: CANCELO entrada MANUAL {0} {1} {2} en {3} sin ATM (no se replica). Entra con un ATM (stop + objetivo).",
                            ord.OrderAction, ord.Quantity, instr, ord.Account.Name));
                        try { Console.Beep(900, 200); Console.Beep(700, 300); } catch { }
                        try { ord.Account.Cancel(new[] { ord }); } catch (Exception ex) { Log("PORTERO cancel FAIL: " + ex.Message); }
                        return;
                    }
                }

                // TOPE DE CONTRATOS de la maestra: lo que abriria por encima de su cupo se cancela
                // en la maestra, y maestra y esclavas siguen a la par.
                if (c != null && c.Enabled && nuevaViva)
                {
                    bool yaReplicada;
                    lock (lockObj) yaReplicada = orderMap.ContainsKey(keyPortero);
                    int permitida = yaReplicada ? ord.Quantity
                        : LimitarPorTopeContratos(ord.Account, ord.Instrument, ord.OrderAction, ord.Quantity, 1.0, "MASTER");
                    if (permitida < ord.Quantity)
                    {
                        bloqueadasSinAtm.Add(keyPortero);
                        bloqueadasTope.Add(keyPortero);
                        Log(string.Format("⛔ TOPE CONTRATOS MASTER: CANCELO {0} {1} {2} en {3} — cabrian {4}. Master y esclavas siguen a la par.",
                            ord.OrderAction, ord.Quantity, instr, ord.Account.Name, Math.Max(0, permitida)));
                        // Cupo agotado o recortado: la maestra queda en tope hasta REARMAR. Un tipo
                        // apagado en Ajustes solo bloquea esta orden.
                        bool agotado;
                        lock (cuentasEnTope) agotado = cuentasEnTope.Contains(ord.Account.Name);
                        if (permitida > 0 || agotado)
                            MarcarTopeAlcanzado(string.Format("{0}: cupo de {1} agotado en {2}", instr, JRContratos.Etiqueta(instr), ord.Account.Name), ord.Account);
                        try { Console.Beep(700, 220); } catch { }
                        try { ord.Account.Cancel(new[] { ord }); } catch (Exception ex) { Log("TOPE MASTER cancel FAIL: " + ex.Message); }
                        return;
                    }
                }

                lock (lockObj)
                {
                    // Se vuelve a mirar bajo el lock: la maestra pudo desengancharse mientras.
                    if (!EsMaestraEnganchada(ord.Account)) return;
                    string key = KeyOf(ord);
                    bool tracked = orderMap.ContainsKey(key);
                    Log(string.Format("DIAG branch: tracked={0} mapsize={1}", tracked, orderMap.Count));
                    if (!tracked)
                    {
                        // Interruptores de grupo y de estrategia: con grupos, la estrategia (ATM)
                        // de la orden debe estar ON en algun grupo activo de esta maestra.
                        string stratName = (dueno as NinjaTrader.NinjaScript.StrategyBase)?.Name;
                        if (c != null && JRGrupos.HayGrupos(c) && stratName != null
                            && !JRGrupos.GruposDeMaestra(c, ord.Account.Name, true).Any(g => JRGrupos.EstrategiaOn(c, g, stratName)))
                        {
                            Log(string.Format("DIAG → estrategia '{0}' OFF en los grupos de {1}: no se replica (key={2} state={3})", stratName, ord.Account.Name, key, ord.OrderState));
                            return;
                        }
                        if (CuentaEnPanico(ord.Account) || (panicoEnCurso && panicoTotal || HayPanicoActivoEnOtroReplicador() && !LockEsDeMiPanicoDeGrupo()))
                        {
                            Log(string.Format("DIAG → PANICO en curso (propio o del otro replicador): NO se replica orden nueva del master (key={0} name='{1}' state={2}) — el cierre lo hace PANICO directamente.", key, ord.Name, ord.OrderState));
                        }
                        else
                        {
                            int prevFilled;
                            // Orden ya finalizada: solo un Filled que SUBE es un fill tardio.
                            if (finishedMasterFilled.TryGetValue(key, out prevFilled))
                            {
                                int delta = ord.Filled - prevFilled;
                                if ((ord.OrderState == OrderState.Filled || ord.OrderState == OrderState.PartFilled) && delta > 0)
                                {
                                    finishedMasterFilled[key] = ord.Filled;
                                    Log(string.Format("ALERTA ⚠ FILL TARDIO master: '{0}' id={1} {2} {3} {4} @{5} — el broker lleno una orden ya finalizada (cancel perdio la carrera). Espejando a esclavas.",
                                        ord.Name, key, ord.OrderAction, delta, instr, ord.AverageFillPrice));
                                    MirrorLateFill(ord, delta);
                                }
                                else
                                {
                                    Log(string.Format("DIAG → evento tardio de orden ya finalizada (key={0} name='{1}' state={2}), ignorar", key, ord.Name, ord.OrderState));
                                }
                            }
                            else if (IsActiveState(ord.OrderState))
                            {
                                Log("DIAG → CreateSlaveOrders (key=" + key + " name='" + ord.Name + "')");
                                CreateSlaveOrders(ord);
                            }
                            else if (ord.OrderState == OrderState.Filled && ord.Filled > 0)
                            {
                                // Orden de antes del enganche: se registra y no se copia.
                                if (ord.Time < WiredAtDe(ord.Account))
                                {
                                    finishedMasterFilled[key] = ord.Filled;
                                    Log(string.Format("DIAG → orden historica pre-wire ya llena (key={0} name='{1}' t={2:HH:mm:ss}), registrar e ignorar", key, ord.Name, ord.Time));
                                    return;
                                }
                                Log(string.Format("ALERTA ⚠ orden master vista por primera vez YA LLENA: '{0}' id={1} {2} {3} — replicando ahora", ord.Name, key, ord.OrderAction, ord.Filled));
                                finishedMasterFilled[key] = ord.Filled;
                                // Un cierre manual a mercado va por CLOSE_POSITION; cualquier
                                // otra, como fill tardio.
                                if (EsOrdenDeCierre(ord))
                                    CreateSlaveOrders(ord);
                                else
                                    MirrorLateFill(ord, ord.Filled);
                            }
                            else
                            {
                                Log("DIAG → no track, state inactivo, ignorar");
                            }
                        }
                    }
                    else if (ord.OrderState == OrderState.Cancelled || ord.OrderState == OrderState.Rejected)
                    {
                        Log(string.Format("DIAG → CancelSlaveOrders ({0})", ord.OrderState));
                        // Llena en parte y cancelada sin OCO: las esclavas se igualan a lo que lleno la maestra.
                        if (ord.Filled > 0 && string.IsNullOrEmpty(ord.Oco))
                            ReconciliarParcialCancelado(ord, key);
                        CancelSlaveOrders(key);
                        orderMap.Remove(key);
                        finishedMasterFilled[key] = ord.Filled;
                    }
                    else if (ord.OrderState == OrderState.Filled)
                    {
                        Log(string.Format("FILL master {0} id={1} {2} {3} {4} @{5}", ord.Name, key, ord.OrderAction, ord.Filled, instr, ord.AverageFillPrice));
                        if (string.IsNullOrEmpty(ord.Oco))
                        {
                            Log("DIAG → CancelSiblingsInSlaves (master sin OCO, fallback heuristico)");
                            CancelSiblingsInSlaves(ord);
                        }
                        else
                        {
                            Log("DIAG → master con OCO id, hermana se cancela por rama Cancelled + OnSlaveOrderUpdate");
                            CleanSiblingTrackingByOco(ord);
                        }
                        orderMap.Remove(key);
                        finishedMasterFilled[key] = ord.Filled;
                    }
                    else if (IsActiveState(ord.OrderState))
                    {
                        Log("DIAG → ModifySlaveOrders");
                        ModifySlaveOrders(ord);
                    }
                    else
                    {
                        Log(string.Format("DIAG → tracked pero state {0} no manejado", ord.OrderState));
                    }
                }
            }
            catch (Exception ex)
            {
                Log("ERROR OrderUpdate: " + ex.Message + "\n" + ex.StackTrace);
            }
        }
    }
}
