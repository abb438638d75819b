/*
 * Mirrors changes to master orders onto their slave copies, cancels those copies, and writes every
 * log line to several outputs; it also declares the state the rest of the add-on shares. Both
 * order routines look up the master's key in orderMap to get the stored slave orders. For each one
 * they take a fresh snapshot of the slave account's Orders and find the live copy again by Id,
 * acting only while it is in an active state. A failure on one slave is logged and the loop moves
 * on to the next. Log sends each line to the output tab, the OnLogLine subscribers, a shared file
 * and EmpujarAvisoCentral, and each output has its own catch.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.Indicators;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

//This namespace holds Add ons in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.AddOns
{
	public partial class ElbenoReplicator : AddOnBase
	{
/// <summary>
/// Gets the key with KeyOf, the same lookup CancelSlaveOrders uses, so a master whose key was never
/// stored in orderMap is logged and ignored.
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
            // Only the first binding for the slave's account is used. A slave whose binding is
            // missing, inactive or has a ratio of zero or less keeps its order as it is.
            var b = slaveBindings.FirstOrDefault(s => s.Account == slaveRef.Account);
            if (b == null) { Log("MOD skip: " + slaveRef.Account.Name + " no en slaveBindings"); continue; }
			if (!b.Active) { continue; }
            if (b.Ratio <= 0) { Log(string.Format("MOD skip: {0} ratio inválido ({1})", slaveRef.Account.Name, b.Ratio)); continue; }
            List<Order> slaveOrders;
            // ToList takes a snapshot so the search below does not enumerate the live collection.
            // If the collection changes while it is being copied, this slave is skipped for this
            // call only. A null Orders becomes an empty list, which ends in the "not found" log.
            try { slaveOrders = slaveRef.Account.Orders?.ToList() ?? new List<Order>(); }
            catch (InvalidOperationException) { Log("MOD skip " + slaveRef.Account.Name + ": Orders modificado durante snapshot"); continue; }
            // The stored reference can be stale, so the copy is found again by Id, and only a
            // state that IsActiveState accepts can be changed.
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
            // The contract cap can cut the quantity further. A result of 0 or less leaves this
            // slave order unchanged.
            desiredQty = LimitarPorTopeContratos(b.Account, m.Instrument, m.OrderAction, desiredQty, b.Ratio, "MOD");
            if (desiredQty <= 0) { continue; }
            bool changed = false;
            // Prices are copied from the master without scaling. The 1e-9 tolerance stops
            // floating-point noise from sending a change that does nothing.
            if (Math.Abs(slaveCopy.LimitPrice - m.LimitPrice) > 1e-9) { slaveCopy.LimitPriceChanged = m.LimitPrice; changed = true; }
            if (Math.Abs(slaveCopy.StopPrice  - m.StopPrice)  > 1e-9) { slaveCopy.StopPriceChanged  = m.StopPrice;  changed = true; }
            if (slaveCopy.Quantity != desiredQty) { slaveCopy.QuantityChanged = desiredQty; changed = true; }
            // Only the fields that differ are set, and all of them go out in a single Change call
            // per slave order.
            if (changed)
            {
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
        /// <summary>
        /// Unlike ModifySlaveOrders, this does not check slaveBindings, so it cancels copies
        /// whatever the binding's Active flag or ratio.
        /// </summary>
        private void CancelSlaveOrders(string masterKey)
{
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
            // A copy that is already filled, cancelled or gone is skipped, so cancelling the same
            // master twice only adds log lines.
            var slaveCopy = acctOrders.FirstOrDefault(o => o.Id == slaveRef.Id && IsActiveState(o.OrderState));
            if (slaveCopy == null)
            {
                Log(string.Format("CANCEL skip: '{0}' id={1} en {2} — ya inactiva o no encontrada",
                    slaveRef.Name, slaveRef.Id, slaveRef.Account.Name));
                continue;
            }
            slaveCopy.Account.Cancel(new[] { slaveCopy });
            Log("CANCEL " + slaveCopy.Account.Name + ": '" + slaveCopy.Name + "' " + slaveCopy.Instrument?.MasterInstrument?.Name);
        }
        catch (Exception ex)
        {
            Log("CANCEL FAIL " + slaveRef.Account.Name + " [" + slaveRef.Name + "]: " + ex.Message);
        }
    }
}
		public void Log(string msg)
		{
		    // Local time with milliseconds, for example "[JR] 14:03:27.512 MOD ...".
		    string line = string.Format("[JR] {0:HH:mm:ss.fff} {1}", DateTime.Now, msg);
		    try { NinjaTrader.Code.Output.Process(line, PrintTo.OutputTab1); } catch {}
		    // The handler is copied into a local first, so an unsubscribe between the null check
		    // and the call cannot cause a null invocation.
		    try { var h = OnLogLine; if (h != null) h(line); } catch {}
            try
            {
                // logFileLock and LogPath are static, so every instance writes through the same
                // lock to the same file.
                lock (logFileLock)
                {
                    // The writer opens lazily in append mode, with FileShare.ReadWrite so the file
                    // can still be read while it is open. It writes UTF-8 without a BOM, and
                    // AutoFlush puts each line on disk at once.
                    if (logWriter == null) logWriter = new System.IO.StreamWriter(new System.IO.FileStream(LogPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                    logWriter.WriteLine(line);
                }
            }
            catch { try { lock (logFileLock) { var w = logWriter; logWriter = null; w?.Dispose(); } } catch {} try { lock (logFileLock) { System.IO.File.AppendAllText(LogPath, line + Environment.NewLine, new System.Text.UTF8Encoding(false)); } } catch {} }
            // Every output swallows its own exception, so Log never throws to the trading code
            // that calls it.
            try { EmpujarAvisoCentral(line); } catch {}
		}

		/// <summary>
		/// Volatile makes readers on other threads see the latest array reference that was
		/// assigned.
		/// </summary>
		private volatile Account[] masterAccounts = new Account[0];
		private volatile Account[] mastersWired = new Account[0];
		/// <summary>
		/// Keys in this and the other OrdinalIgnoreCase collections compare without regard to case.
		/// The collections without a comparer use the default case-sensitive string comparison.
		/// </summary>
		private readonly Dictionary<string, DateTime> wiredAtPorMaestra = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, string> familiasPendientes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private volatile HashSet<string> esclavasPendientes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> esclavasAvisadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private DateTime ultimoReintentoEsclavas = DateTime.MinValue;
		private readonly List<SlaveBinding> slaveBindings = new List<SlaveBinding>();
		/// <summary>
		/// Maps a master order key to the slave orders placed for it. It is read by both
		/// ModifySlaveOrders and CancelSlaveOrders.
		/// </summary>
		private readonly Dictionary<string, List<Order>> orderMap = new Dictionary<string, List<Order>>();
		private readonly Dictionary<string, int> finishedMasterFilled = new Dictionary<string, int>();
		private readonly Dictionary<string, string> masterToSlaveOco = new Dictionary<string, string>();
		private readonly Dictionary<string, int> slaveNetPos = new Dictionary<string, int>();
		private DateTime ultimoAvisoStopCorto = DateTime.MinValue;
		private readonly Dictionary<string, DateTime> bracketHuerfanoDesde = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, int> countedSlaveQty = new Dictionary<string, int>();
		/// <summary>
		/// A new GUID in "N" format, 32 hex digits with no hyphens, is made for each instance.
		/// </summary>
		public readonly string GenId = Guid.NewGuid().ToString("N");
		private readonly object lockObj = new object();
		private DateTime lastWireAttempt = DateTime.MinValue;
		private DateTime ultimoChequeoCentinela = DateTime.MinValue;
		private readonly Dictionary<string, DateTime> avisoDesalineadaConPos = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, double> topeBaseline = new Dictionary<string, double>();
		/// <summary>
		/// Set to the date on which the instance was constructed.
		/// </summary>
		private DateTime topeBaselineDia = DateTime.Today;
		private DateTime ultimoHistorial = DateTime.MinValue;
		private readonly HashSet<string> cuentasEnTope = new HashSet<string>();
		private DateTime ultimoDiaCupoContratos = DateTime.MinValue;
		private string topeMotivo = "";
		private readonly Dictionary<string, int[]> cupoBase = new Dictionary<string, int[]>();
		private readonly HashSet<string> maestrasEnTope = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> topeDisparadoGrupos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> topeSoloRegistroAvisado = new HashSet<string>();
		private readonly Dictionary<string, DateTime> sinSlDesde = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, DateTime> slGuardPlantadoEn = new Dictionary<string, DateTime>();
		private DateTime ultimaAlertaSinSl = DateTime.MinValue;
		private readonly HashSet<string> bloqueadasSinAtm = new HashSet<string>();
		private readonly HashSet<string> leakDeshechoSinAtm = new HashSet<string>();
		private readonly HashSet<string> bloqueadasTope = new HashSet<string>();
		private readonly HashSet<string> sinSlPreguntado = new HashSet<string>();
		// Clave de pregunta -> cuando el trader cerro a mano (X/Escape) el dialogo de posicion sin ATM.
		private readonly Dictionary<string, DateTime> sinSlEnCalma = new Dictionary<string, DateTime>();
		private readonly object lockSinSl = new object();
		private readonly Dictionary<string, KeyValuePair<int, DateTime>> posVista = new Dictionary<string, KeyValuePair<int, DateTime>>();
		private readonly Dictionary<string, KeyValuePair<int, DateTime>> ultimoFillVisto = new Dictionary<string, KeyValuePair<int, DateTime>>();
		private readonly HashSet<string> fillsVistos = new HashSet<string>();
		private readonly HashSet<string> avisadoSinConfirmar = new HashSet<string>();
		private readonly List<System.Windows.Window> dialogosSinSl = new List<System.Windows.Window>();
		private readonly Dictionary<object, DateTime> atmsDeshechos = new Dictionary<object, DateTime>();
		private readonly object panicoLock = new object();
		private readonly List<Account> panicoCuentas = new List<Account>();
		private readonly HashSet<string> panicoNombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> panicoGrupos = new List<string>();
		private volatile bool panicoSoyAplanador = true;
		private DateTime ultimoChequeoCruzado = DateTime.MinValue;
		private DateTime ultimoAvisoLicConPos = DateTime.MinValue;
		private DateTime ultimaValidacionLic = DateTime.MinValue;
		private readonly Dictionary<string, DateTime> ultimoAvisoCentral = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, DateTime> ultimoFlattenCuenta = new Dictionary<string, DateTime>();
		private readonly Dictionary<string, object[]> cicloCierre = new Dictionary<string, object[]>();
		private readonly Dictionary<string, int> qtyPasadaGuardia = new Dictionary<string, int>();
		private DateTime ultimaRecogidaComandos = DateTime.MinValue;

		/// <summary>
		/// Static, so it is one lock shared by every instance in the process.
		/// </summary>
		private static readonly object instanceLock = new object();
		/// <summary>
		/// Fixed file names in NinjaTrader's user data folder, the same for all instances.
		/// </summary>
		private static readonly string ConfigPath = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "elbeno-replicator.json");
		private static readonly string LogPath = System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "elbeno-replicator.log");
		private static readonly object logFileLock = new object();
		private static readonly DateTime? FechaCaducidad = null;
		private static readonly string[] TIPOS_AVISO = new string[] { "PANICO", "TOPE DE SEGURIDAD", "TOPE CONTRATOS", "GUARDIA", "SIN-SL", "CADENA", "CONFLICTO", "LICENCIA", "CONVIVENCIA" };

		/// <summary>
		/// Always executable. CanExecuteChanged has empty accessors, so WPF is never told to query
		/// CanExecute again.
		/// </summary>
		private class RelayCommand : System.Windows.Input.ICommand
		{
			private readonly Action<object> exec;
			public RelayCommand(Action<object> exec) { this.exec = exec; }
			public bool CanExecute(object parameter) { return true; }
			public void Execute(object parameter) { exec(parameter); }
			public event EventHandler CanExecuteChanged { add { } remove { } }
		}

		/// <summary>
		/// Ties one slave account to its master, with a quantity multiplier, an on/off flag and a
		/// group name that defaults to empty.
		/// </summary>
		private class SlaveBinding
		{
			public Account Account;
			/// <summary>
			/// Multiplies the master quantity. ModifySlaveOrders skips any binding whose value is
			/// zero or less.
			/// </summary>
			public double Ratio;
			public bool Active;
			public Account Master;
			public string Grupo = "";
		}
	}
}
