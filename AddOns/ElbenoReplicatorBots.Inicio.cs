/*
 * Runs the lifecycle of the bots replicator. On Configure it becomes the single live instance: it
 * loads the JSON config, subscribes to account and connection status, starts a 500 ms watchdog
 * timer and tries to wire the accounts. Terminated undoes each of these steps. A Tools menu item
 * opens one config window at a time. ApplyConfig resets the stops, ends the panic guard and saves
 * the config, then either applies it hot, rewires only the changed families, or does a full unwire
 * and rewire. All wiring state (masterAccounts, mastersWired, slaveBindings, familiasPendientes)
 * is shared with the other partial files and changed under lockObj.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    // ==========================================================
    // Ciclo de vida, configuracion, log, estado
    // del enganche y licencia del replicador de BOTS.
    // ==========================================================
    public partial class ElbenoReplicatorBots : AddOnBase
    {
        // ---------------- Singleton ----------------
        private static ElbenoReplicatorBots instance;
        /// <summary>
        /// Guards the static instance field, so the takeover in Configure and the clearing in
        /// Terminated never interleave across instances.
        /// </summary>
        private static readonly object instanceLock = new object();

        // Estado runtime
        private volatile ReplicatorConfig config;
        /// <summary>
        /// Set to false by UnwireMaster. DesengancharFamilia sets it to true only while at least
        /// one master is still hooked.
        /// </summary>
        private volatile bool wired;
        /// <summary>
        /// Static, so every instance shares one writer to the log file. Log opens it on first use
        /// and Terminated disposes it, always under logFileLock.
        /// </summary>
        private static StreamWriter logWriter;
        private static readonly object logFileLock = new object();
        private string lastBlockReason;
        // Nada lo activa en este replicador; TryWireAccounts lo respeta como el gemelo.
        private volatile bool retiradoPorDuplicado;
        /// <summary>
        /// System.Threading.Timer callbacks run on pool threads, so a slow tick can overlap the
        /// next one; tickEnCurso prevents that.
        /// </summary>
        private Timer vigiaTimer;
        /// <summary>
        /// 0 means idle and 1 means a tick is running. It is only read and written through
        /// Interlocked.
        /// </summary>
        private int tickEnCurso;

        /// <summary>
        /// Both files live in the NinjaTrader user data folder. SaveConfig first writes a ".tmp"
        /// file beside the config file.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(Globals.UserDataDir, "elbeno-replicator-bots.json");
        private static readonly string LogPath = Path.Combine(Globals.UserDataDir, "elbeno-replicator-bots.log");

        // Version de evaluacion: null = sin fecha limite (como el replicador manual).
        private static readonly DateTime? FechaCaducidad = null;
        /// <summary>
        /// With FechaCaducidad null this is always false. If it held a day D, it would return false
        /// all of D and true from D+1 on.
        /// </summary>
        private static bool Caducado
        {
            // El ultimo dia aun se puede usar; caduca al dia siguiente.
            get { return FechaCaducidad.HasValue && DateTime.Now.Date > FechaCaducidad.Value.Date; }
        }

        /// <summary>
        /// Receives every formatted line that Log produces. Exceptions thrown by handlers are
        /// swallowed in Log.
        /// </summary>
        public event Action<string> OnLogLine;
        public event Action OnStateChanged;

        /// <summary>
        /// ApplyConfig swaps this reference for a new object. Readers should take the reference
        /// once and keep using that copy.
        /// </summary>
        public ReplicatorConfig Config { get { return config; } }

        // ---------------- Enganche ----------------
        private readonly object lockObj = new object();
        /// <summary>
        /// Both arrays are replaced whole, never edited in place, so code reading the volatile
        /// field gets a complete array.
        /// </summary>
        private volatile Account[] masterAccounts = new Account[0];
        /// <summary>
        /// Masters whose OrderUpdate is hooked. EsMaestraEnganchada searches this array by object
        /// reference.
        /// </summary>
        private volatile Account[] mastersWired = new Account[0];
        /// <summary>
        /// Time each master was hooked, keyed by name and ignoring case. WiredAtDe returns MaxValue
        /// for a name that is missing.
        /// </summary>
        private readonly Dictionary<string, DateTime> wiredAtPorMaestra = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a master name to the reason its family could not be wired. While it has any entry,
        /// OnAccountStatus keeps calling TryWireAccounts.
        /// </summary>
        private readonly Dictionary<string, string> familiasPendientes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When this set is not empty, the timer calls ReintentarEsclavasTardias, which retries
        /// wiring every 5 s.
        /// </summary>
        private volatile HashSet<string> esclavasPendientes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Locked on itself through AvisoEsclava, so each pending slave is announced only once.
        /// </summary>
        private readonly HashSet<string> esclavasAvisadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DateTime ultimoReintentoEsclavas = DateTime.MinValue;
        private DateTime lastWireAttempt = DateTime.MinValue;
        /// <summary>
        /// Changed under lockObj. UnwireMaster and DesengancharFamilia copy entries out before
        /// unhooking them outside the lock.
        /// </summary>
        private readonly List<SlaveBinding> slaveBindings = new List<SlaveBinding>();

        // Esclava enganchada a una maestra. Bots = estrategias que copia (null = todas).
        private class SlaveBinding
        {
            public Account Account;
            public double Ratio;
            public bool Active;
            /// <summary>
            /// RefrescarFiltrosEnCaliente stores null here when the configured list is empty, so
            /// null and "no filter" are treated the same.
            /// </summary>
            public HashSet<string> Bots;
            /// <summary>
            /// DesengancharFamilia picks a family's bindings by comparing this field to the master
            /// by reference.
            /// </summary>
            public Account Master;
            public string Grupo = "";
        }

        // ---------------- Licencia y servidor central ----------------
        // Clave publica de los sellos: la del replicador manual (ElbenoReplicator.LIC_PUB_MOD/EXP).
        private DateTime ultimaValidacionLic = DateTime.MinValue;
        // Los del manual; COMPARTIDA = los choques de cuentas con el manual (alli, CONFLICTO).
        private static readonly string[] TIPOS_AVISO = new string[] { "PANICO", "TOPE DE SEGURIDAD", "TOPE CONTRATOS", "GUARDIA", "SIN-SL", "CADENA", "CONFLICTO", "COMPARTIDA", "LICENCIA", "CONVIVENCIA" };
        private readonly Dictionary<string, DateTime> ultimoAvisoCentral = new Dictionary<string, DateTime>();
        // Avisos de entradas/cierres de los bots: conexion estable y conteos ya avisados por cuenta.
        private readonly Dictionary<string, DateTime> avisosConectadaDesde = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, int> opsNotificadas = new Dictionary<string, int>();
        private readonly Dictionary<string, int> cierresNotificados = new Dictionary<string, int>();

        // --- Lifecycle NT ---
        protected override void OnStateChange()
        {
            // SetDefaults only sets the name and description. No accounts or timers are touched at
            // this stage.
            if (State == State.SetDefaults)
            {
                Name = "Elbeno Replicator Bots";
                Description = "Replica en las esclavas las ordenes de las estrategias (bots) de la cuenta maestra.";
            }
            else if (State == State.Configure)
            {
                // Takeover: a previous instance still registered lets go of its handlers, timer
                // and guard before this one takes its place.
                lock (instanceLock)
                {
                    // Una sola instancia enganchada: la anterior suelta eventos, timer y guardia.
                    if (instance != null && instance != this)
                    {
                        // Each release step has its own try, so one failure does not block the
                        // others.
                        try { instance.UnwireMaster(); } catch { }
                        try { Account.AccountStatusUpdate -= instance.OnAccountStatus; } catch { }
                        try { Connection.ConnectionStatusUpdate -= instance.OnConnectionStatusUpdate; } catch { }
                        try { instance.vigiaTimer?.Dispose(); instance.vigiaTimer = null; } catch { }
                        try { instance.guardiaActiva = false; } catch { }
                    }
                    instance = this;
                }

                JRCentinela.Dir = Globals.UserDataDir;
                // The config is loaded before the status handlers are attached, because those
                // handlers may call TryWireAccounts, which reads config.
                LoadConfig();
                Account.AccountStatusUpdate += OnAccountStatus;
                // Removing before adding means a repeated Configure on the same instance leaves
                // only one ConnectionStatusUpdate subscription.
                Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
                Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;

                Log(string.Format("===== ARRANQUE ElbenoReplicatorBots v1.7.3{0} - {1} =====",
                    FechaCaducidad.HasValue ? string.Format(" [EVALUACION hasta {0:dd-MM-yyyy}]", FechaCaducidad) : "",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));

                // Timer 500 ms: vigilantes periodicos (sin solapar ciclos).
                vigiaTimer = new Timer(_ =>
                {
                    // CompareExchange sets the flag to 1 only if it was 0. For example, if a tick
                    // takes 800 ms, the firing at 500 ms reads 1 and returns without doing
                    // anything.
                    if (Interlocked.CompareExchange(ref tickEnCurso, 1, 0) != 0)
                        return;
                    try
                    {
                        // The loss stop is checked before the bot entries and the slave retries in
                        // each cycle. An exception in any of them ends that cycle, and finally
                        // frees the flag.
                        VigilarTope();
                        VigilarEntradasBots();
                        ReintentarEsclavasTardias();
                    }
                    catch { /* nunca parar el timer */ }
                    finally { Interlocked.Exchange(ref tickEnCurso, 0); }
                }, null, 5000, 500);

                // Wiring is tried once at startup. Later attempts come from the status events and
                // the timer.
                TryWireAccounts();
            }
            else if (State == State.Terminated)
            {
                // Unsubscribing comes first, so no new event can arrive and trigger rewiring while
                // the accounts are being unhooked.
                try { Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate; } catch { }
                try { Account.AccountStatusUpdate -= OnAccountStatus; } catch { }
                try { UnwireMaster(); } catch { }
                try { vigiaTimer?.Dispose(); vigiaTimer = null; } catch { }
                // instance is cleared only if it still points to this one, so a newer instance
                // that already took over is not erased.
                try { lock (instanceLock) { if (instance == this) instance = null; } } catch { }
                // The next Log call reopens the shared writer if it is needed.
                try { lock (logFileLock) { logWriter?.Dispose(); logWriter = null; } } catch { }
            }
        }

        // --- Inyeccion UI: item en Herramientas del Control Center ---
        protected override void OnWindowCreated(Window window)
        {
            try
            {
                // Windows other than the Control Center are ignored.
                var cc = window as ControlCenter;
                if (cc == null) return;
                // El menu solo existe tras Loaded.
                if (cc.IsLoaded) InjectMenu(cc);
                else cc.Loaded += (s, e) => InjectMenu(cc);
            }
            catch (Exception ex) { Log("OnWindowCreated ERROR: " + ex.Message); }
        }

        private void InjectMenu(ControlCenter cc)
        {
            try
            {
                // Looks for the menu by its Spanish header and then by its English one. If neither
                // exists, it only logs.
                var herramientas = ElbenoReplicator.FindMenuItemByHeader(cc, "Herramientas") ?? ElbenoReplicator.FindMenuItemByHeader(cc, "Tools");
                if (herramientas == null) { Log("No encontre el menu Herramientas del Control Center"); return; }
                // Items with the same header are removed first, so injecting again never leaves
                // two entries. ToList avoids changing the collection while it is being enumerated.
                foreach (var e in herramientas.Items.OfType<MenuItem>().Where(m => "🤖 Elbeno Guardian Bots".Equals(m.Header)).ToList())
                    herramientas.Items.Remove(e);
                var item = new MenuItem { Header = "🤖 Elbeno Guardian Bots" };
                item.Click += (s, e) => OpenConfigWindow();
                // Inserted at index 0, so it appears at the top of the menu.
                herramientas.Items.Insert(0, item);
                Log("Item 'Elbeno Guardian Bots' anadido a Herramientas");
            }
            catch (Exception ex) { Log("InjectMenu ERROR: " + ex.Message); }
        }

        // Ventana de configuracion abierta (una sola a la vez).
        private Window activeConfigWindow = null;
        public void OpenConfigWindow()
        {
            try
            {
                Action abrir = () =>
                {
                    try
                    {
                        // If the window is still visible it is brought to the front instead of
                        // opening a second one.
                        if (activeConfigWindow != null && activeConfigWindow.IsVisible)
                        {
                            activeConfigWindow.Activate();
                            return;
                        }
                        var win = new BotsReplicatorConfigWindow(this);
                        activeConfigWindow = win;
                        // Clearing the reference on Closed lets the next click create a new
                        // window.
                        win.Closed += (s, e) => activeConfigWindow = null;
                        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        win.Show();
                        win.Activate();
                    }
                    catch (Exception exW) { Log("ERROR construyendo ventana: " + exW.GetType().Name + ": " + exW.Message); }
                };
                // Called from outside the UI thread, the window is created through BeginInvoke on
                // the dispatcher. Otherwise, including when Application.Current is null, it runs
                // inline.
                if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                    Application.Current.Dispatcher.BeginInvoke(abrir);
                else abrir();
            }
            catch (Exception ex) { Log("OpenConfigWindow ERROR: " + ex.Message); }
        }

        // ---------------- Config ----------------
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // If the file deserializes to null, for example when it contains just "null",
                    // the defaults are used.
                    config = new JavaScriptSerializer().Deserialize<ReplicatorConfig>(File.ReadAllText(ConfigPath)) ?? ReplicatorConfig.Default();
                    // The language code is upper-cased, and ES is used when none is set.
                    JBTexts.Lang = (config.Idioma ?? "ES").ToUpperInvariant();
                    Log(string.Format("Config cargada: enabled={0} master='{1}' slaves={2}",
                        config.Enabled, config.Master, config.Slaves?.Count ?? 0));
                }
                else
                {
                    // On the first run the defaults are also written to disk.
                    config = ReplicatorConfig.Default();
                    SaveConfig();
                    Log("Config creada por defecto en " + ConfigPath);
                }
                // From here on Slaves is never null.
                if (config.Slaves == null) config.Slaves = new List<SlaveCfg>();
                NormalizarGrupos(config);
            }
            catch (Exception ex)
            {
                // Lo de disco no se pisa: defaults solo en memoria.
                config = ReplicatorConfig.Default();
                Log("LoadConfig ERROR: " + ex.Message + ", usando defaults");
            }
        }

        // Limpia grupos y esclavas vacios y avisa de grupos invalidos.
        private void NormalizarGrupos(ReplicatorConfig c)
        {
            if (c == null || c.Grupos == null) return;
            // Null groups are dropped, names and masters are trimmed, and slaves with a blank name
            // are removed.
            c.Grupos = c.Grupos.Where(g => g != null).ToList();
            foreach (var g in c.Grupos)
            {
                g.Nombre = (g.Nombre ?? "").Trim();
                g.Master = (g.Master ?? "").Trim();
                g.Slaves = (g.Slaves ?? new List<SlaveCfg>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();
            }
            // An empty group list is stored as null.
            if (c.Grupos.Count == 0) { c.Grupos = null; return; }
            // Validar returns null when the groups are valid. An error is only logged; the config
            // stays loaded.
            string error = JRGrupos.Validar(c);
            if (error != null)
                Log("⛔ GRUPOS INVALIDOS en la config: " + error + ". No se enganchara hasta corregirlo.");
        }

        public void SaveConfig()
        {
            try
            {
                // The JSON goes to the temporary file first, so a failed write leaves the previous
                // config unchanged.
                string json = new JavaScriptSerializer().Serialize(config);
                string tmp = ConfigPath + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // File.Move throws if the destination exists, which is why the old file is deleted
                // first.
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tmp, ConfigPath);
                Log("Config guardada");
            }
            catch (Exception ex) { Log("SaveConfig ERROR: " + ex.Message); }
        }

        public void ApplyConfig(ReplicatorConfig newCfg, bool forzarReenganche = false)
        {
            // The previous config is kept so its wiring signatures can be compared with the new
            // one.
            var anterior = config;
            config = newCfg;
            JBTexts.Lang = (config.Idioma ?? "ES").ToUpperInvariant();
            if (config.Slaves == null) config.Slaves = new List<SlaveCfg>();
            NormalizarGrupos(config);

            // Como el Manual: la config aplicada rearma el tope de perdida y el de contratos.
            topeDisparado = false;
            lock (topeDisparadoGrupos) { topeDisparadoGrupos.Clear(); }
            lock (topeSoloRegistroAvisado) { topeSoloRegistroAvisado.Clear(); }
            lock (topeBaseline) { topeBaseline.Clear(); }
            RearmarTopeContratos();

            // The guard is always ended. The beep and warning only happen when it was still
            // active.
            if (guardiaActiva)
            {
                Log("⚠\uFE0F 'Guardar y aplicar' esta terminando una GUARDIA DE PANICO todavia activa — revisa el barrido final que sigue abajo en el log.");
                try { Console.Beep(1000, 300); } catch { }
            }
            TerminarGuardia("Guardar y aplicar");
            // The config is saved before rewiring, so the file matches what is about to be wired.
            SaveConfig();

            // Mismo wiring: se aplica en caliente sin desenganchar.
            if (!forzarReenganche && wired && anterior != null && ElbenoReplicator.FirmaWiring(anterior) == ElbenoReplicator.FirmaWiring(config))
            {
                // With equal wiring signatures only each binding's group and bot filter change.
                // Orders being tracked are kept.
                RefrescarFiltrosEnCaliente();
                Log("Config aplicada EN CALIENTE — wiring intacto");
                // Families still pending get another wiring attempt right away.
                if (HayFamiliasPendientes) TryWireAccounts();
                OnStateChanged?.Invoke();
                return;
            }

            // Con grupos: solo se re-enganchan las familias que cambiaron.
            if (!forzarReenganche && wired && anterior != null && anterior.Enabled && config.Enabled
                && JRGrupos.HayGrupos(anterior) && JRGrupos.HayGrupos(config))
            {
                // A family counts as changed if it is missing from either side or its signature
                // differs. For example, old {A:x, B:y} and new {B:z, C:w} give A, B and C.
                var fV = JRGrupos.FirmasPorFamilia(anterior);
                var fN = JRGrupos.FirmasPorFamilia(config);
                var cambiadas = fV.Keys.Union(fN.Keys, StringComparer.OrdinalIgnoreCase)
                    .Where(k => !fV.ContainsKey(k) || !fN.ContainsKey(k) || fV[k] != fN[k])
                    .ToList();
                // A new family has no hooked master, so for it DesengancharFamilia only clears its
                // pending entry.
                foreach (string fam in cambiadas) DesengancharFamilia(fam);
                RefrescarFiltrosEnCaliente();
                Log("Config aplicada: familias re-enganchadas [" + string.Join(", ", cambiadas) + "]; el resto, intacto.");
                // Wiring again picks up both the families just unhooked and the new ones.
                TryWireAccounts();
                OnStateChanged?.Invoke();
                return;
            }

            // Full path: everything is unhooked and all tracking is cleared before wiring from
            // scratch.
            UnwireMaster();
            wired = false;
            TryWireAccounts();
            OnStateChanged?.Invoke();
        }

        // Recalcula el Grupo y los Bots de cada binding YA enganchado, sin re-enganchar.
        private void RefrescarFiltrosEnCaliente()
        {
            try
            {
                // Only active groups count. For each binding, the first group that names its slave
                // wins, because of the break.
                var grupos = JRGrupos.Efectivos(config).Where(g => g.Activo).ToList();
                lock (lockObj)
                {
                    foreach (var sb in slaveBindings)
                        foreach (var g in grupos)
                        {
                            // The slave name is matched exactly, with case and ordinal comparison.
                            var s = g.Slaves.FirstOrDefault(x => string.Equals(x.Name, sb.Account.Name, StringComparison.Ordinal));
                            if (s == null) continue;
                            sb.Grupo = g.Nombre;
                            // A copy of the bot list is made and compared ignoring case.
                            sb.Bots = s.Bots != null && s.Bots.Count > 0 ? new HashSet<string>(s.Bots, StringComparer.OrdinalIgnoreCase) : null;
                            break;
                        }
                }
            }
            catch (Exception ex) { Log("RefrescarFiltrosEnCaliente ERROR: " + ex.Message); }
        }

        // ---------------- Log ----------------
        public void Log(string msg)
        {
            // Each line gets the "[JB]" prefix and the time with milliseconds.
            string line = string.Format("[JB] {0:HH:mm:ss.fff} {1}", DateTime.Now, msg);
            try { NinjaTrader.Code.Output.Process(line, PrintTo.OutputTab1); } catch { }
            // The handler is copied to a local first, so it cannot become null between the check
            // and the call.
            try { var h = OnLogLine; if (h != null) h(line); } catch { }
            try
            {
                lock (logFileLock)
                {
                    // FileShare.ReadWrite allows the file to be read while it is open. AutoFlush
                    // writes every line to disk straight away.
                    if (logWriter == null) logWriter = new StreamWriter(new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
                    logWriter.WriteLine(line);
                }
            }
            catch { try { lock (logFileLock) { var w = logWriter; logWriter = null; w?.Dispose(); } } catch { } try { lock (logFileLock) { File.AppendAllText(LogPath, line + Environment.NewLine, new UTF8Encoding(false)); } } catch { } }
            // Every line is also offered to the central notices. Each step has its own try, so Log
            // never throws.
            try { EmpujarAvisoCentral(line); } catch { }
        }

        // ---------------- Eventos de cuenta y conexion ----------------
        private bool HayFamiliasPendientes
        {
            get { lock (lockObj) { return familiasPendientes.Count > 0; } }
        }

        // Si el enganche no esta completo, se reintenta (como mucho cada 2 s).
        private void OnAccountStatus(object sender, AccountStatusEventArgs e)
        {
            try
            {
                Account a = e?.Account;
                // Only events from a hooked master or a bound slave are logged.
                if (a != null && (EsMaestraEnganchada(a) || slaveBindings.Any(s => s.Account == a)))
                    Log(string.Format("CONN {0}: ConnStatus={1} wired={2}", a.Name, a.Connection?.Status.ToString() ?? "?", wired));
            }
            catch { }
            // Retries while wiring is incomplete, at most once every 2000 ms. The time is stamped
            // before the call so concurrent events do not all retry.
            if ((!wired || HayFamiliasPendientes) && (DateTime.Now - lastWireAttempt).TotalMilliseconds > 2000)
            {
                lastWireAttempt = DateTime.Now;
                TryWireAccounts();
            }
        }

        // Al reconectar re-arma los OrderUpdate; al desconectar solo avisa (log + UI).
        private void OnConnectionStatusUpdate(object sender, ConnectionStatusEventArgs e)
        {
            try
            {
                // Works on a copy of the volatile array taken once.
                Account[] mInst = masterAccounts;
                if (mInst.Length == 0) return;
                // The account is found by comparing the event's connection object with each
                // master's and then each slave's.
                Account master = mInst.FirstOrDefault(m => m.Connection != null && sender == m.Connection);
                SlaveBinding slave = null;
                if (master == null)
                {
                    lock (lockObj) { slave = slaveBindings.FirstOrDefault(sb => sb.Account?.Connection != null && sender == sb.Account.Connection); }
                    // Connections belonging to other accounts end here.
                    if (slave == null) return; // conexion ajena a las cuentas del replicador
                }
                string quien = master != null ? "MASTER " + master.Name : "ESCLAVA " + slave.Account.Name;
                if (e.Status == ConnectionStatus.Connected)
                {
                    Log(string.Format("CONN {0} RECONECTADA (wired={1})", quien, wired));
                    if (wired)
                    {
                        lock (lockObj)
                        {
                            try
                            {
                                // Quitar antes de poner: nunca dos suscripciones.
                                foreach (var m in mastersWired) { m.OrderUpdate -= OnMasterOrderUpdate; m.OrderUpdate += OnMasterOrderUpdate; }
                                // Only slaves whose master is still hooked are re-armed.
                                foreach (var b in slaveBindings.Where(b => EsMaestraEnganchada(b.Master)))
                                { b.Account.OrderUpdate -= OnSlaveOrderUpdate; b.Account.OrderUpdate += OnSlaveOrderUpdate; }
                            }
                            catch (Exception ex) { Log("CONN re-arm ERROR: " + ex.Message); }
                        }
                        OnStateChanged?.Invoke();
                    }
                    // A master that reconnects without being hooked triggers a wiring attempt.
                    if (master != null && !EsMaestraEnganchada(master))
                        TryWireAccounts();
                }
                else if (e.Status == ConnectionStatus.Disconnected || e.Status == ConnectionStatus.Disconnecting)
                {
                    // A disconnect only logs and refreshes the UI. No position is touched.
                    Log(string.Format("CONN {0} DESCONECTADA ({1}) — las esclavas NO se cierran solas", quien, e.Status));
                    OnStateChanged?.Invoke();
                }
            }
            catch (Exception ex) { Log("OnConnectionStatusUpdate ERROR: " + ex.Message); }
        }

        // Reintenta enganchar esclavas pendientes, como mucho cada 5 s.
        private void ReintentarEsclavasTardias()
        {
            // Does nothing while wiring is incomplete, when no slave is pending, or if less than 5
            // s have passed since the last retry.
            if (!wired || esclavasPendientes.Count == 0 || (DateTime.Now - ultimoReintentoEsclavas).TotalSeconds < 5)
                return;
            ultimoReintentoEsclavas = DateTime.Now;
            TryWireAccounts();
        }

        // ---------------- Estado del enganche ----------------
        public string MotivoFamiliaPendiente(string maestra)
        {
            lock (lockObj)
            {
                string motivo;
                // Returns null for a null master or one that has no pending reason.
                return maestra != null && familiasPendientes.TryGetValue(maestra, out motivo) ? motivo : null;
            }
        }

        public bool FamiliaEnganchada(string maestra)
        {
            // Compared by name ignoring case, with a null master treated as empty.
            // EsMaestraEnganchada compares by reference instead.
            return mastersWired.Any(x => string.Equals(x.Name, maestra ?? "", StringComparison.OrdinalIgnoreCase));
        }

        private bool EsMaestraEnganchada(Account a)
        {
            // Another Account object with the same name does not count as hooked.
            if (a == null) return false;
            foreach (var m in mastersWired)
                if (ReferenceEquals(m, a)) return true;
            return false;
        }

        private DateTime WiredAtDe(Account m)
        {
            lock (lockObj)
            {
                DateTime t;
                // Maestra desconocida: MaxValue (todavia no enganchada).
                return m != null && wiredAtPorMaestra.TryGetValue(m.Name, out t) ? t : DateTime.MaxValue;
            }
        }

        // Aviso unico por esclava pendiente: poner=true marca, poner=false desmarca.
        private bool AvisoEsclava(bool poner, string k)
        {
            lock (esclavasAvisadas)
            {
                // HashSet.Add returns false if the slave was already marked, so the caller warns
                // only the first time. Remove reports whether it was there.
                return poner ? esclavasAvisadas.Add(k) : esclavasAvisadas.Remove(k);
            }
        }

        // Anuncia el motivo de una familia pendiente UNA vez y lo re-anuncia si cambia.
        private void MarcarPendiente(string maestra, string motivo, params string[] lineas)
        {
            bool anunciar;
            lock (lockObj)
            {
                string previo;
                // Announces when the master was not pending or its reason changed. For example,
                // the same reason twice logs once, and a different reason logs again.
                anunciar = !familiasPendientes.TryGetValue(maestra, out previo) || previo != motivo;
                familiasPendientes[maestra] = motivo;
            }
            if (!anunciar)
                return;
            // The lines are logged outside lockObj.
            foreach (string linea in lineas)
                Log(linea);
            OnStateChanged?.Invoke();
        }

        // El check LIMPIO antes de enganchar: el del Manual, con el log de esta clase.
        private string CheckAccountsClean(List<Account> accounts)
        {
            // Delegates to the manual replicator, passing this class's Log as the log writer.
            return ElbenoReplicator.CheckAccountsClean(accounts, Log);
        }

        // Desenganche TOTAL: maestras, esclavas y el seguimiento de ordenes.
        private void UnwireMaster()
        {
            List<SlaveBinding> slavesADesenganchar;
            lock (lockObj)
            {
                // Distinct makes a master that is in both arrays unhook only once.
                foreach (var m in masterAccounts.Concat(mastersWired).Distinct())
                    try { m.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                masterAccounts = new Account[0];
                mastersWired = new Account[0];
                wiredAtPorMaestra.Clear();
                familiasPendientes.Clear();
                // The bindings are copied inside the lock and their slaves are unhooked
                // afterwards, outside it.
                slavesADesenganchar = new List<SlaveBinding>(slaveBindings);
                // All order tracking is cleared, so events arriving later find no entries.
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
        }

        // Desengancha SOLO la familia de una cuenta maestra; las demas siguen enganchadas.
        private void DesengancharFamilia(string nombreMaestra)
        {
            Account maestra;
            List<SlaveBinding> bindingsFamilia;
            lock (lockObj)
            {
                maestra = mastersWired.Concat(masterAccounts)
                    .FirstOrDefault(m => string.Equals(m.Name, nombreMaestra, StringComparison.OrdinalIgnoreCase));
                // An unknown master only has its pending entry removed.
                if (maestra == null) { familiasPendientes.Remove(nombreMaestra ?? ""); return; }
                try { maestra.OrderUpdate -= OnMasterOrderUpdate; } catch { }
                mastersWired = mastersWired.Where(m => m != maestra).ToArray();
                masterAccounts = masterAccounts.Where(m => m != maestra).ToArray();
                wiredAtPorMaestra.Remove(maestra.Name);
                familiasPendientes.Remove(maestra.Name);
                bindingsFamilia = slaveBindings.Where(sb => sb.Master == maestra).ToList();
                foreach (var b in bindingsFamilia) slaveBindings.Remove(b);
                // Seguimiento de ordenes de las esclavas de la familia (claves con su nombre).
                var nombresEsc = new HashSet<string>(bindingsFamilia.Select(b => b.Account.Name), StringComparer.Ordinal);
                // Any tracked master order with a copy on a slave of this family is forgotten.
                foreach (var k in orderMap.Where(kv => kv.Value != null && kv.Value.Any(o =>
                             o != null && o.Account != null && nombresEsc.Contains(o.Account.Name))).Select(kv => kv.Key).ToList())
                    orderMap.Remove(k);
                // slaveNetPos keys carry the slave name before '|', and countedSlaveQty keys carry
                // it before ':'.
                foreach (var k in slaveNetPos.Keys.Where(k2 => nombresEsc.Contains(k2.Split('|')[0])).ToList())
                    slaveNetPos.Remove(k);
                foreach (var k in countedSlaveQty.Keys.Where(k2 => nombresEsc.Contains(k2.Split(':')[0])).ToList())
                    countedSlaveQty.Remove(k);
                // masterToSlaveOco: claves "maestra|OCO".
                foreach (var k in masterToSlaveOco.Keys.Where(k2 => k2.StartsWith(maestra.Name + "|", StringComparison.Ordinal)).ToList())
                    masterToSlaveOco.Remove(k);
            }
            foreach (var b in bindingsFamilia)
                try { b.Account.OrderUpdate -= OnSlaveOrderUpdate; } catch { }
            Log("GRUPOS: familia de '" + nombreMaestra + "' DESENGANCHADA (" + bindingsFamilia.Count
                + " esclava(s)); el resto de grupos sigue enganchado.");
            // Stays true while any other master remains hooked.
            wired = mastersWired.Length > 0;
        }

        // Lista de desalineos con el Centinela para la interfaz: vacia si todo alineado.
        public List<string> AvisosAlineado()
        {
            // Delegates to the manual replicator, using the current config.
            return ElbenoReplicator.AvisosAlineado(config);
        }

        // Cuentas presentes de los grupos dados.
        private List<Account> CuentasDeGrupos(IEnumerable<JRGrupoEf> grupos)
        {
            return ElbenoReplicator.CuentasDeGrupos(grupos);
        }
    }
}
