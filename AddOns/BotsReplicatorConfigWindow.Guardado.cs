/*
 * Runs the bot window's behaviour behind its controls: it loads account rows, tracks group
 * membership, edits the general strategy filter and the per-slave bot lists, validates and saves
 * the configuration, and relays the engine's log lines and state changes to the UI. ReloadAccounts
 * builds the rows and hooks Row_PropertyChanged, and that handler funnels edits into
 * PedirRefrescoGrupos so that a burst of changes triggers a single RefrescarGrupos. The two menus
 * only write into estrategiasGeneral and botsEsclava. Nothing reaches the engine until
 * SaveAndApply_Click builds a ReplicatorConfig from the rows, those maps and the settings boxes
 * and hands it to addon.ApplyConfig. Engine callbacks are queued onto the Dispatcher with
 * BeginInvoke rather than handled inline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NinjaTrader.Cbi;
using GrupoUi = NinjaTrader.NinjaScript.AddOns.ReplicatorConfigWindow.GrupoUi;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Ayudantes de la ventana de bots, como los de ReplicatorConfigWindow: cuentas, grupos,
    // guardado, log y boton de panico.
    public partial class BotsReplicatorConfigWindow : Window
    {
        // El boton rojo de panico pasa a ambar (TERMINAR GUARDIA) mientras la guardia
        // de un panico general esta activa.
        private void RefrescarPanicBtn()
        {
            // Guards against a call made before BuildUi has created the button.
            if (panicBtn == null)
                return;
            // Only the guard of a general panic changes the label. During a group panic's guard
            // the button keeps reading PANICO, and the click handler in BuildUi checks the same
            // condition, so pressing it starts a new panic instead of ending that guard.
            if (addon.IsGuardiaActiva && !addon.IsPanicoDeGrupo)
            {
                // A new TextBlock and brush are built on every call, so repeated refreshes simply
                // replace the previous content.
                panicBtn.Content = new TextBlock { Text = JBTexts.TG("🟠 TERMINAR\nGUARDIA"), TextAlignment = TextAlignment.Center,
                    FontSize = 10.5, FontWeight = FontWeights.ExtraBold };
                panicBtn.Background = new SolidColorBrush(Color.FromRgb(0xB5, 0x6A, 0x10));
            }
            else
            {
                panicBtn.Content = new TextBlock { Text = JBTexts.TG("🛑\nPANICO"), TextAlignment = TextAlignment.Center,
                    FontSize = 12.5, FontWeight = FontWeights.ExtraBold };
                panicBtn.Background = new SolidColorBrush(Color.FromRgb(0x8B, 0x1A, 0x1A));
            }
        }

        // ===== Modo grupos =====

        private bool ModoGrupos()
        {
            // Hay grupos en cuanto una maestra o esclava tiene algo escrito en Grupo.
            return rows.Any(r => (r.IsMaster || r.IsSlave) && !string.IsNullOrWhiteSpace(r.Grupo));
        }

        // Ajustes de grupo, grupos y topes escritos: la logica es la de ReplicatorConfigWindow,
        // sobre los diccionarios y filas de esta ventana.
        private GrupoCfg AjustesDe(string nombre)
        {
            // Passes this window's ajustesGrupo, keyed case-insensitively by group name, so the
            // shared logic works on this window's per-group settings.
            return ReplicatorConfigWindow.AjustesDe(ajustesGrupo, nombre);
        }

        // Si el motor ya ha pausado un grupo, que la ventana no se olvide y lo muestre pausado.
        private void SincronizarPausasDesdeMotor()
        {
            try
            {
                // The sync runs one way only: engine pauses are copied into the local settings,
                // but a group the engine reports as active never reactivates a group paused
                // locally.
                ReplicatorConfig cfg = addon.Config;
                if (!JRGrupos.HayGrupos(cfg)) return;
                bool hubo = false;
                foreach (GrupoCfg g in cfg.Grupos)
                    if (g != null && !g.Activo && !string.IsNullOrWhiteSpace(g.Nombre))
                    {
                        // The name is trimmed before the lookup, so stray spaces in the engine's
                        // config still match the local entry.
                        GrupoCfg local = AjustesDe(g.Nombre.Trim());
                        if (local.Activo) { local.Activo = false; hubo = true; }
                    }
                // A refresh is requested only when a local setting actually flipped, so routine
                // state notices do not rebuild the group panel.
                if (hubo) PedirRefrescoGrupos();
            }
            catch { }
        }

        private List<GrupoUi> GruposDesdeFilas(out string error)
        {
            // Groups are derived from the current rows. When the layout is inconsistent, error is
            // set and SaveAndApply_Click stops on it.
            return ReplicatorConfigWindow.GruposDesdeFilas(rows, JBTexts.TG, out error);
        }

        private void PedirRefrescoGrupos()
        {
            // Varias peticiones seguidas se juntan en un solo RefrescarGrupos.
            if (refrescoGruposPendiente) return;
            // The flag is raised before queueing, so three property changes from one edit produce
            // one BeginInvoke and one refresh.
            refrescoGruposPendiente = true;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before RefrescarGrupos runs, so a change made during the
                // refresh can queue another pass instead of being dropped.
                refrescoGruposPendiente = false;
                RefrescarGrupos();
            }));
        }

        private string GuardarTopesEscritos()
        {
            // Returns text naming the offending group when a cap or quota box is invalid, and null
            // when all are valid. SaveAndApply_Click aborts on non-null.
            return ReplicatorConfigWindow.GuardarTopesEscritos(ajustesGrupo, grupoTopeBox, grupoCupoMicBox, grupoCupoMinBox);
        }

        // ---------------- Cuentas ----------------
        private void ReloadAccounts()
        {
            try
            {
                // Starts from the accounts the platform currently reports.
                List<string> names = ElbenoReplicator.GetAvailableAccounts();
                ReplicatorConfig cfg = addon.Config ?? ReplicatorConfig.Default();
                // Las cuentas de la config sin conexion ahora tambien tienen fila: si no, al guardar
                // se borrarian de la config.
                names = names.Union(JRGrupos.Efectivos(cfg).SelectMany(g => g.Cuentas())).OrderBy(n => n).ToList();

                // botsEsclava is cleared together with rows and then refilled from the config, so
                // selections made in the menu but never saved are discarded on reload.
                rows.Clear();
                botsEsclava.Clear();
                foreach (string n in names)
                {
                    SlaveCfg sc;
                    // Besides the row, FilaDeCuenta returns the account's slave settings through
                    // sc, which may be null.
                    var row = ReplicatorConfigWindow.FilaDeCuenta(n, cfg, out sc);
                    // Los bots que copia la esclava (lista vacia o null = todos).
                    if (sc != null && sc.Bots != null && sc.Bots.Count > 0)
                        botsEsclava[n] = new List<string>(sc.Bots);
                    // Every row is hooked so that master, slave, group and ratio edits reach
                    // Row_PropertyChanged.
                    row.PropertyChanged += Row_PropertyChanged;
                    rows.Add(row);
                }
                RefrescarGrupos();   // los grupos salen de las filas recien cargadas
                LogLocal(JBTexts.T("Cuentas detectadas") + ": " + rows.Count);
            }
            catch (Exception ex) { LogLocal("ReloadAccounts ERROR: " + ex.Message); }
        }

        // P&L del dia de cada fila (lo leen el panel de grupos y su estado en vivo).
        private void UpdateStats()
        {
            try
            {
                foreach (AccountRow row in rows)
                {
                    Account acc;
                    // The search holds a lock on Account.All while it runs, and names must match
                    // exactly.
                    lock (Account.All) { acc = Account.All.FirstOrDefault(a => a.Name == row.Name); }
                    // An account that is not found shows 0 instead of keeping a stale figure.
                    if (acc == null) { row.PnlTotal = 0; continue; }
                    double real = 0, flot = 0;
                    // Each figure is read in its own try, so a failure on one leaves that part at
                    // 0 without losing the other.
                    try { real = acc.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar); } catch { }
                    try { flot = acc.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar); } catch { }
                    // Example: realized -120 and unrealized 45 give a shown P&L of -75.
                    row.PnlTotal = real + flot;
                }
            }
            catch (Exception ex) { LogLocal("UpdateStats ERROR: " + ex.Message); }
        }

        private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // En modo clasico el master es unico: marcar uno desmarca los demas.
            if (e.PropertyName == "IsMaster")
            {
                AccountRow r = sender as AccountRow;
                // Exclusivity applies only in classic mode. Once any master or slave has a Grupo,
                // several rows may be masters at the same time.
                if (r != null && r.IsMaster && !ModoGrupos())
                    foreach (AccountRow other in rows)
                        if (!ReferenceEquals(other, r) && other.IsMaster) other.FijarMaster(false);
            }
            // Only properties that change group composition trigger a refresh. Other row updates,
            // such as the per-second PnlTotal, do not.
            if (e.PropertyName == "IsMaster" || e.PropertyName == "IsSlave" ||
                e.PropertyName == "Grupo" || e.PropertyName == "Ratio")
                PedirRefrescoGrupos();
        }

        // ---------------- Aduana general y bots por esclava ----------------

        // Aduana general como la veria el motor tras GUARDAR: la suya + lo tocado en el menu.
        private Dictionary<string, bool> EstrategiasVistas()
        {
            // Works on a new dictionary, so the menu overlay never writes into the map the engine
            // returned. Menu edits override engine values: engine {A:on, B:off} plus menu {B:on}
            // gives {A:on, B:on}.
            var mapa = new Dictionary<string, bool>(addon.GetEstrategias());
            if (estrategiasGeneral != null)
                foreach (var kv in estrategiasGeneral) mapa[kv.Key] = kv.Value;
            return mapa;
        }

        private string EstrResumenGeneral()
        {
            var mapa = EstrategiasVistas();
            // Example: three strategies with two enabled read "(2/3 ON)".
            return "🤖 " + JBTexts.TG("Aduana general") + " (" + mapa.Count(kv => kv.Value) + "/" + mapa.Count + " ON) ▾";
        }

        private void EstrGeneral_Click()
        {
            try
            {
                var mapa = EstrategiasVistas();
                var menu = new ContextMenu();
                // With no strategies known, a disabled hint is shown so the menu is not empty.
                if (mapa.Count == 0)
                    menu.Items.Add(new MenuItem { Header = JBTexts.TG("Aun no se ha visto ninguna estrategia"), IsEnabled = false });
                foreach (var kv in mapa.OrderBy(k => k.Key))
                {
                    string nom = kv.Key;
                    var it = new MenuItem { Header = nom, IsCheckable = true, IsChecked = kv.Value };
                    it.Click += (s2, e2) =>
                    {
                        // The overlay is created lazily and stays null until the first click,
                        // which EstrategiasVistas treats as having no changes.
                        if (estrategiasGeneral == null) estrategiasGeneral = new Dictionary<string, bool>();
                        estrategiasGeneral[nom] = it.IsChecked;
                        // The button's count updates at once, even though the engine only sees the
                        // change after saving.
                        estrategiasBtn.Content = EstrResumenGeneral();
                    };
                    menu.Items.Add(it);
                }
                menu.Items.Add(new Separator());
                var nota = new MenuItem { Header = JBTexts.TG("⚠ Pulsa GUARDAR Y APLICAR para que el cambio rija"), IsEnabled = false };
                nota.FontSize = 11;
                menu.Items.Add(nota);
                // The menu opens anchored to the button instead of at the mouse position.
                menu.PlacementTarget = estrategiasBtn; menu.IsOpen = true;
            }
            catch (Exception ex) { LogLocal("Aduana general ERROR: " + ex.Message); }
        }

        private string ResumenBots(AccountRow r)
        {
            List<string> sel;
            // A missing or empty entry means the slave copies every bot.
            if (!botsEsclava.TryGetValue(r.Name, out sel) || sel.Count == 0) return "🤖 " + JBTexts.TG("Todos") + " ▾";
            return "🤖 " + string.Join(", ", sel) + " ▾";
        }

        // Menu de los bots que copia una esclava. Ninguno marcado = copia todos.
        private void BotsEsclava_Click(Button btn)
        {
            try
            {
                AccountRow r = btn.DataContext as AccountRow;
                if (r == null) return;
                List<string> sel;
                botsEsclava.TryGetValue(r.Name, out sel);
                var menu = new ContextMenu();
                var todos = new MenuItem { Header = JBTexts.TG("Todos los bots"), IsCheckable = true, IsChecked = sel == null || sel.Count == 0, FontWeight = FontWeights.SemiBold };
                // Removing the entry is how "all bots" is stored, because no entry means copy all.
                todos.Click += (s2, e2) => { botsEsclava.Remove(r.Name); btn.Content = ResumenBots(r); };
                menu.Items.Add(todos);
                // Candidates are the strategies the engine knows plus those already selected,
                // compared without case. A selected bot the engine no longer reports therefore
                // stays visible and can be removed.
                var nombres = addon.GetEstrategias().Keys.Union(sel ?? new List<string>(), StringComparer.OrdinalIgnoreCase).OrderBy(k => k).ToList();
                if (nombres.Count > 0) menu.Items.Add(new Separator());
                foreach (string nom in nombres)
                {
                    var it = new MenuItem { Header = nom, IsCheckable = true, IsChecked = sel != null && sel.Contains(nom, StringComparer.OrdinalIgnoreCase) };
                    it.Click += (s2, e2) =>
                    {
                        List<string> l;
                        if (!botsEsclava.TryGetValue(r.Name, out l)) l = new List<string>();
                        // Acts as a toggle: when no case-insensitive match was removed, the bot
                        // was not selected, so it is added.
                        if (l.RemoveAll(x => string.Equals(x, nom, StringComparison.OrdinalIgnoreCase)) == 0) l.Add(nom);
                        if (l.Count == 0) botsEsclava.Remove(r.Name); else botsEsclava[r.Name] = l;
                        btn.Content = ResumenBots(r);
                    };
                    menu.Items.Add(it);
                }
                menu.Items.Add(new Separator());
                var nota = new MenuItem { Header = JBTexts.TG("⚠ Pulsa GUARDAR Y APLICAR para que el cambio rija"), IsEnabled = false };
                nota.FontSize = 11;
                menu.Items.Add(nota);
                menu.PlacementTarget = btn; menu.IsOpen = true;
            }
            catch (Exception ex) { LogLocal("Bots esclava ERROR: " + ex.Message); }
        }

        // ---------------- Guardar y aplicar ----------------
        private void SaveAndApply_Click(object sender, RoutedEventArgs e)
        {
            List<SlaveCfg> slaves;
            List<GrupoCfg> gruposCfg = null;
            try
            {
                // In classic mode the first row marked master is used. In group mode each group's
                // master comes from GruposDesdeFilas instead.
                AccountRow m = rows.FirstOrDefault(r => r.IsMaster);
                if (m == null) { MessageBox.Show(JBTexts.T("Selecciona una cuenta como Master."), JBTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Una esclava con ratio 0 (o negativo) no envia nada.
                List<AccountRow> malos = rows.Where(r => r.IsSlave && !r.IsMaster && r.Ratio <= 0).ToList();
                if (malos.Count > 0)
                {
                    MessageBox.Show(
                        JBTexts.T("Ratio invalido en: ") + string.Join(", ", malos.Select(r => r.Name)) +
                        ". " + JBTexts.T("Pon un numero mayor que 0 (p.ej. 1.0 = mismo tamaño que el master)."),
                        JBTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Each bot list is copied, so later menu edits do not alter this config before the
                // next save. A null Bots value means all bots.
                slaves = rows.Where(r => r.IsSlave && !r.IsMaster)
                             .Select(r =>
                             {
                                 List<string> bots;
                                 return new SlaveCfg { Name = r.Name, Ratio = r.Ratio, Active = true,
                                     Bots = botsEsclava.TryGetValue(r.Name, out bots) && bots.Count > 0 ? new List<string>(bots) : null };
                             }).ToList();
                if (ModoGrupos())
                {
                    // Group caps are validated and stored before the groups are built, so
                    // AjustesDe below returns the values just typed.
                    string malCupo = GuardarTopesEscritos();
                    if (malCupo != null)
                    {
                        MessageBox.Show(JBTexts.TG("Tope de grupo invalido en: ") + malCupo + JBTexts.TG(". Pon un numero en $ (vacio o 0 = usa el tope general).") + " " + JBTexts.TG("Cupo: entero >= 0 o vacio."), "Elbeno Guardian",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    string errG;
                    List<GrupoUi> ui = GruposDesdeFilas(out errG);
                    if (errG != null) { MessageBox.Show(errG, JBTexts.TG("Grupos"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    // Pause state, strategies and caps for each group come from ajustesGrupo. Its
                    // slaves are looked up by name in slaves, which already carry the ratio and
                    // bot lists.
                    gruposCfg = ui.Select(g => { GrupoCfg aj = AjustesDe(g.Nombre); return new GrupoCfg
                    {
                        Nombre = g.Nombre, Master = g.Master,
                        Slaves = g.Esclavas.Select(r => slaves.First(x => x.Name == r.Name)).ToList(),
                        Activo = aj.Activo,
                        Estrategias = aj.Estrategias != null ? new Dictionary<string, bool>(aj.Estrategias) : null,
                        TopeMicros = aj.TopeMicros, TopeMinis = aj.TopeMinis,
                        MaxPerdidaCuenta = aj.MaxPerdidaCuenta,
                        TopeSoloRegistro = aj.TopeSoloRegistro,
                    }; }).ToList();
                    // Validation runs on a temporary config holding only the groups, before
                    // anything is applied.
                    string errVal = JRGrupos.Validar(new ReplicatorConfig { Grupos = gruposCfg });
                    if (errVal != null)
                    {
                        MessageBox.Show(JBTexts.TG("Grupos no validos: ") + errVal, JBTexts.TG("Grupos"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Tope de seguridad por cuenta: la perdida maxima tolerada en $. 0 = sin tope.
                double topeSeg = 0;
                // A decimal comma is accepted, so "150,5" becomes 150.5. An empty box leaves 0,
                // meaning no cap, while negative or unparseable text is rejected.
                string rawTope = (topeBox.Text ?? "").Trim().Replace(',', '.');
                if (rawTope.Length > 0 && (!double.TryParse(rawTope, NumberStyles.Any, CultureInfo.InvariantCulture, out topeSeg) || topeSeg < 0))
                {
                    MessageBox.Show(JBTexts.T("Tope de seguridad invalido: pon un numero en $ (0 = sin tope)."),
                        JBTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning); return;
                }
                ReplicatorConfig actual = addon.Config;
                // In group mode, the top-level Master is the first group's master, and Slaves
                // joins the slaves of every group that shares that master.
                ReplicatorConfig cfg = new ReplicatorConfig
                {
                    Enabled = enabledCheck.IsChecked == true,
                    Master = gruposCfg != null ? gruposCfg[0].Master : m.Name,
                    Slaves = gruposCfg != null ? gruposCfg.Where(gc => gc.Master == gruposCfg[0].Master).SelectMany(gc => gc.Slaves).ToList() : slaves,
                    Grupos = gruposCfg,
                    MaxPerdidaCuenta = topeSeg,
                    UsarMinis = minisCheck.IsChecked == true, UsarMicros = microsCheck.IsChecked == true,
                    TopeMinis = Math.Max(0, ReplicatorConfigWindow.ParseEntero(topeMinisBox.Text)),
                    TopeMicros = Math.Max(0, ReplicatorConfigWindow.ParseEntero(topeMicrosBox.Text)),
                    Licencia = (licenciaBox.Password ?? "").Trim().ToUpperInvariant(),
                    Estrategias = EstrategiasVistas(),
                    // Lo que esta ventana no muestra sigue como estaba.
                    AvisarEntradas = actual != null && actual.AvisarEntradas,
                    Instrumentos = actual != null ? actual.Instrumentos : "",
                    Idioma = actual != null ? actual.Idioma : "ES",
                };
                // Checked after the config is built but before it is applied, so this rejection
                // leaves the engine untouched.
                if (!cfg.UsarMinis && !cfg.UsarMicros)
                {
                    MessageBox.Show(JBTexts.T("No puedes apagar los dos tipos de contrato: no se podria operar nada. Deja al menos uno encendido."),
                        JBTexts.T("Tope de contratos"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                addon.ApplyConfig(cfg, false);
                // The overlay is now part of the engine's config, so it is reset and the button
                // recounts from the engine.
                estrategiasGeneral = null;
                estrategiasBtn.Content = EstrResumenGeneral();
                // Example log: "master=X slaves=2 enabled=True tope=-500$", followed by a groups
                // summary that marks paused groups.
                LogLocal(string.Format("Aplicado: master={0} slaves={1} enabled={2} tope={3}",
                    cfg.Master, slaves.Count, cfg.Enabled, topeSeg > 0 ? ("-" + topeSeg.ToString("0") + "$") : "OFF") +
                    (gruposCfg != null ? string.Format(" grupos={0} [{1}]", gruposCfg.Count,
                        string.Join(" | ", gruposCfg.Select(g => g.Nombre + (g.Activo ? "" : " (pausado)")))) : ""));
                RefrescarGrupos();
            }
            catch (Exception ex) { LogLocal("Save ERROR: " + ex.Message); }
        }

        // ---------------- Log y eventos del add-on ----------------
        private void BindLog()
        {
            // Both handlers are removed by UnbindLog when the window closes.
            addon.OnLogLine += AppendLog;
            addon.OnStateChanged += AddonStateChanged;
        }

        // Debe deshacer exactamente BindLog: si no, el add-on sigue llamando a una ventana cerrada.
        private void UnbindLog() { addon.OnLogLine -= AppendLog; addon.OnStateChanged -= AddonStateChanged; }

        private void AddonStateChanged()
        {
            // Sin esperar a la UI: el motor avisa con su lock tomado.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                RefrescarPanicBtn();
                SincronizarPausasDesdeMotor();
                // The checkbox is overwritten only when EnabledCambiado reports that the engine's
                // Enabled differs from the last value seen, so an unsaved tick survives other
                // state notices.
                if (ReplicatorConfigWindow.EnabledCambiado(addon.Config, ref enabledMotor)) enabledCheck.IsChecked = enabledMotor;
                bool panicoGrupo = addon.IsGuardiaActiva && addon.IsPanicoDeGrupo;
                // The group panel is rebuilt only when the group-panic state changes, not on every
                // notice.
                if (panicoGrupo != ultimoPanicoGrupoUi)
                {
                    ultimoPanicoGrupoUi = panicoGrupo;
                    PedirRefrescoGrupos();
                }
            }));
        }

        private void AppendLog(string line)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The queue keeps at most LogMaxLines lines, dropping the oldest, and the box text
                // is rebuilt from it each time.
                logLines.Enqueue(line);
                while (logLines.Count > LogMaxLines) logLines.Dequeue();
                logBox.Text = string.Join("\n", logLines);
                logBox.ScrollToEnd();
            }));
        }

        private void LogLocal(string msg)
        {
            // Local messages get a "[UI]" prefix and the local time, which separates them from the
            // engine's own lines.
            AppendLog(string.Format("[UI] {0:HH:mm:ss} {1}", DateTime.Now, msg));
        }
    }
}
