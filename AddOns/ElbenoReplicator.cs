/*
 * Part of a NinjaTrader add-on that links master accounts to slave accounts. This part handles the
 * add-on's lifecycle, its menu and hotkey in the Control Center, and loading, saving and applying
 * the JSON config. On Configure it replaces any earlier instance as the singleton, checks for a
 * second loaded version, loads the config, subscribes to account and connection events, starts a
 * 500 ms watch timer and tries to wire accounts. On Terminated it undoes those steps. ApplyConfig
 * keeps the wiring when its signature is unchanged, re-wires only changed families when groups are
 * used, and otherwise does a full re-wire. State shared with the timer thread sits in volatile
 * fields or behind lockObj and instanceLock.
 */
#region Using declarations
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.NinjaScript;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ElbenoReplicator : AddOnBase
    {
        // ---------------- Singleton ----------------
        private static ElbenoReplicator instance;

        // Estado runtime
        private volatile ReplicatorConfig config;
        /// <summary>
        /// Read by MasterStatus, the timer's late-slave retry and ApplyConfig. Volatile because the
        /// timer thread reads it; a full re-wire clears it before TryWireAccounts.
        /// </summary>
        private volatile bool wired;
        /// <summary>
        /// Static, so every instance shares it; Terminated disposes it under logFileLock.
        /// </summary>
        private static StreamWriter logWriter;
        private string lastBlockReason;
        internal const string TAG_PREFIX = "JREPL_";

        // Fichero con la generacion de la instancia activa
        string RutaGen { get { return System.IO.Path.Combine(NinjaTrader.Core.Globals.UserDataDir,
            "guardian-gen-" + this.GetType().Name + ".txt"); } }
        /// <summary>
        /// Returns the trimmed text of the generation file. Configure writes its own GenId there,
        /// so the file names the instance that started last. If the read throws (missing file, IO
        /// error), it falls back to this instance's GenId.
        /// </summary>
        public string LeerGenFichero()
        {
            try { return System.IO.File.ReadAllText(RutaGen).Trim(); }
            catch { return GenId; }
        }

        private string ultimaConvivenciaLog;

        public bool IsCaducado { get { return Caducado; } }
        public DateTime? Caducidad { get { return FechaCaducidad; } }

        /// <summary>
        /// Compares dates only and ignores the time of day. It stays false on the expiry day itself
        /// and turns true from the next day. With no expiry date it is never true.
        /// </summary>
        private static bool   Caducado
        {
            get { return FechaCaducidad.HasValue && DateTime.Now.Date > FechaCaducidad.Value.Date; }
        }

        public event Action<string> OnLogLine;
        /// <summary>
        /// Raised at the end of every ApplyConfig path.
        /// </summary>
        public event Action OnStateChanged;

        public ReplicatorConfig Config { get { return config; } }
        public bool IsWired { get { return wired; } }

        // Si hay dos versiones de la DLL cargadas a la vez, solo opera una.
        internal const string PREFIJO_DLL = "ElbenoGuardianManual";
        private const string TIT_DOBLE = "Elbeno Guardian — actualización a medias";
        private const string TXT_DOBLE = "Hay dos versiones de Elbeno Guardian cargadas a la vez (lo dejó una actualización a medias). Para no replicar dos veces, la versión nueva se queda en pausa y sigue funcionando la anterior.\n\nCierra NinjaTrader y vuelve a abrirlo: al cerrarlo se borra la versión vieja y arrancará solo la nueva.";
        /// <summary>
        /// While set, timer ticks skip every watch step and OnWindowCreated adds neither hotkey nor
        /// menu.
        /// </summary>
        private volatile bool retiradoPorDuplicado;
        private bool limpiezaDuplicadoLanzada;
        /// <summary>
        /// Counts timer ticks. Every 20th tick (20 × 500 ms, so about every 10 s) runs the
        /// duplicate-version check again.
        /// </summary>
        private int ticksDuplicado;
        private bool diagDobleHecho;
        private Timer vigiaTimer;
        // Segundo plano del tope: guardia de solape y marca de disparo.
        private int  tickEnCurso;
        private bool topeDisparado;
        private volatile bool topeAlcanzado;
        /// <summary>
        /// ThreadStatic gives each thread its own copy, which starts as null on every thread.
        /// </summary>
        [ThreadStatic] internal static string diagCuantoAbre;
        private int rearmeSeq;

        private const int GRACIA_SIN_SL_SEG = 8;
        private volatile bool terminandoDialogos;

        // ---------------- Panico ----------------
        private volatile bool panicoEnCurso;
        /// <summary>
        /// If this is still true, ApplyConfig logs a warning and beeps before ending the guard.
        /// When a newer instance replaces this one, it forces the flag to false.
        /// </summary>
        private volatile bool guardiaActiva;
        private volatile bool panicoTotal;

        // ---------------- Claves publicas ----------------
        internal const string LIC_PUB_MOD = "tUly46zMFiD77ieh0a9HXGXePo3YPaNHhz4UpPMeziJNsKzpmrvVwzW11JOeQ7ZWlM9Te0nkSHjJ8lL/PzAj7EPV+1GxH5UY+9ts2Vd8d3LiSehLyI082YwzFlKTpiZ5AkFj3tGj7cI4uaYtNJyTJBR60Pk0L3DZMC7xncgeRLIb2fHzUUvmisu9zi4GYb4rMpP4vDhSY7EoEGax1J+rPFMTAxw/KzsMB7sc5dzyYhAyY4UgG18imPf1LEXrbayM8113oBYkf8IAWXqbh/8Ot0Xj0w1zfeTtsw89knRCPNjF9xVEaeQWuR8TkSBwW3uVT//RTqSqvPICM22OpQaDzw==";
        internal const string LIC_PUB_EXP = "AQAB";

        internal const int ESPERA_ESTANCADO_SEG = 30;

        private long ultimoPanicoRemotoTs;        // trazabilidad: ultima version recibida
        private volatile bool baseComandosFijada; // la primera respuesta de /api/comandos tras arrancar solo fija la base

        /// <summary>
        /// Reads the count under lockObj. ApplyConfig's hot path uses it to decide whether to retry
        /// wiring.
        /// </summary>
        private bool HayFamiliasPendientes
        {
            get { lock (lockObj) { return familiasPendientes.Count > 0; } }
        }

        // Aviso unico por esclava pendiente: poner=true marca, poner=false desmarca.
        private bool AvisoEsclava(bool poner, string k)
        {
            // HashSet Add and Remove return true only when the set changes. So marking gives true
            // only the first time for a key, and unmarking gives true only if the key was marked.
            lock (esclavasAvisadas)
            {
                return poner ? esclavasAvisadas.Add(k) : esclavasAvisadas.Remove(k);
            }
        }

        // Reintenta enganchar esclavas pendientes, como mucho cada 5 s.
        private void ReintentarEsclavasTardias()
        {
            // Skips when not wired, when no slaves are pending, or when the last try was under 5 s
            // ago. The timestamp is set before TryWireAccounts runs, so a failed attempt still
            // waits the full 5 s.
            if (!wired || esclavasPendientes.Count == 0 || (DateTime.Now - ultimoReintentoEsclavas).TotalSeconds < 5)
                return;
            ultimoReintentoEsclavas = DateTime.Now;
            TryWireAccounts();
        }

        public string FamiliasPendientesTexto
        {
            // Joins "master: reason" pairs with " | ", for example "M1: no connection | M2: ...".
            // Gives an empty string when nothing is pending.
            get
            {
                lock (lockObj)
                {
                    return string.Join(" | ", familiasPendientes.Select(kv => kv.Key + ": " + kv.Value));
                }
            }
        }

        public string MotivoFamiliaPendiente(string maestra)
        {
            lock (lockObj)
            {
                string motivo;
                // A null master returns null without a lookup, as does a master with no pending
                // entry.
                return maestra != null && familiasPendientes.TryGetValue(maestra, out motivo) ? motivo : null;
            }
        }

        public bool FamiliaEnganchada(string maestra)
        {
            // Matches by name, ignoring case. A null name is treated as the empty string.
            return mastersWired.Any(x => string.Equals(x.Name, maestra ?? "", StringComparison.OrdinalIgnoreCase));
        }

        private bool EsMaestraEnganchada(NinjaTrader.Cbi.Account a)
        {
            if (a == null) return false;
            // Compares by object identity, so a different Account object with the same name does
            // not count.
            foreach (var m in mastersWired)
                if (ReferenceEquals(m, a)) return true;
            return false;
        }

        private DateTime WiredAtDe(NinjaTrader.Cbi.Account m)
        {
            lock (lockObj)
            {
                DateTime t;
                // DateTime.MaxValue stands for a null or unwired master; any real time compared
                // with it counts as earlier.
                return m != null && wiredAtPorMaestra.TryGetValue(m.Name, out t) ? t : DateTime.MaxValue;
            }
        }

        private List<SlaveBinding> BindingsDe(NinjaTrader.Cbi.Account master)
        {
            // Builds a new list on each call, matching masters by reference.
            return slaveBindings.Where(sb => ReferenceEquals(sb.Master, master)).ToList();
        }

        internal static string KeyOf(NinjaTrader.Cbi.Order o)
        {
            // A null order gives the empty string.
            return o != null ? o.Id.ToString() : string.Empty;
        }

        internal static string PosKeyOf(string account, string instr)
        {
            // For example, account "Sim1" and instrument "MNQ" give "Sim1|MNQ".
            return account + "|" + instr;
        }

        public string MasterStatus
        {
            get
            {
                // When not wired, shows "desactivado" if there is no config or it is disabled, and
                // otherwise a hint to read the log. When wired, lists the master names and the
                // total slave bindings across all masters.
                if (!wired)
                    return (config == null || !config.Enabled) ? "desactivado" : "NO enganchado — revisa el log";
                return string.Format("WIRED master={0} slaves={1}",
                    string.Join(",", masterAccounts.Select(m => m.Name)), slaveBindings.Count);
            }
        }

        public static ElbenoReplicator GetInstance()
        {
            // Null before any Configure, and again after the current instance terminates.
            lock (instanceLock) { return instance; }
        }

        // Cuentas con conexion activa, ordenadas por nombre.
        internal static System.Collections.Generic.List<string> GetAvailableAccounts()
        {
            // Locks Account.All while enumerating it, because the platform changes that collection
            // from other threads. Only accounts whose connection reports Connected are listed.
            lock (NinjaTrader.Cbi.Account.All)
            {
                return NinjaTrader.Cbi.Account.All
                    .Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected)
                    .Select(a => a.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
        }

        // --- AccountStatusUpdate (NT8) ---
        public void Account_AccountStatusUpdate_Unsubscribe()
        {
            NinjaTrader.Cbi.Account.AccountStatusUpdate -= OnAccountStatus;
        }
        public void Connection_ConnectionStatusUpdate_Unsubscribe()
        {
            try { NinjaTrader.Cbi.Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate; }
            catch { }
        }

        // --- Lifecycle NT ---
        protected override void OnStateChange()
        {
            // NinjaTrader calls this once per state: SetDefaults only names the add-on, Configure
            // does the full setup, and Terminated tears it down.
            if (State == State.SetDefaults)
            {
                Name = "Elbeno Replicator";
                Description = "Replica ordenes (entrada+SL+TP) entre cuentas. UI de config en menu Replicador.";
            }
            else if (State == State.Configure)
            {
                // Shuts down a previous instance before taking its place. It unwires,
                // unsubscribes, stops the timer and clears the guard, each in its own try, so one
                // failure does not skip the rest.
                lock (instanceLock)
                {
                    if (instance != null && instance != this)
                    {
                        try { instance.UnwireMaster(); }                       catch { }
                        try { instance.Account_AccountStatusUpdate_Unsubscribe(); } catch { }
                        try { instance.Connection_ConnectionStatusUpdate_Unsubscribe(); } catch { }
                        try { instance.vigiaTimer?.Dispose(); instance.vigiaTimer = null; } catch { }
                        try { instance.guardiaActiva = false; }                catch { }
                    }
                    instance = this;
                }

                JRCentinela.Dir = NinjaTrader.Core.Globals.UserDataDir;
                ComprobarDobleVersion();
                LoadConfig();
                NinjaTrader.Cbi.Account.AccountStatusUpdate += OnAccountStatus;
                // Removing before adding keeps the handler from being attached twice if Configure
                // runs again on the same instance. Removing a handler that is not attached does
                // nothing.
                NinjaTrader.Cbi.Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate;
                NinjaTrader.Cbi.Connection.ConnectionStatusUpdate += OnConnectionStatusUpdate;

                Log(string.Format("===== ARRANQUE ElbenoReplicator v3.3.3 GRUPOS+CENTINELA (base 3.2.7 · 3.0.0-ESCUDO-PRO){0} - {1} =====",
                    FechaCaducidad.HasValue ? string.Format(" [EVALUACION hasta {0:dd-MM-yyyy}]", FechaCaducidad) : "",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                // dejar la marca de la instancia que está corriendo.
                try { File.WriteAllText(RutaGen, GenId); } catch { }
                Log("Configure: addon cargado");

                // Timer 500 ms: vigila tope basado en estado real
                vigiaTimer = new Timer(_ =>
                {
                    // Sets the flag to 1 only if it was 0. If the previous tick is still running,
                    // this tick is simply dropped. The timer first fires after 5000 ms and then
                    // every 500 ms.
                    if (Interlocked.CompareExchange(ref tickEnCurso, 1, 0) != 0)
                        return; // el ciclo anterior aun no acaba: no se acumulan hilos
                    // This runs before the retired check, so a retired instance keeps checking
                    // too.
                    if (++ticksDuplicado % 20 == 0)
                        ComprobarDobleVersion();
                    if (retiradoPorDuplicado)
                    {
                        // The flag must be released before this early return, or every later tick
                        // would be dropped.
                        Interlocked.Exchange(ref tickEnCurso, 0);
                        return;
                    }
                    // The steps run in this order on every tick. An exception in one skips the
                    // remaining steps for that tick only, and the finally always frees the guard.
                    try
                    {
                        VigilarTope();
                        VigilarSinSL();
                        ChequeoCruzado();
                        VigilarCentinela();
                        RecogerComandosCentral();
                        MuestrearHistorial();
                        ReintentarEsclavasTardias();
                    }
                    catch { /* nunca parar el timer */ }
                    finally { Interlocked.Exchange(ref tickEnCurso, 0); }
                }, null, 5000, 500);

                // Runs after the timer is created; the timer's first tick comes 5 s later.
                TryWireAccounts();

                try
                {
                    if (System.Windows.Application.Current != null)
                    {
                        // OnWindowCreated only sees windows created later, so Control Centers that
                        // already exist are set up here. The work is sent to the UI thread with
                        // BeginInvoke.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                            {
                                var cc = w as NinjaTrader.Gui.ControlCenter;
                                if (cc == null) continue;

                                // Hotkey (por si la window ya existía antes del cargue)
                                var kb = new System.Windows.Input.KeyBinding(
                                    new RelayCommand(_ =>
                                    {
                                        OpenConfigWindow();
                                    }),
                                    Key.J,
                                    ModifierKeys.Control | ModifierKeys.Alt);
                                // Adds the binding only if no Ctrl+Alt+J binding exists yet,
                                // whoever added it.
                                if (!cc.InputBindings.OfType<System.Windows.Input.KeyBinding>().Any(b => b.Key == Key.J && b.Modifiers == (ModifierKeys.Control|ModifierKeys.Alt)))
                                    cc.InputBindings.Add(kb);

                                // InjectMenu removes its own item before inserting it again, so
                                // calling it here and from OnWindowCreated still leaves one item.
                                InjectMenu(cc);
                                Log("Setup aplicado a Control Center existente");
                            }
                        }));
                    }
                }
                catch (Exception ex) { Log("setup CC existente ERROR: " + ex.Message); }
            }
            else if (State == State.Terminated)
            {
                // Mirrors Configure. Each step has its own try, so teardown continues past
                // failures.
                try { NinjaTrader.Cbi.Connection.ConnectionStatusUpdate -= OnConnectionStatusUpdate; } catch { }
                try { NinjaTrader.Cbi.Account.AccountStatusUpdate -= OnAccountStatus; } catch { }
                try { UnwireMaster(); } catch { }
                try { CerrarDialogosSinSl(); } catch { }
                try { vigiaTimer?.Dispose(); vigiaTimer = null; } catch { }
                // Clears the singleton only if it still points here, so a newer instance that has
                // already replaced this one is left alone.
                try { lock (instanceLock) { if (instance == this) instance = null; } } catch { }
                try { lock (logFileLock) { logWriter?.Dispose(); logWriter = null; } } catch { }
            }
        }

        // --- Inyección UI ---
        protected override void OnWindowCreated(Window window)
        {
            try
            {
                // Checked first, so a retired instance leaves new windows untouched.
                if (retiradoPorDuplicado) return; // no añadir ni hotkey ni menú
                var cc = window as NinjaTrader.Gui.ControlCenter;
                if (cc == null) return;

                var kb = new System.Windows.Input.KeyBinding(
                    new RelayCommand(_ =>
                    {
                        OpenConfigWindow();
                    }),
                    Key.J,
                    ModifierKeys.Control | ModifierKeys.Alt);
                // Unlike the Configure path, this adds the binding without checking for an
                // existing one.
                cc.InputBindings.Add(kb);
                Log("Hotkey Ctrl+Alt+J registrado en Control Center");

                // The visual tree the menu search walks is only built once the window has loaded,
                // so an unloaded window waits for its Loaded event.
                if (cc.IsLoaded) InjectMenu(cc);
                else cc.Loaded += (s, e) => InjectMenu(cc);
            }
            catch (Exception ex) { Log("OnWindowCreated ERROR: " + ex.Message); }
        }

        private void InjectMenu(NinjaTrader.Gui.ControlCenter cc)
        {
            try
            {
                // Tries the Spanish header first, then the English one, to match the platform's UI
                // language.
                var herramientas = FindMenuItemByHeader(cc, "Herramientas") ?? FindMenuItemByHeader(cc, "Tools");

                if (herramientas != null)
                {
                    // limpiar duplicados si existen (inject tolerante a llamada repetida)
                    var existingG = herramientas.Items.OfType<MenuItem>().Where(m => "🛡️ Elbeno Guardian".Equals(m.Header)).ToList();
                    // Removes earlier copies first, so repeated calls leave one item at the top.
                    foreach (var e in existingG) herramientas.Items.Remove(e);

                    var item = new MenuItem { Header = "🛡️ Elbeno Guardian" };
                    item.Click += (s, e) => { Log("Click handler menu disparado"); OpenConfigWindow(); };
                    herramientas.Items.Insert(0, item);
                    Log(string.Format("Item 'Elbeno Guardian' (re)anadido a Herramientas — items totales: {0}", herramientas.Items.Count));
                }
                else
                {
                    // Fallback when there is no Tools menu: the first Menu found depth-first gets
                    // its own top-level entry.
                    var menu = FindFirstOfType<Menu>(cc);
                    if (menu != null)
                    {
                        // Checks both the raw and the translated header, so a menu added under
                        // another language is not added twice.
                        bool yaTiene = menu.Items.OfType<MenuItem>().Any(m => "Replicador".Equals(m.Header) || JRTexts.T("Replicador").Equals(m.Header));
                        if (!yaTiene)
                        {
                            var rootN = new MenuItem { Header = JRTexts.T("Replicador") };
                            var itemN = new MenuItem { Header = JRTexts.T("Configurar...")};
                            itemN.Click += (s, e) => OpenConfigWindow();
                            rootN.Items.Add(itemN);
                            menu.Items.Add(rootN);
                            Log("Menu 'Replicador' anadido (estrategia Menu)");
                        }
                    }
                    else Log("No encontre menu Herramientas ni Menu raiz — usa Ctrl+Alt+J para abrir config");
                }
            }
            catch (Exception ex) { Log("InjectMenu ERROR: " + ex.Message); }
        }

        /// <summary>
        /// Depth-first search of the visual tree; the root itself is not tested. A header matches
        /// ignoring case, either as it is or with underscores removed, so "_Tools" matches "Tools".
        /// The search continues below a MenuItem that does not match.
        /// </summary>
        internal static MenuItem FindMenuItemByHeader(DependencyObject root, string header)
        {
            if (root == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is MenuItem mi)
                {
                    string h = mi.Header?.ToString() ?? "";
                    if (h.Equals(header, StringComparison.OrdinalIgnoreCase)
                        || h.Replace("_", "").Equals(header, StringComparison.OrdinalIgnoreCase))
                        return mi;
                }
                var r = FindMenuItemByHeader(child, header);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// The same depth-first walk; it returns the first child of type T in pre-order and never
        /// tests the root.
        /// </summary>
        private static T FindFirstOfType<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) return null;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T t) return t;
                var r = FindFirstOfType<T>(child);
                if (r != null) return r;
            }
            return null;
        }

        // ---------------- Open config window ----------------
        // Ventana de configuracion abierta (una sola a la vez).
        private System.Windows.Window activeConfigWindow = null;
        /// <summary>
        /// Can be called from any thread. The window work is sent to the UI thread, where
        /// activeConfigWindow is read and cleared.
        /// </summary>
        public void OpenConfigWindow()
        {
            Log("OpenConfigWindow llamado");
            try
            {
                Action abrir = () =>
                {
                    try
                    {
                        // ventana única — si ya hay una abierta se trae al frente en
                        // vez de apilar una instancia por cada Ctrl+Alt+J.
                        if (activeConfigWindow != null && activeConfigWindow.IsVisible)
                        {
                            // Reuses the open window instead of building a second one.
                            activeConfigWindow.Activate();
                            activeConfigWindow.Focus();
                            Log("Ventana ya abierta — enfocada");
                            return;
                        }
                        var win = new ReplicatorConfigWindow(this);
                        activeConfigWindow = win;
                        // Clearing the field on Closed lets the next call build a fresh window.
                        win.Closed += (s, e) => activeConfigWindow = null;
                        win.Topmost = true;              // asegura visibilidad al abrir
                        win.ShowInTaskbar = true;
                        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        win.Show();
                        win.Activate();
                        win.Focus();
                        // Tras Show() se quita el Topmost para no dejarla encima de todo.
                        win.Topmost = false;
                        Log("Ventana de configuracion abierta OK");
                    }
                    catch (Exception exW)
                    {
                        Log("ERROR construyendo ventana: " + exW.GetType().Name + ": " + exW.Message);
                        try { MessageBox.Show("Error abriendo Replicador:\n" + exW.Message, "Elbeno Guardian", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
                    }
                };
                // Off the UI thread, BeginInvoke returns at once, so the window and its log lines
                // appear later.
                if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
                    Application.Current.Dispatcher.BeginInvoke(abrir);
                else abrir();
            }
            catch (Exception ex) { Log("OpenConfigWindow OUTER ERROR: " + ex.Message); }
        }

        // ---------------- Config ----------------
        private void LoadConfig()
        {
            try
            {
                // A missing file gets the defaults, which are then saved. A read or parse error
                // also gets the defaults, but saves nothing, so the bad file stays on disk. A null
                // deserialize result falls back to the defaults.
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath);
                    var ser = new JavaScriptSerializer();
                    config = ser.Deserialize<ReplicatorConfig>(json) ?? ReplicatorConfig.Default();
                    // The language defaults to "ES" when unset and is always upper-cased.
                    JRTexts.Lang = (config.Idioma ?? "ES").ToUpperInvariant();
                    Log(string.Format("Config cargada: enabled={0} master='{1}' slaves={2}",
                        config.Enabled, config.Master, config.Slaves?.Count ?? 0));
                }
                else
                {
                    config = ReplicatorConfig.Default();
                    SaveConfig();
                    Log("Config creada por defecto en " + ConfigPath);
                }
                if (config.Slaves == null) config.Slaves = new List<SlaveCfg>();
                NormalizarGrupos(config);
            }
            catch (Exception ex)
            {
                config = ReplicatorConfig.Default();
                Log("LoadConfig ERROR: " + ex.Message + ", usando defaults");
            }
        }

        // Limpia grupos y esclavas vacios, registra el resumen y avisa de grupos invalidos y ratios 0.
        private void NormalizarGrupos(ReplicatorConfig c)
        {
            // Drops null groups, trims the group name and master, and keeps only slaves with a
            // non-blank name. If no group is left, the list becomes null; for example, a list
            // holding only a null group ends as null.
            if (c == null) return;
            if (c.Grupos != null)
            {
                c.Grupos = c.Grupos.Where(g => g != null).ToList();
                foreach (var g in c.Grupos)
                {
                    g.Nombre = (g.Nombre ?? "").Trim();
                    g.Master = (g.Master ?? "").Trim();
                    if (g.Slaves == null) g.Slaves = new List<SlaveCfg>();
                    g.Slaves = g.Slaves.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();
                }
                if (c.Grupos.Count == 0) c.Grupos = null;
            }

            if (JRGrupos.HayGrupos(c))
            {
                // Logs each group like "'G1' M1 → [S1×2,S2×1]", with "(PAUSADO)" added when the
                // group is inactive.
                Log(string.Format("GRUPOS: {0} grupo(s) — ", c.Grupos.Count)
                    + string.Join(" | ", c.Grupos.Select(g => "'" + g.Nombre + "' " + g.Master + " → ["
                        + string.Join(",", g.Slaves.Select(x => x.Name + "×" + x.Ratio.ToString())) + "]"
                        + (g.Activo ? "" : " (PAUSADO)"))));
                // Validar returns null when the groups are valid. Here an error is only logged.
                string error = JRGrupos.Validar(c);
                if (error != null)
                    Log("⛔ GRUPOS INVALIDOS en la config: " + error + ". No se enganchara hasta corregirlo.");
            }

            try
            {
                // Warns once for each active slave with ratio 0 or less in each active group.
                // Exceptions are swallowed, so a failure here cannot break loading.
                foreach (var grupo in JRGrupos.Efectivos(c).Where(x => x.Activo))
                {
                    foreach (var s in grupo.Slaves.Where(x => x.Active && x.Ratio <= 0))
                    {
                        Log(string.Format("⚠\uFE0F RATIO 0: la esclava '{0}'{1} tiene ratio {2}: NO se le replicara nada. Pon un ratio mayor que 0 (p. ej. 1) o desactivala.",
                            s.Name, string.IsNullOrEmpty(grupo.Nombre) ? "" : " del grupo '" + grupo.Nombre + "'", s.Ratio));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the JSON as UTF-8 without BOM to a .tmp file, then deletes the old file and moves
        /// the .tmp into place. File.Move throws if the target exists, hence the delete. If the
        /// move fails, the new content is left only in the .tmp file.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                var ser = new JavaScriptSerializer();
                string json = ser.Serialize(config);
                string tmp = ConfigPath + ".tmp";
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
                File.Move(tmp, ConfigPath);
                Log("Config guardada");
            }
            catch (Exception ex) { Log("SaveConfig ERROR: " + ex.Message); }
        }

        public void ApplyConfig(ReplicatorConfig newCfg, bool forzarReenganche = false)
        {
            // The previous config is kept to compare wiring signatures below.
            var anterior = config;
            config = newCfg;
            JRTexts.Lang = (config.Idioma ?? "ES").ToUpperInvariant();
            if (config.Slaves == null) config.Slaves = new List<SlaveCfg>();
            NormalizarGrupos(config);

            // Clears every limit-trigger mark and baseline, so the new limits start fresh, and
            // re-arms when HayTopeQueRearmar says to.
            topeDisparado = false;
            lock (topeDisparadoGrupos) { topeDisparadoGrupos.Clear(); }
            lock (topeSoloRegistroAvisado) { topeSoloRegistroAvisado.Clear(); }
            lock (topeBaseline) { topeBaseline.Clear(); }
            if (HayTopeQueRearmar) RearmarTopeContratos();

            if (guardiaActiva)
            {
                Log("⚠\uFE0F 'Guardar y aplicar' esta terminando una GUARDIA DE PANICO todavia activa — revisa el barrido final que sigue abajo en el log.");
                try { Console.Beep(1000, 300); } catch { }
            }
            // Always called, even when no guard is active; the warning above fires only when one
            // is.
            TerminarGuardia("Guardar y aplicar");
            SaveConfig();

            // Mismo wiring: se aplica en caliente sin desenganchar.
            if (!forzarReenganche && wired && anterior != null && FirmaWiring(anterior) == FirmaWiring(config))
            {
                // Hot path: the wiring signature is unchanged, so only the filters are refreshed
                // and accounts stay hooked. Pending families are retried before returning.
                RefrescarFiltrosEnCaliente();
                Log(string.Format("Config aplicada EN CALIENTE (tope={0}$, SLemerg={1} ticks) — wiring intacto",
                    config.MaxPerdidaCuenta, config.SlEmergenciaTicks));
                if (HayFamiliasPendientes) TryWireAccounts();
                OnStateChanged?.Invoke();
                return;
            }

            // Con grupos: solo se re-enganchan las familias que cambiaron.
            if (!forzarReenganche && wired && anterior != null && anterior.Enabled && config.Enabled
                && JRGrupos.HayGrupos(anterior) && JRGrupos.HayGrupos(config))
            {
                // A family has changed if it was added, removed, or its signature differs. For
                // example, old {A:x, B:y} and new {A:x, C:z} give [B, C]; only those are unhooked,
                // and TryWireAccounts hooks them up again.
                var fV = JRGrupos.FirmasPorFamilia(anterior);
                var fN = JRGrupos.FirmasPorFamilia(config);
                var cambiadas = fV.Keys.Union(fN.Keys, StringComparer.OrdinalIgnoreCase)
                    .Where(k => !fV.ContainsKey(k) || !fN.ContainsKey(k) || fV[k] != fN[k])
                    .ToList();
                foreach (string fam in cambiadas) DesengancharFamilia(fam);
                RefrescarFiltrosEnCaliente();
                Log("Config aplicada: familias re-enganchadas [" + string.Join(", ", cambiadas) + "]; el resto, intacto.");
                TryWireAccounts();
                OnStateChanged?.Invoke();
                return;
            }

            // Full path: unhook everything, clear the wired flag, and wire again from scratch.
            UnwireMaster();
            wired = false;
            TryWireAccounts();
            OnStateChanged?.Invoke();
        }
    }
}
