using System;
using System.Linq;
using System.Windows;
using NinjaTrader.Data;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class ElbenoReplicator : AddOnBase
	{
		// Firma que identifica el wiring efectivo que el exterior puede cambiar SIN re-sync.
		// La clave de reajustes era solo Symbol+Qty+Ratio(+Activo); una familia nueva,
		// un re-ratio, un activa/desactiva o un renombrar el Virtual dejaban la copia fantasma vieja
		// hasta el próximo cambio de posición. Ahora cada foto incluye ESCLAVAS, RATIO y ACTIVO.
		internal static string FirmaWiring(ReplicatorConfig c)
		{
			// A null config yields an empty signature.
			if (c == null) return "";
			var ps = JRGrupos.Efectivos(c).Where(g => g.Activo && !string.IsNullOrWhiteSpace(g.Master))
				.Select(g => g.Master + ">" + string.Join(",", g.Slaves.Select(x => x.Name + "|" + x.Ratio + "|" + x.Active)));
			// Any change to a slave's name, ratio or active flag, a new active group, or the
			// global Enabled flag changes the string, e.g. "True#M1>S1|2|True,S2|1|False".
			// Inactive groups and groups with a blank master are left out.
			return c.Enabled + "#" + string.Join(";", ps);
		}

		// Recalcula el Grupo de cada binding YA enganchado, sin pasar por ApplyConfig/re-sync.
		private void RefrescarFiltrosEnCaliente()
		{
			try
			{
				// También recalcular el Grupo de cada binding para el UI por grupo
				// (las suscripciones siguen intactas — NO se toca TargetAccounts ni se re-sincroniza).
				var grupos = JRGrupos.Efectivos(config).Where(g => g.Activo).ToList();
				lock (lockObj)
				{
					// The first active group that lists the slave sets its Grupo. A binding found
					// in no group keeps its previous Grupo. Subscriptions are left untouched.
					foreach (var sb in slaveBindings)
						foreach (var g in grupos)
							if (g.Slaves.FirstOrDefault(x => string.Equals(x.Name, sb.Account.Name, StringComparison.Ordinal)) != null)
							{ sb.Grupo = g.Nombre; break; }
				}
			}
			catch (Exception ex)
			{
				Log("RefrescarFiltrosEnCaliente ERROR: " + ex.Message);
			}
		}

		// botón "Reset datos": limpia la contabilidad interna y re-engancho de cero con la
		// configuración vigente.
		public void ResetDatos()
		{
			Log("🔄 RESET DATOS — limpio contabilidad interna y re-engancho de cero");
			if (HayTopeQueRearmar)
				RearmarTopeContratos();
			// The true argument makes ApplyConfig rebuild from scratch. The contract cap is
			// re-armed first when one is pending.
			ApplyConfig(config, true);
		}

		// Estado de cuenta: se anota en el log para las cuentas de Elbeno y, si el enganche no está
		// completo, se reintenta (como mucho cada 2 s).
		private void OnAccountStatus(object sender, AccountStatusEventArgs e)
		{
			try
			{
				Account a = e?.Account;
				if (a != null && (EsMaestraEnganchada(a) || slaveBindings.Any(s => s.Account == a)))
					Log("CONN {0}: ConnStatus={1} wired={2}".Replace("{0}", a.Name).Replace("{1}", a.Connection?.Status.ToString() ?? "?").Replace("{2}", wired.ToString()));
			}
			catch { }
			// The rewire also runs when wiring is only partial, meaning some master did not load.
			if (!wired || HayFamiliasPendientes) // engancho PARCIAL = una maestra no cargó; reintentar
			{
				// Retries are throttled to one every 2000 ms, because account status events can
				// arrive in bursts.
				if ((DateTime.Now - lastWireAttempt).TotalMilliseconds > 2000)
				{
					lastWireAttempt = DateTime.Now;
					TryWireAccounts();
				}
			}
		}

		// Watchdog de conexión de maestras y esclavas. Al reconectar re-arma los
		// OrderUpdate; al desconectar solo avisa (log + UI).
		private void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
		{
			try
			{
				Account[] mInst = masterAccounts; // instantánea anti-race
				Account master = mInst.FirstOrDefault(m => m.Connection != null && sender == m.Connection);
				// With no masters there is nothing to watch. The snapshot in mInst keeps the
				// lookup and this check on the same array.
				if (mInst.Length == 0) return;
				bool isMaster = master != null;

				SlaveBinding slave = null;
				if (!isMaster)
				{
					lock (lockObj)
					{
						slave = slaveBindings.FirstOrDefault(sb => sb.Account?.Connection != null && sender == sb.Account.Connection);
					}
					// Events from connections that belong to neither a master nor a slave are
					// ignored.
					if (slave == null) return; // conexión ajena a las cuentas de Elbeno
				}

				if (e.Status == ConnectionStatus.Connected)
				{
					// Reconexión: re-enganchar el tracking de cerrojos (vuelve a registrarse en Account.OrderUpdate)
					Log(isMaster
						? string.Format("CONN(estatico) MASTER RECONECTADO {0} (wired={1})", master.Name, wired)
						: string.Format("CONN(estatico) ESCLAVA RECONECTADA {0} (wired={1})", slave.Account.Name, wired));
					if (wired)
					{
						lock (lockObj)
						{
							// Guardia: solo se re-arma si hay algo que re-armar (alguna maestra cargó).
							if (mastersWired.Length > 0 && wired)
							{
								// Re-enganche LIGERO: NO llamamos ApplyConfig entero ni UnwireMaster.
								// Solo restauro los OrderUpdate, sin tocar mastersWired ni el circuito de cierre.
								try
								{
									foreach (var m in mastersWired)
									{
										// Removing before adding keeps exactly one subscription.
										// Removing a handler that is not attached does nothing, so
										// repeated reconnects never stack duplicate handlers.
										m.OrderUpdate -= OnMasterOrderUpdate;  m.OrderUpdate += OnMasterOrderUpdate;
									}
									// Solo las esclavas cuya maestra está enganchada.
									foreach (var b in slaveBindings.Where(b => EsMaestraEnganchada(b.Master)))
									{
										// The same remove-then-add pattern applies here. Only
										// slaves whose master is wired are re-armed, so a slave of
										// an unloaded master stays silent.
										b.Account.OrderUpdate -= OnSlaveOrderUpdate;  b.Account.OrderUpdate += OnSlaveOrderUpdate;
									}
									Log("CONN re-armados OrderUpdate master+slaves (tracking intacto)");
								}
								catch (Exception ex) { Log("CONN re-arm ERROR: " + ex.Message); }
							}
						}
						OnStateChanged?.Invoke();
					}
					// A master that connects after the initial wiring has failed gets wired here
					// rather than waiting for the next status event.
					if (isMaster && !EsMaestraEnganchada(master)) // maestra aún sin enganchar: intentarlo ahora
						TryWireAccounts();
				}
				else if (e.Status == ConnectionStatus.Disconnected || e.Status == ConnectionStatus.Disconnecting)
				{
					// Maestra desconectada NO cierra las esclavas. Solo log + UI.
					Log(isMaster
						? string.Format("CONN(estatico) MASTER DESCONECTADO ({0}) — las esclavas NO se cierran solas", e.Status)
						: string.Format("CONN(estatico) ESCLAVA {0} DESCONECTADA ({1}) — esa cuenta no replicara hasta que vuelva", slave.Account.Name, e.Status));
					// A disconnect only notifies. Slave positions are left as they are.
					OnStateChanged?.Invoke();
				}
			}
			catch (Exception ex) { Log("OnConnectionStatusUpdate ERROR: " + ex.Message); }
		}


		// ============================================================
		// PROTECCIÓN contra dos versiones de Elbeno cargadas a la vez (actualización a medias).
		// ============================================================
		// Se buscan en el dominio actual otros ensamblados con el prefijo de Elbeno. Regla: si hay una
		// versión SUPERIOR, esta es la vieja y sigue funcionando; si esta es la más nueva, programa la
		// limpieza de las viejas y, si alguna está en marcha, se retira; si ya no queda ninguna, re-engancha.

		private static Version VersionDeEnsamblado(string n)
		{
			int i = (n ?? "").LastIndexOf('v');
			// The version is the text after the last 'v' in the assembly name, e.g. "...v2.3"
			// gives 2.3. A name with no 'v', or with an unparsable tail, gives 0.0, so it always
			// compares as the oldest.
			return i < 0 || !Version.TryParse(n.Substring(i + 1), out Version v) ? new Version(0, 0) : v;
		}

		// ¿La otra instancia de Elbeno está EN MARCHA (campo instance asignado)? Si dudo, NO declaro
		// duplicado: nunca retiro a la instancia buena por una falsa alarma.
		private static bool OtraEnMarcha(Assembly a)
		{
			try
			{
				var t = a.GetType("NinjaTrader.NinjaScript.AddOns.ElbenoReplicator", false);
				var f = t?.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				// Any doubt, such as a missing type, a missing field or a reflection error,
				// returns false. The running copy is therefore never retired by a false alarm.
				return f != null && f.GetValue(null) != null;
			}
			catch { return false; }
		}

		private void ComprobarDobleVersion()
		{
			try
			{
				string miNombre = typeof(ElbenoReplicator).Assembly.GetName().Name ?? "";
				// A copy whose own name lacks the prefix never takes part in duplicate handling.
				if (!miNombre.StartsWith(PREFIJO_DLL, StringComparison.OrdinalIgnoreCase)) return;
				Version vMia = VersionDeEnsamblado(miNombre);

				// Probable = nombre con el prefijo de Elbeno y distinto del mío.
				var probables = AppDomain.CurrentDomain.GetAssemblies()
					.Where(a => { try { string n = a.GetName().Name; return n != null && n != miNombre && n.StartsWith(PREFIJO_DLL, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
					.ToList();
				if (probables.Count == 0)
				{
					// Se ha cerrado la otra versión: volver a engancharse.
					if (retiradoPorDuplicado) Reenganchar("ya no hay otra version cargada");
					return;
				}

				// ¿alguna de versión SUPERIOR? → esta es la vieja y sigue funcionando. A igual versión
				// (o ninguna legible) desempata el nombre: solo una de las dos se tiene por la nueva.
				if (probables.Any(a => { string n = a.GetName().Name; Version v = VersionDeEnsamblado(n);
					return v > vMia || v == vMia && string.CompareOrdinal(n, miNombre) > 0; })) return;

				// Esta es la más nueva: programar el borrado de las viejas al cerrar NinjaTrader.
				LanzarLimpiezaDuplicado(miNombre);

				// Solo cuenta una instancia real y en marcha (campo instance != null).
				var otras = probables.Where(OtraEnMarcha).Select(a => a.GetName().Name).ToList();

				// Diagnóstico DE UNA VEZ: un volcado por proceso basta para decidir, sin llenar el log.
				if (!diagDobleHecho)
				{
					diagDobleHecho = true;
					foreach (var a in probables)
					{
						string dt;
						try { var t = a.GetType("NinjaTrader.NinjaScript.AddOns.ElbenoReplicator", false); var f = t?.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); dt = "tipo=" + (t != null) + " campo=" + (f != null) + " valor=" + (f != null && f.GetValue(null) != null) + " loc=" + a.Location + " dyn=" + a.IsDynamic; }
						catch (Exception ex) { dt = "EXC " + ex.Message; }
						Log("DIAG DOBLE " + a.FullName + " | " + dt);
					}
				}
				// A copy that is loaded but not running does not count as a duplicate. If this
				// copy had retired, it takes over again.
				if (otras.Count == 0) { if (retiradoPorDuplicado) Reenganchar("la version vieja no esta en marcha"); return; }
				// The flag is set before unwiring and before the warning, so later checks return
				// here and the message box is shown only once per retirement.
				if (retiradoPorDuplicado) return;      // ya estoy retirada
				retiradoPorDuplicado = true;
				// Unwiring releases this copy's locks and OrderUpdate handlers, so trades are not
				// replicated twice while the other copy runs.
				try { UnwireMaster(); } catch { }      // suelta cerrojos y OrderUpdate
				Log("⛔ DOBLE VERSION: tambien esta funcionando " + string.Join(", ", otras) + " (actualizacion a medias). Esta (" + miNombre + ") NO se engancha para no replicar dos veces; al cerrar NinjaTrader se borra la vieja.");
				try
				{
					// The message box is posted to the UI dispatcher because this check can run
					// off the UI thread.
					if (Application.Current != null)
						Application.Current.Dispatcher.BeginInvoke(new Action(() =>
							MessageBox.Show(JRTexts.TG(TXT_DOBLE), JRTexts.TG(TIT_DOBLE), MessageBoxButton.OK, MessageBoxImage.Exclamation)));
				}
				catch { }
				OnStateChanged?.Invoke();
			}
			catch { }
		}

		// Vuelve a enganchar esta instancia (con todos sus OrderUpdate, que se des-engancharon al retirarse).
		private void Reenganchar(string motivo)
		{
			retiradoPorDuplicado = false;
			Log("✅ DOBLE VERSION: " + motivo + " — esta version se engancha y protege.");
			try { TryWireAccounts(); } catch { }
			// refrescar el panel de Elbeno si Control Center está abierto
			try
			{
				if (Application.Current != null)
					Application.Current.Dispatcher.BeginInvoke(new Action(() => { foreach (Window w in Application.Current.Windows) if (w is ControlCenter) { OnWindowCreated(w); return; } }));
			}
			catch { }
			OnStateChanged?.Invoke();
		}

		// Lanza un script que espera a que se cierre NinjaTrader (lo que descarga la DLL vieja) y entonces
		// borra las demás versiones. La propia nunca se toca.
		private void LanzarLimpiezaDuplicado(string mia)
		{
			// The cleanup is scheduled at most once per instance, however many times the check
			// runs.
			if (limpiezaDuplicadoLanzada) return; limpiezaDuplicadoLanzada = true;
			try
			{
				string custom = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "bin", "Custom");
				string dir = Path.Combine(Path.GetTempPath(), "ElbenoGuardian-update");
				Directory.CreateDirectory(dir);
				string script = Path.Combine(dir, "limpiar-ElbenoGuardianManual.ps1");
				// PowerShell single-quoted strings escape a quote by doubling it, e.g. O'x becomes
				// 'O''x'.
				Func<string, string> q = x => "'" + x.Replace("'", "''") + "'";
				var sb = new System.Text.StringBuilder();
				sb.AppendLine("$ErrorActionPreference='SilentlyContinue'");
				sb.AppendLine("$log=" + q(Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "guardian-update.log")));
				sb.AppendLine("function L($m){ Add-Content -Path $log -Value ((Get-Date).ToString('yyyy-MM-dd HH:mm:ss') + ' ' + $m) }");
				sb.AppendLine("L 'Doble version: espero a que se cierre NinjaTrader para borrar la vieja...'");
				// The loop waits in 3-second steps up to 86400 seconds, which is 24 hours.
				sb.AppendLine("$i=0; while ((Get-Process NinjaTrader -ErrorAction SilentlyContinue) -and $i -lt 86400) { Start-Sleep 3; $i+=3 }");
				sb.AppendLine("if (Get-Process NinjaTrader -ErrorAction SilentlyContinue) { L 'NinjaTrader sigue abierto tras 24 h: no toco nada.'; exit }");
				sb.AppendLine("Start-Sleep 2"); // que suelte el handle de la DLL
				// The filter compares the file's base name with this assembly's name, so only the
				// running DLL survives. Every other matching DLL in Custom is deleted.
				sb.AppendLine("Get-ChildItem " + q(custom) + " -Filter " + q(PREFIJO_DLL + "*.dll") + " | Where-Object { $_.BaseName -ne " + q(mia) + " } | ForEach-Object { Remove-Item $_.FullName -Force; L ('Borrada version vieja: ' + $_.Name) }");
				sb.AppendLine("L 'Limpieza terminada.'");
				File.WriteAllText(script, sb.ToString());
				// The script runs hidden as a separate process, so it outlives NinjaTrader and can
				// delete the unloaded DLL.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"") { UseShellExecute = false, CreateNoWindow = true });
				Log("DOBLE VERSION: limpieza programada para cuando se cierre NinjaTrader (" + script + ")");
			}
			catch (Exception e) { Log("DOBLE VERSION: no se pudo programar la limpieza: " + e.Message); }
		}


	}
}
