/*
 * Mirrors order events from a master account onto slave accounts and keeps the slave copies in
 * step. OnMasterOrderUpdate runs each master event through gates in a fixed order: undone ATM
 * brackets, strategy discovery and approval, manual-entry blocking, then contract caps. Only after
 * all of them, and under lockObj, does it create, modify, cancel or late-fill the slave orders
 * tracked in orderMap. Orders blocked by a gate are remembered, so a fill that beats the cancel is
 * undone once on the master. OnSlaveOrderUpdate works on the replicator's own tagged slave orders:
 * it keeps a net position per account and instrument and trims or cancels OCO siblings after
 * fills.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class ElbenoReplicatorBots : AddOnBase
	{
		/// <summary>
		/// Gate order matters: a gate that returns early keeps the later gates and the replication
		/// branch from ever seeing the event, and every exception is logged rather than rethrown.
		/// </summary>
		private void OnMasterOrderUpdate(object sender, OrderEventArgs e)
		{
			string stratName;
			try
			{
				Order ord = e.Order;
				if (ord == null || ord.Instrument == null)
					return;
				// Orders tagged by this replicator or by ElbenoReplicator are copies, not master
				// decisions, so replicating them would echo orders back and forth.
				if (!string.IsNullOrEmpty(ord.Name) && ord.Name.StartsWith(TAG_PREFIX))
					return;
				if (!string.IsNullOrEmpty(ord.Name) && ord.Name.StartsWith(ElbenoReplicator.TAG_PREFIX, StringComparison.OrdinalIgnoreCase))
					return;
				if (!EsMaestraEnganchada(ord.Account))
					return;
				if (!InstrumentoPermitido(ord))
					return;

				if (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working)
				{
					// Only unfilled brackets are cancelled here; once one has any fill, it goes on
					// to the normal branches so slaves can follow that fill.
					if (ord.Filled == 0 && EsBracketDeAtmDeshecho(ord))
					{
						Log(string.Format("⛔ UNDO: cancelo '{0}' {1} {2} en {3} — bracket del ATM de una entrada deshecha", ord.Name, ord.OrderAction, ord.Quantity, ord.Account.Name));
						try
						{
							ord.Account.Cancel(new[] { ord });
						}
						catch (Exception ex)
						{
							Log("UNDO bracket cancel FAIL: " + ex.Message);
						}
						return;
					}
				}

				Log(string.Format("DIAG event: name='{0}' id={1} type={2} action={3} state={4} L={5} S={6} Q={7} Oco='{8}' OrderEntry={9} Filled={10} dueno={11}",
					ord.Name, ord.Id, ord.OrderType, ord.OrderAction, ord.OrderState, ord.LimitPrice, ord.StopPrice, ord.Quantity,
					ord.Oco ?? "(null)", ord.OrderEntry, ord.Filled, DuenoAtm(ord)?.GetType().Name ?? "-"));

				// A strategy name seen for the first time is added switched off, so it never
				// replicates until approved. The map of the current strategy per master and
				// instrument is refreshed on every named event.
				stratName = NombreEstrategiaDe(ord);
				if (stratName != null && config != null)
				{
					bool descubierta = false;
					lock (lockObj)
					{
						if (config.Estrategias == null)
							config.Estrategias = new Dictionary<string, bool>();
						if (!config.Estrategias.ContainsKey(stratName))
						{
							config.Estrategias[stratName] = false;
							descubierta = true;
						}
						string instrumento = ord.Instrument?.MasterInstrument?.Name;
						if (instrumento != null)
							stratActualPorInstrumento[ClaveMaestraInstr(ord.Account, instrumento)] = stratName;
					}
					// The config is saved and listeners notified outside the lock, and only once
					// per new name, because descubierta is set only when the key was absent.
					if (descubierta)
					{
						SaveConfig();
						Log("🤖 ESTRATEGIA descubierta: '" + stratName + "' → OFF (apruebala en el panel para que replique)");
						OnStateChanged?.Invoke();
					}
				}

				string keyEstrategia = KeyOf(ord);
				// Once an order is blocked, every later event for its key stops here. If it filled
				// before the cancel landed, leakDeshechoEstrategia makes the undo run a single
				// time, even if several Filled events arrive.
				if (bloqueadasEstrategia.Contains(keyEstrategia))
				{
					if (ord.OrderState == OrderState.Filled && ord.Filled > 0 && !leakDeshechoEstrategia.Contains(keyEstrategia))
					{
						leakDeshechoEstrategia.Add(keyEstrategia);
						Log(string.Format("🤖🚫 ESTRATEGIA OFF: la orden bloqueada LLENO antes del cancel — deshago {0} {1} en el master", ord.Filled, ord.Instrument?.MasterInstrument?.Name));
						DeshacerLeakPortero(ord);
					}
					return;
				}

				// The strategy gate applies only to automated orders with no fill yet. Orders
				// already in orderMap are never blocked, so a price change to a replicated order
				// isn't cancelled on the master alone.
				if (config != null && config.Enabled && ord.OrderEntry == OrderEntry.Automated && ord.Filled == 0)
				{
					if (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working)
					{
						string instrE = ord.Instrument?.MasterInstrument?.Name;
						bool bloquearEstrategia = false;
						bool yaReplicada;
						lock (lockObj)
						{
							yaReplicada = orderMap.ContainsKey(keyEstrategia);
							// Without groups, only a strategy explicitly stored as false is
							// blocked; a name missing from the dictionary passes. With groups, the
							// strategy is blocked unless at least one group of this master has it
							// switched on.
							if (!JRGrupos.HayGrupos(config))
							{
								bool aprobada;
								bloquearEstrategia = stratName != null && config.Estrategias != null
									&& config.Estrategias.TryGetValue(stratName, out aprobada) && !aprobada && !yaReplicada;
							}
							else
							{
								bloquearEstrategia = stratName != null && !yaReplicada
									&& !JRGrupos.GruposDeMaestra(config, ord.Account.Name, true).Any(g => JRGrupos.EstrategiaOn(config, g, stratName));
							}
						}
						DateTime hasta;
						// Orders with no strategy name, such as the brackets that follow a blocked
						// entry, are blocked while a 15-second window for this master and
						// instrument is still open.
						bool bloquearBracket = stratName == null && instrE != null && !yaReplicada
							&& ventanaBloqueoBracket.TryGetValue(ClaveMaestraInstr(ord.Account, instrE), out hasta) && DateTime.Now <= hasta;
						if (bloquearEstrategia || bloquearBracket)
						{
							int posNeta = 0;
							bool posLeida = true;
							try
							{
								Position pos = ord.Account.Positions?.ToList().FirstOrDefault(p =>
									p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument?.MasterInstrument?.Name == instrE);
								if (pos != null)
									posNeta = pos.MarketPosition == MarketPosition.Long ? pos.Quantity : -pos.Quantity;
							}
							catch
							{
								posLeida = false;
							}
							bool esCompra = ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover;
							// An order counts as reducing only if a position exists, the order is
							// on the opposite side and it is no larger than that position.
							// Example: long 3, sell 2 reduces; long 3, sell 5 would flip the
							// position, so it is blocked. A position that can't be read lets the
							// order pass, as the manual gate does: a possible exit is never cancelled.
							bool reduce = !posLeida || posNeta != 0 && (posNeta > 0) != esCompra && ord.Quantity <= Math.Abs(posNeta);
							if (!reduce)
							{
								bloqueadasEstrategia.Add(keyEstrategia);
								if (instrE != null)
									ventanaBloqueoBracket[ClaveMaestraInstr(ord.Account, instrE)] = DateTime.Now.AddSeconds(15);
								Log(string.Format("🤖🚫 ESTRATEGIA '{0}' OFF: CANCELO {1} {2} {3} en la master (no se replica)", stratName ?? "(bracket huerfano)", ord.OrderAction, ord.Quantity, instrE));
								try
								{
									ord.Account.Cancel(new[] { ord });
								}
								catch (Exception ex)
								{
									Log("ESTRATEGIA cancel FAIL: " + ex.Message);
								}
								return;
							}
						}
					}
				}

				// The manual gate uses the same key as the strategy gate; bloqueadasSinAtm also
				// holds orders cancelled by the contract cap, so their leaked fills are undone
				// here too.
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

				// An order already copied to the slaves is never cancelled on the master alone (a
				// price change brings it back here), so master and slaves stay in step.
				bool yaReplicadaP;
				lock (lockObj) yaReplicadaP = orderMap.ContainsKey(keyPortero);
				// Only manual orders with no fill that are not yet replicated reach this gate.
				if (config != null && config.Enabled && ord.OrderEntry == OrderEntry.Manual && ord.Filled == 0 && !yaReplicadaP)
				{
					if (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working)
					{
						string instrP = ord.Instrument?.MasterInstrument?.Name;
						int posNeta = 0;
						bool posLeida = false;
						string nombre = ord.Name ?? "";
						// Orders named as a close by the platform, in English or Spanish, always
						// pass, whatever the position.
						bool esCierre = nombre == "Cerrar" || nombre == "Close" || nombre.StartsWith("Close position") || nombre.StartsWith("Cerrar posic");
						// Reading Positions can throw while the collection changes. Up to three
						// reads are tried, 15 ms apart; if all fail, posLeida stays false and the
						// order is let through.
						for (int intento = 0; intento < 3 && !posLeida; intento++)
						{
							try
							{
								Position pos = ord.Account.Positions?.ToArray().FirstOrDefault(p =>
									p != null && p.MarketPosition != MarketPosition.Flat && p.Instrument?.MasterInstrument?.Name == instrP);
								if (pos != null)
									posNeta = pos.MarketPosition == MarketPosition.Long ? pos.Quantity : -pos.Quantity;
								posLeida = true;
							}
							catch
							{
								Thread.Sleep(15);
							}
						}
						bool esCompra = ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover;
						// Example: short 2 and a manual buy 1 passes as a reduction; flat and a
						// buy 1 is cancelled as a manual entry.
						bool dejarPasar = esCierre || !posLeida
							|| (posNeta != 0 && (posNeta > 0) != esCompra && ord.Quantity <= Math.Abs(posNeta));
						if (!posLeida && !esCierre)
							Log(string.Format("⚠\uFE0F PORTERO: no pude leer la posicion de {0}; dejo pasar {1} {2} (nunca se bloquea una posible salida).", instrP, ord.OrderAction, ord.Quantity));
						if (!dejarPasar)
						{
							bloqueadasSinAtm.Add(keyPortero);
							Log(string.Format("🤖🚫 SOLO BOTS: CANCELO entrada MANUAL {0} {1} {2} en la master de bots. Este replicador solo abre con estrategias; para operar a mano usa tu chart del replicador manual.", ord.OrderAction, ord.Quantity, instrP));
							try
							{
								// Beep failures are ignored so the cancel below still runs.
								Console.Beep(900, 200);
								Console.Beep(700, 300);
							}
							catch
							{
							}
							try
							{
								ord.Account.Cancel(new[] { ord });
							}
							catch (Exception ex)
							{
								Log("PORTERO cancel FAIL: " + ex.Message);
							}
							return;
						}
					}
				}

				int topeMinis = 0;
				int topeMicros = 0;
				if (config != null)
					JRGrupos.TopesContratos(config, ord.Account.Name, out topeMicros, out topeMinis);
				bool topeAlcanzado = TopeAlcanzadoMaestra(ord.Account);
				if (config != null && config.Enabled)
				{
					// The cap gate runs only when some cap is set, minis or micros are switched
					// off, or the cap has already been reached.
					if ((topeMinis > 0 || topeMicros > 0 || !config.UsarMinis || !config.UsarMicros || topeAlcanzado) && ord.Filled == 0 && !yaReplicadaP)
					{
						if (ord.OrderState == OrderState.Submitted || ord.OrderState == OrderState.Accepted || ord.OrderState == OrderState.Working)
						{
							string instr = ord.Instrument?.MasterInstrument?.Name ?? "";
							// Only an order for which CuantoAbre reports a positive amount that
							// opens new exposure is checked; an order reported as opening nothing
							// passes every cap.
							int abre = CuantoAbre(ord.Account, instr, ord.OrderAction, ord.Quantity, 0);
							if (abre > 0)
							{
								// With the cap already reached, every opening order is cancelled
								// until it is rearmed, before any amounts are counted.
								if (topeAlcanzado)
								{
									bloqueadasSinAtm.Add(keyPortero);
									bloqueadasTope.Add(keyPortero);
									Log(string.Format("TOPE CONTRATOS MASTER: CANCELO {0} {1} {2} - tope ALCANZADO, pendiente de REARMAR.", ord.OrderAction, ord.Quantity, instr));
									try
									{
										ord.Account.Cancel(new[] { ord });
									}
									catch (Exception ex)
									{
										Log("TOPE MASTER cancel FAIL: " + ex.Message);
									}
									return;
								}

								bool esMicro = JRContratos.EsMicro(instr);
								if (esMicro && !config.UsarMicros || !esMicro && !config.UsarMinis)
								{
									// Adding the key to bloqueadasTope as well only changes the
									// label used if this blocked order later fills and is undone.
									bloqueadasSinAtm.Add(keyPortero);
									bloqueadasTope.Add(keyPortero);
									Log(string.Format("⛔ TOPE CONTRATOS MASTER: CANCELO {0} {1} {2} — los {3} estan APAGADOS en Ajustes.", ord.OrderAction, ord.Quantity, instr, JRContratos.Etiqueta(instr)));
									try
									{
										ord.Account.Cancel(new[] { ord });
									}
									catch (Exception ex)
									{
										Log("TOPE MASTER cancel FAIL: " + ex.Message);
									}
									return;
								}

								// Caps are compared in micro units: a mini counts as ten. Example:
								// a mini with TopeDe of 2 gives a cap of 20.
								int tope = JRContratos.TopeDe(instr, topeMicros, topeMinis);
								if (!esMicro)
									tope *= 10;
								if (tope > 0)
								{
									// abierta is added as it stands, while other pending orders
									// and this order's opening amount are scaled by ten for minis
									// before the sum.
									int abierta = CupoUsadoCuenta(ord.Account, instr);
									int colocada = 0;
									try
									{
										// OrdenesDe reads again, up to three times, a collection that changes while it is copied.
										List<Order> ordenes = ElbenoReplicator.OrdenesDe(ord.Account);
										if (ordenes != null)
										{
											foreach (Order otra in ordenes)
											{
												// The order being checked is skipped, so its own
												// amount is counted only once, through abreUnidades.
												if (otra == null || otra.Id == ord.Id)
													continue;
												if (otra.Instrument?.MasterInstrument?.Name != instr)
													continue;
												// Only Buy and SellShort orders count as placed
												// exposure; Sell and BuyToCover orders are taken as
												// exits. Each one adds only its unfilled remainder.
												if (otra.OrderAction != OrderAction.Buy && otra.OrderAction != OrderAction.SellShort)
													continue;
												if (otra.OrderState == OrderState.Accepted || otra.OrderState == OrderState.Working || otra.OrderState == OrderState.Submitted)
													colocada += Math.Max(0, otra.Quantity - otra.Filled);
											}
										}
									}
									catch
									{
									}
									if (!esMicro)
										colocada *= 10;
									int abreUnidades = esMicro ? abre : abre * 10;
									// Example for a mini with a cap of 20: abierta 10, one other
									// pending mini (10) and this order opening 1 (10) give 30 >
									// 20, so the order is cancelled and the cap is marked reached.
									if (abierta + colocada + abreUnidades > tope)
									{
										bloqueadasSinAtm.Add(keyPortero);
										bloqueadasTope.Add(keyPortero);
										Log(string.Format("⛔ TOPE CONTRATOS MASTER: CANCELO {0} {1} {2} — abierta {3}, colocada {4}, tope {5} ({6}), abre {7} [{8}]. Master y esclavas siguen a la par.",
											ord.OrderAction, ord.Quantity, instr, abierta, colocada, tope, JRContratos.Etiqueta(instr), abre, diagCuantoAbre));
										MarcarTopeAlcanzado(string.Format("{0}: {1} abiertos, tope {2} ({3})", instr, abierta, tope, JRContratos.Etiqueta(instr)), ord.Account);
										try
										{
											Console.Beep(700, 220);
										}
										catch
										{
										}
										try
										{
											ord.Account.Cancel(new[] { ord });
										}
										catch (Exception ex)
										{
											Log("TOPE MASTER cancel FAIL: " + ex.Message);
										}
										return;
									}
								}
							}
						}
					}
				}

				lock (lockObj)
				{
					// The hook is checked again inside the lock, so the branch below and its
					// orderMap changes run only while the master is still hooked.
					if (!EsMaestraEnganchada(ord.Account))
						return;
					string key = KeyOf(ord);
					bool tracked = orderMap.ContainsKey(key);
					Log(string.Format("DIAG branch: tracked={0} mapsize={1}", tracked, orderMap.Count));
					if (!tracked)
					{
						// During a panic, whether on this account, a total panic, or one held by
						// another replicator that is not this replicator's own group panic, new
						// master orders are not copied, because the panic closes positions itself.
						if (CuentaEnPanico(ord.Account) || (panicoEnCurso && panicoTotal || HayPanicoActivoEnOtroReplicador() && !LockEsDeMiPanicoDeGrupo()))
						{
							Log(string.Format("DIAG → PANICO en curso (propio o del otro replicador): NO se replica orden nueva del master (key={0} name='{1}' state={2}) — el cierre lo hace PANICO directamente.", key, ord.Name, ord.OrderState));
						}
						else
						{
							int prevFilled;
							// A key found in finishedMasterFilled belongs to an order already
							// finished. A rise in Filled is a late broker fill and only the
							// difference is mirrored, e.g. recorded 2, now 3, mirrors 1.
							if (finishedMasterFilled.TryGetValue(key, out prevFilled))
							{
								int delta = ord.Filled - prevFilled;
								if ((ord.OrderState == OrderState.Filled || ord.OrderState == OrderState.PartFilled) && delta > 0)
								{
									finishedMasterFilled[key] = ord.Filled;
									Log(string.Format("ALERTA ⚠ FILL TARDIO master: '{0}' id={1} {2} {3} {4} @{5} — el broker lleno una orden ya finalizada (cancel perdio la carrera). Espejando a esclavas.",
										ord.Name, key, ord.OrderAction, delta, ord.Instrument.MasterInstrument.Name, ord.AverageFillPrice));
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
								// Fills stamped before the master was wired are recorded so later
								// events for them fall into the late-fill branch, and they are
								// never replicated.
								if (ord.Time < WiredAtDe(ord.Account))
								{
									finishedMasterFilled[key] = ord.Filled;
									Log(string.Format("DIAG → orden historica pre-wire ya llena (key={0} name='{1}' t={2:HH:mm:ss}), registrar e ignorar", key, ord.Name, ord.Time));
									return;
								}
								Log(string.Format("ALERTA ⚠ orden master vista por primera vez YA LLENA: '{0}' id={1} {2} {3} — replicando ahora", ord.Name, key, ord.OrderAction, ord.Filled));
								finishedMasterFilled[key] = ord.Filled;
								// A manual market close with no OCO named Cerrar, Close or Close
								// position gets new slave orders; any other first-seen filled
								// order mirrors its whole filled quantity.
								bool esCierreManual = ord.OrderEntry == OrderEntry.Manual && ord.OrderType == OrderType.Market && string.IsNullOrEmpty(ord.Oco)
									&& (ord.Name == "Cerrar" || ord.Name == "Close" || ord.Name == "Close position");
								if (esCierreManual)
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
						// A partial fill on a master order with no OCO that was then cancelled or
						// rejected leaves the slaves at a different size, so they are reconciled
						// before their copies are cancelled.
						if (ord.Filled > 0 && string.IsNullOrEmpty(ord.Oco))
							ReconciliarParcialCancelado(ord, key);
						CancelSlaveOrders(key);
						orderMap.Remove(key);
						// Recording the final filled amount sends any later fill of this key into
						// the late-fill branch instead of creating new copies.
						finishedMasterFilled[key] = ord.Filled;
					}
					else if (ord.OrderState == OrderState.Filled)
					{
						Log(string.Format("FILL master {0} id={1} {2} {3} {4} @{5}", ord.Name, key, ord.OrderAction, ord.Filled, ord.Instrument.MasterInstrument.Name, ord.AverageFillPrice));
						// Without an OCO id the slave siblings are found and cancelled by
						// CancelSiblingsInSlaves; with one, the sibling reaches the Cancelled
						// branch and OnSlaveOrderUpdate, so only tracking is cleaned here.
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

		/// <summary>
		/// Only orders tagged by this replicator are handled, and only on Filled or PartFilled, so
		/// every fill of a copy updates the slave net position before any OCO handling.
		/// </summary>
		private void OnSlaveOrderUpdate(object sender, OrderEventArgs e)
		{
			try
			{
				Order ord = e.Order;
				if (ord == null || ord.Instrument == null)
					return;
				if (string.IsNullOrEmpty(ord.Name) || !ord.Name.StartsWith(TAG_PREFIX))
					return;
				if (ord.OrderState != OrderState.Filled && ord.OrderState != OrderState.PartFilled)
					return;

				lock (lockObj)
				{
					UpdateSlaveNetPos(ord);

					// On a partial fill, active OCO siblings are resized to the unfilled
					// remainder. Example: target 3 fills 1, so the stop becomes 2. Siblings
					// already at that size are left alone.
					if (ord.OrderState == OrderState.PartFilled && !string.IsNullOrEmpty(ord.Oco))
					{
						int restante = ord.Quantity - ord.Filled;
						if (restante > 0)
						{
							// OrdenesDe reads again, up to three times, a collection that changes
							// while it is read; only then does this update resize nothing.
							List<Order> hermanas = ElbenoReplicator.OrdenesDe(ord.Account)?.Where(o =>
								o != null && o != ord && o.Oco == ord.Oco && IsActiveState(o.OrderState) && o.Quantity != restante).ToList();
							foreach (Order hermana in hermanas ?? new List<Order>())
							{
								try
								{
									hermana.QuantityChanged = restante;
									ord.Account.Change(new[] { hermana });
									Log(string.Format("[SLAVE] PARCIAL {0} '{1}' {2}/{3}: recorto hermana '{4}' a {5}", ord.Account.Name, ord.Name, ord.Filled, ord.Quantity, hermana.Name, restante));
								}
								catch (Exception ex)
								{
									Log("[SLAVE] PARCIAL recorte FAIL " + hermana.Name + ": " + ex.Message);
								}
							}
						}
						return;
					}

					// From here only a complete fill with an OCO id goes on; a filled order
					// without one has no sibling to cancel.
					if (ord.OrderState != OrderState.Filled)
						return;
					if (string.IsNullOrEmpty(ord.Oco))
						return;

					Log(string.Format("[SLAVE] FILL detected {0} '{1}' {2} {3} @{4} OCO={5}", ord.Account.Name, ord.Name, ord.OrderAction, ord.Filled, ord.AverageFillPrice, ord.Oco));

					List<Order> hermanasActivas;
					try
					{
						// Orders is read directly. If it changes while being enumerated, the
						// cancel of the siblings is skipped for this event rather than retried.
						hermanasActivas = ord.Account.Orders.Where(o =>
							o != null && o != ord && !string.IsNullOrEmpty(o.Oco) && o.Oco == ord.Oco && IsActiveState(o.OrderState)).ToList();
					}
					catch (InvalidOperationException)
					{
						Log("[SLAVE] OCO cancel skip: coleccion modificada durante enumeracion (retrying se omite)");
						return;
					}
					if (hermanasActivas.Count == 0)
					{
						Log("[SLAVE] no hay hermana activa con OCO=" + ord.Oco + " en " + ord.Account.Name);
						return;
					}
					foreach (Order hermana in hermanasActivas)
					{
						try
						{
							ord.Account.Cancel(new[] { hermana });
							Log(string.Format("[SLAVE] CANCEL hermana {0} '{1}' state={2} OCO={3}", ord.Account.Name, hermana.Name, hermana.OrderState, hermana.Oco));
						}
						catch (Exception ex)
						{
							Log("[SLAVE] CANCEL FAIL " + hermana.Name + ": " + ex.Message);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log("OnSlaveOrderUpdate ERROR: " + ex.Message);
			}
		}

		/// <summary>
		/// Fills are counted by difference against the last Filled seen for each account and order
		/// id, so repeated events with the same Filled add nothing. Example: events reporting 2
		/// then 5 filled add 2, then 3.
		/// </summary>
		private void UpdateSlaveNetPos(Order ord)
		{
			try
			{
				string fillKey = ord.Account.Name + ":" + ord.Id.ToString();
				int yaContado;
				countedSlaveQty.TryGetValue(fillKey, out yaContado);
				int delta = ord.Filled - yaContado;
				if (delta <= 0)
					return;
				countedSlaveQty[fillKey] = ord.Filled;
				string instr = ord.Instrument?.MasterInstrument?.Name ?? "?";
				// Buy and BuyToCover add to the net position, every other action subtracts, e.g. a
				// net of 3 after a sell of 2 becomes 1.
				int conSigno = ord.OrderAction == OrderAction.Buy || ord.OrderAction == OrderAction.BuyToCover ? delta : -delta;
				string posKey = PosKeyOf(ord.Account.Name, instr);
				int previa;
				slaveNetPos.TryGetValue(posKey, out previa);
				int neta = previa + conSigno;
				slaveNetPos[posKey] = neta;
				Log(string.Format("[SLAVE] netpos {0} = {1} (tras {2} {3})", posKey, neta, ord.OrderAction, delta));
			}
			catch (Exception ex)
			{
				Log("UpdateSlaveNetPos ERROR: " + ex.Message);
			}
		}

		/// <summary>
		/// Called with lockObj held from the cancelled branch of OnMasterOrderUpdate, before the
		/// key is removed from orderMap, because the slave list is read from it.
		/// </summary>
		private void ReconciliarParcialCancelado(Order m, string masterKey)
		{
			try
			{
				List<Order> slaves;
				if (!orderMap.TryGetValue(masterKey, out slaves))
					return;
				foreach (Order slaveRef in slaves)
				{
					// The binding is looked up by account, and slaves that are inactive or have a
					// ratio of zero or less are not corrected.
					SlaveBinding binding = slaveBindings.FirstOrDefault(x => x.Account == slaveRef.Account);
					if (binding == null || !binding.Active || binding.Ratio <= 0)
						continue;

					Order actual = null;
					try
					{
						// The order's current state is read from the account by id when possible;
						// if that fails, the reference stored in orderMap supplies Filled.
						actual = slaveRef.Account.Orders?.FirstOrDefault(o => o.Id == slaveRef.Id);
					}
					catch
					{
					}
					int slaveFilled = actual != null ? actual.Filled : slaveRef.Filled;
					// A master fill of at least one always expects at least one slave contract.
					// Example: master filled 3 with ratio 2 expects 6; a slave that filled 7 gives
					// diff -1, so it sells 1 at market after a buy.
					int esperado = m.Filled <= 0 ? 0 : Math.Max(1, (int)Math.Round(m.Filled * binding.Ratio));
					int diff = esperado - slaveFilled;
					if (diff == 0)
						continue;

					OrderAction accion = m.OrderAction;
					if (diff < 0)
					{
						accion = m.OrderAction == OrderAction.Buy || m.OrderAction == OrderAction.BuyToCover ? OrderAction.Sell : OrderAction.Buy;
						diff = -diff;
					}
					Log(string.Format("RECONCILIA {0}: master llenó {1} y cancelo; esclava llenó {2}, esperado {3} → {4} {5} market", slaveRef.Account.Name, m.Filled, slaveFilled, esperado, accion, diff));
					// The correction carries TAG_PREFIX, so the master handler ignores it and
					// OnSlaveOrderUpdate counts its fill in the slave net position.
					Order recon = slaveRef.Account.CreateOrder(m.Instrument, accion, OrderType.Market, OrderEntry.Manual, TimeInForce.Day, diff, 0, 0, string.Empty,
						TAG_PREFIX + "RECON_" + m.Id.ToString(), Globals.MaxDate, null);
					slaveRef.Account.Submit(new[] { recon });
				}
			}
			catch (Exception ex)
			{
				Log("RECONCILIA ERROR: " + ex.Message);
			}
		}
	}
}
