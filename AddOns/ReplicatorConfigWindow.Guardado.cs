/*
 * Refreshes the per-account statistics shown in the replicator window, validates the form and
 * turns it into a ReplicatorConfig for the add-on, and runs the log panel and the contract-cap
 * banner. UpdateStats walks every grid row and fills it from the live Account: P&L, cash, cap
 * usage, and the day's trade and contract counts. SaveAndApply_Click checks the master, the slave
 * ratios, the group caps and groups, the safety limit, the emergency SL, the instruments and the
 * contract types in that order, and applies nothing if any check fails. Add-on events arrive
 * through BindLog and are marshalled onto the UI thread with Dispatcher.BeginInvoke before they
 * touch any control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ReplicatorConfigWindow : Window
    {
        /// <summary>
        /// Used only by the save-time check for typos: entries are upper-cased and matched exactly,
        /// and a symbol that is not listed can still be saved if the user answers Yes.
        /// </summary>
        private static readonly string[] InstrumentosConocidos = { "MNQ","NQ","MES","ES","MYM","YM","M2K","RTY","MGC","GC","SIL","SI","MCL","CL","MNG","NG","ZN","ZB","ZF","ZT","6E","M6E","6B","6J","6A","M6A","MBT","MET" };

        /// <summary>
        /// The order matters because idiomaCombo's SelectedIndex indexes this array on save; with
        /// no selection (-1), Math.Max picks the first entry. Only the Key is stored in the config.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] IdiomasDisponibles = new[]
        {
            new KeyValuePair<string, string>("ES", "Español"),      new KeyValuePair<string, string>("EN", "English"),
            new KeyValuePair<string, string>("FR", "Français"),     new KeyValuePair<string, string>("DE", "Deutsch"),
            new KeyValuePair<string, string>("IT", "Italiano"),     new KeyValuePair<string, string>("PT", "Português"),
            new KeyValuePair<string, string>("PL", "Polski"),       new KeyValuePair<string, string>("SV", "Svenska"),
            new KeyValuePair<string, string>("RO", "Română"),       new KeyValuePair<string, string>("RU", "Русский"),
            new KeyValuePair<string, string>("ZH", "中文"),
        };

        private static readonly SolidColorBrush BgWindow = new SolidColorBrush(Color.FromRgb(0x0F, 0x14, 0x1B));
        private static readonly SolidColorBrush BgGrid = new SolidColorBrush(Color.FromRgb(0x13, 0x1A, 0x23));
        private static readonly SolidColorBrush RowBg = new SolidColorBrush(Color.FromRgb(0x16, 0x1E, 0x28));
        private static readonly SolidColorBrush RowAlt = new SolidColorBrush(Color.FromRgb(0x1B, 0x24, 0x30));
        private static readonly SolidColorBrush GridLine = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x48));
        private static readonly SolidColorBrush TextMain = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
        private static readonly SolidColorBrush TextMuted = new SolidColorBrush(Color.FromRgb(0x8B, 0x98, 0xA5));
        private static readonly SolidColorBrush Accent = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
        private static readonly SolidColorBrush AccentDk = new SolidColorBrush(Color.FromRgb(0x3A, 0x2F, 0x5C));
        private static readonly SolidColorBrush Gold = new SolidColorBrush(Color.FromRgb(0xE8, 0xC3, 0x6A));
        private static readonly SolidColorBrush Ruby = new SolidColorBrush(Color.FromRgb(0xC2, 0x1A, 0x3A));
        private static readonly SolidColorBrush PnlPos = new SolidColorBrush(Color.FromRgb(0x35, 0xC4, 0x6A));
        private static readonly SolidColorBrush PnlNeg = new SolidColorBrush(Color.FromRgb(0xE5, 0x53, 0x3D));
        private static readonly FontFamily UiFont = new FontFamily("Segoe UI");

        private static readonly PnlColorBrushConverter PnlConv = new PnlColorBrushConverter();

        /// <summary>
        /// A group as read from the grid rows by GruposDesdeFilas; on save each one becomes a
        /// GrupoCfg whose slaves are looked up by name in the classic slave list.
        /// </summary>
        internal class GrupoUi
        {
            public string Nombre;
            public string Master;
            public List<AccountRow> Esclavas = new List<AccountRow>();
        }

        /// <summary>
        /// Refreshes every row from its account on each pass, and each read is wrapped separately
        /// so that one failing call leaves only that value stale. A row whose account cannot be
        /// found by exact name is zeroed. Any other exception is logged rather than thrown.
        /// </summary>
        private void UpdateStats()
        {
            try
            {
                // The date is taken once per pass, so every row is judged against the same day
                // even if the pass runs across midnight.
                DateTime today = DateTime.Now.Date;
                foreach (AccountRow row in rows)
                {
                    Account acc;
                    // The search runs inside a lock on Account.All itself; FirstOrDefault returns
                    // null when no account has exactly this name.
                    lock (Account.All) { acc = Account.All.FirstOrDefault(a => a.Name == row.Name); }
                    if (acc == null)
                    {
                        row.DayOps = 0; row.DayContracts = 0; row.PnlTotal = 0;
                        row.PnlRealized = 0; row.PnlFloating = 0; row.AccountTotal = 0;
                        continue;
                    }
                    double real = 0, flot = 0;
                    // A failing Get leaves that component at 0, so the total below is still
                    // computed from whatever could be read.
                    try { real = acc.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar); } catch { }
                    try { flot = acc.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar); } catch { }
                    row.PnlRealized = real;
                    row.PnlFloating = flot;
                    row.PnlTotal = real + flot;
                    // The combined figure is handed to the row on every pass, including passes
                    // where it has not changed.
                    row.RegistrarMuestra(row.PnlTotal);
                    // Tope por cuenta: contratos usados en el instrumento que está
                    // operando (posición abierta) o, si está plana, en el que
                    // operaría el próximo trade.
                    try
                    {
                        ReplicatorConfig ccfg = addon.Config;
                        string inst = null;
                        int usado = 0;
                        // The positions are copied to a list before the loop. The first non-flat
                        // position that has a master instrument name decides the instrument.
                        List<Position> poss = acc.Positions == null ? null : acc.Positions.ToList();
                        if (poss != null) foreach (Position p in poss)
                        {
                            if (p == null || p.MarketPosition == MarketPosition.Flat) continue;
                            string name = p.Instrument == null || p.Instrument.MasterInstrument == null
                                ? null : p.Instrument.MasterInstrument.Name;
                            if (!string.IsNullOrEmpty(name) && inst == null) inst = name;
                        }
                        // When the account is flat, the first entry of the configured list is used
                        // instead; for example, "MNQ,ES" gives "MNQ".
                        if (inst == null && ccfg != null && !string.IsNullOrWhiteSpace(ccfg.Instrumentos))
                            inst = ccfg.Instrumentos.Split(',')[0].Trim();
                        if (!string.IsNullOrEmpty(inst)) usado = addon.CupoUsadoCuenta(acc, inst);
                        // Si el tipo de contrato del instrumento está apagado se
                        // avisa, en vez de mostrar "tope 0" y que parezca que no
                        // hay tope.
                        if (ccfg != null && !string.IsNullOrEmpty(inst) &&
                            ((JRContratos.EsMicro(inst) && !ccfg.UsarMicros) ||
                             (!JRContratos.EsMicro(inst) && !ccfg.UsarMinis)))
                        {
                            // The row shows the instrument label with ✖ and is flagged at its
                            // limit, so a disabled type does not look like an account with no cap.
                            row.TopeTexto = JRContratos.Etiqueta(inst) + " ✖";
                            row.TopeAlLimite = true;
                        }
                        else
                        {
                            int tMic, tMin;
                            // CupoEfectivo supplies this account's micro and mini caps. The text
                            // shows a ratio only when one of them is positive and TopeDe gives a
                            // positive cap for the instrument.
                            if (ccfg != null && !string.IsNullOrEmpty(inst) &&
                                CupoEfectivo(acc.Name, out tMic, out tMin) && (tMic > 0 || tMin > 0))
                            {
                                int tope = JRContratos.TopeDe(inst, tMic, tMin);
                                if (tope > 0)
                                {
                                    bool esMicro = JRContratos.EsMicro(inst);
                                    // Usage is always counted in micros. Example: a mini
                                    // instrument with usado 25 and tope 3 shows "2/3" and reaches
                                    // the limit only at 30 micros; a micro instrument with usado
                                    // 25 and tope 30 shows "25/30".
                                    int mostrado = esMicro ? usado : usado / 10;   // el uso se cuenta en micros
                                    row.TopeTexto = mostrado + "/" + tope + " " + JRContratos.Etiqueta(inst);
                                    row.TopeAlLimite = usado >= (esMicro ? tope : tope * 10);
                                }
                                else { row.TopeTexto = "—"; row.TopeAlLimite = false; }
                            }
                            else
                            {
                                // With no effective cap, only the instrument label is shown, or a
                                // dash when no instrument could be found.
                                row.TopeTexto = string.IsNullOrEmpty(inst) ? "—" : JRContratos.Etiqueta(inst); row.TopeAlLimite = false;
                            }
                        }
                    }
                    // Si el calculo falla, la fila no sigue mostrando el tope de la pasada anterior.
                    catch { row.TopeTexto = "?"; }
                    try { row.AccountTotal = acc.Get(AccountItem.CashValue, Currency.UsDollar); } catch { }
                    try
                    {
                        List<Execution> all;
                        // The executions are copied under their own lock, and nulls are dropped
                        // before any date is read.
                        lock (acc.Executions) { all = acc.Executions.ToList(); }
                        List<Execution> valid = all.Where(x => x != null).ToList();
                        DateTime diaRef = today;
                        // When nothing happened today but older executions exist, the latest day
                        // that has executions is used instead, as in playback. With executions
                        // only on two past days, the later day is counted.
                        if (valid.Count > 0 && !valid.Any(x => x.Time.Date == today)) diaRef = valid.Max(x => x.Time.Date);
                        List<Execution> exs = valid.Where(x => x.Time.Date == diaRef).OrderBy(x => x.Time).ToList();
                        // A line is logged only when the day's execution count for this row
                        // changes, not on every refresh.
                        if (exs.Count != row.LastExecCount)
                        {
                            LogLocal(string.Format("STATS {0}: {1} ejecuciones en cuenta, {2} del {3:dd-MM}",
                                acc.Name, all.Count, exs.Count, diaRef) +
                                (diaRef == today ? " (hoy)" : " (playback/ultimo dia)"));
                            row.LastExecCount = exs.Count;
                        }
                        // net is the running signed position. An operation is counted when net
                        // leaves zero, and contracts add only the growth of abs(net). Example: Buy
                        // 2 gives net 2, ops 1 and contracts 2; Sell 3 gives net -1 with no new op
                        // and no growth; Buy 1 gives net 0. The totals are ops 1 and contracts 2.
                        int ops = 0, net = 0, contracts = 0;
                        foreach (Execution ex in exs)
                        {
                            int prev = net;
                            net += (ex.MarketPosition == MarketPosition.Long ? ex.Quantity : -ex.Quantity);
                            if (prev == 0 && net != 0) ops++;
                            if (Math.Abs(net) > Math.Abs(prev)) contracts += Math.Abs(net) - Math.Abs(prev);
                        }
                        row.DayOps = ops;
                        row.DayContracts = contracts;
                    }
                    catch (Exception ex) { LogLocal("STATS " + acc.Name + " ERROR: " + ex.Message); }
                }
            }
            catch (Exception ex) { LogLocal("UpdateStats ERROR: " + ex.Message); }
        }

        /// <summary>
        /// Reacts to edits in the grid rows: it keeps a single master in classic mode and asks for
        /// the group section to be redrawn.
        /// </summary>
        private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // En modo clásico el master es único: marcar uno desmarca los demás.
            // En modo grupos esa regla quedaría rota (cada grupo tiene su master),
            // así que solo se aplica sin grupos.
            if (e.PropertyName == "IsMaster")
            {
                AccountRow r = sender as AccountRow;
                // The other rows are cleared through FijarMaster(false) rather than by setting
                // IsMaster directly. In group mode several rows may stay marked as master.
                if (r != null && r.IsMaster && !ModoGrupos())
                    foreach (AccountRow other in rows)
                        if (!ReferenceEquals(other, r) && other.IsMaster) other.FijarMaster(false);
            }
            // Cualquier cambio que afecte a la configuración de grupos refresca la
            // sección de abajo.
            if (e.PropertyName == "IsMaster" || e.PropertyName == "IsSlave" ||
                e.PropertyName == "Grupo" || e.PropertyName == "Ratio")
                PedirRefrescoGrupos();
        }
        /// <summary>
        /// Each validation shows a message and returns before anything reaches the add-on.
        /// Exceptions are only logged, so a failure while saving leaves the previous config in
        /// force.
        /// </summary>
        private void SaveAndApply_Click(object sender, RoutedEventArgs e)
        {
            List<SlaveCfg> slaves;
            List<GrupoCfg> gruposCfg = null;
            try
            {
                // Only the existence of a master is checked here. In group mode the masters come
                // from the groups, and m is used only in classic mode.
                AccountRow m = rows.FirstOrDefault(r => r.IsMaster);
                if (m == null) { MessageBox.Show(JRTexts.T("Selecciona una cuenta como Master."), JRTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Una esclava con ratio 0 (o negativo) no envía nada: es la trampa
                // más fácil al pasar de "1 Master → N slaves" a "grupos" (dejas el
                // ratio de la lista y te quedas sin órdenes mientras se ve todo bien).
                List<AccountRow> malos = rows.Where(r => r.IsSlave && !r.IsMaster && r.Ratio <= 0).ToList();
                if (malos.Count > 0)
                {
                    MessageBox.Show(
                        JRTexts.T("Ratio inválido en: ") + string.Join(", ", malos.Select(r => r.Name)) +
                        ". " + JRTexts.T("Pon un número mayor que 0 (p.ej. 1.0 = mismo tamaño que el master)."),
                        JRTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Rows marked as both master and slave are left out, and every saved slave is
                // active.
                slaves = rows.Where(r => r.IsSlave && !r.IsMaster)
                             .Select(r => new SlaveCfg { Name = r.Name, Ratio = r.Ratio, Active = true }).ToList();
                if (ModoGrupos())
                {
                    // A non-null result names the group whose typed cap could not be stored, and
                    // the save stops there.
                    string malCupo = GuardarTopesEscritos();
                    if (malCupo != null)
                    {
                        MessageBox.Show(JRTexts.TG("Tope de grupo invalido en: ") + malCupo + JRTexts.TG(". Pon un numero en $ (vacio o 0 = usa el tope general).") + " " + JRTexts.TG("Cupo: entero >= 0 o vacio."), "Elbeno Guardian",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    string errG;
                    List<GrupoUi> ui = GruposDesdeFilas(out errG);
                    if (errG != null) { MessageBox.Show(errG, JRTexts.TG("Grupos"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    // Each UI group is merged with its stored settings from AjustesDe. The
                    // strategy dictionary is copied so the new config does not share it with those
                    // settings. Slaves are resolved by name, so a slave carries the same ratio it
                    // has in the classic list.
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
                    // Última barrera: si los grupos no cuadran se para AQUÍ con el
                    // motivo y no se aplica nada.
                    string errVal = JRGrupos.Validar(new ReplicatorConfig { Grupos = gruposCfg });
                    if (errVal != null)
                    {
                        MessageBox.Show(JRTexts.TG("Grupos no validos: ") + errVal, JRTexts.TG("Grupos"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // Tope de seguridad por cuenta: la pérdida máxima tolerada en $.
                // 0 = sin tope.
                double topeSeg = 0;
                // A comma is turned into a dot before the invariant-culture parse, so "150,5"
                // becomes 150.5. An empty box means 0, and negative values are rejected.
                string rawTope = (topeBox.Text ?? "").Trim().Replace(',', '.');
                if (rawTope.Length > 0 && (!double.TryParse(rawTope, NumberStyles.Any, CultureInfo.InvariantCulture, out topeSeg) || topeSeg < 0))
                {
                    MessageBox.Show(JRTexts.T("Tope de seguridad inválido: pon un número en $ (0 = sin tope)."),
                        JRTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning); return;
                }
                // SL de emergencia por operación, en TICKS (la misma unidad que el
                // SL de los botones). 0 = solo aviso en el motor.
                int slGuard = 0;
                string rawSl = (slGuardBox.Text ?? "").Trim();
                if (rawSl.Length > 0) // se interpreta como ticks (entero >= 0)
                {
                    // Whole non-negative ticks only: "-3" and "2.5" are both rejected.
                    if (!int.TryParse(rawSl, out slGuard) || slGuard < 0)
                    { MessageBox.Show(JRTexts.T("SL emergencia inválido: pon ticks enteros (0 = solo aviso)."), JRTexts.T("Replicador"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                } // vacío = 0 (sin SL de emergencia)
                // Aviso si algún instrumento no es reconocido: normalmente es un error
                // de tecleo.
                List<string> desconocidos = (instrumentosBox.Text ?? "").ToUpperInvariant()
                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(t => !InstrumentosConocidos.Contains(t)).ToList();
                // Saving continues only if the user answers Yes.
                if (desconocidos.Count > 0 && MessageBox.Show(
                    JRTexts.T("Instrumento(s) no reconocido(s): ") + string.Join(", ", desconocidos) +
                    JRTexts.T("\n¿Seguro que están bien escritos? (ej.: el oro micro es MGC)"),
                    JRTexts.T("Replicador"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // In group mode the top-level Master is the first group's master, and Slaves joins
                // the slaves of every group with that same master. Instruments are normalized, so
                // " mnq; es" is stored as "MNQ,ES". The licence is trimmed and upper-cased, and
                // negative caps are clamped to 0.
                ReplicatorConfig cfg = new ReplicatorConfig
                {
                    Enabled = replEnabled,
                    Master = gruposCfg != null ? gruposCfg[0].Master : m.Name,
                    Slaves = gruposCfg != null ? gruposCfg.Where(gc => gc.Master == gruposCfg[0].Master).SelectMany(gc => gc.Slaves).ToList() : slaves,
                    Grupos = gruposCfg,
                    MaxPerdidaCuenta = topeSeg,
                    SlEmergenciaTicks = slGuard,
                    UsarMinis = usarMinis[0], UsarMicros = usarMicros[0],
                    TopeMinis = Math.Max(0, ParseEntero(topeMinisBox != null ? topeMinisBox.Text : null)),
                    TopeMicros = Math.Max(0, ParseEntero(topeMicrosBox != null ? topeMicrosBox.Text : null)),
                    PorteroSinAtm = porteroCheck.IsChecked == true,
                    Instrumentos = string.Join(",", (instrumentosBox.Text ?? "").ToUpperInvariant()
                                   .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(x => x.Trim())),
                    Idioma = IdiomasDisponibles[Math.Max(0, idiomaCombo.SelectedIndex)].Key,
                    Licencia = (licenciaBox.Password ?? "").Trim().ToUpperInvariant(),
                };
                // Checked after the config is built but before anything is applied, so a rejected
                // save changes nothing.
                if (!cfg.UsarMinis && !cfg.UsarMicros)
                {
                    MessageBox.Show(JRTexts.T("No puedes apagar los dos tipos de contrato: no se podria operar nada. Deja al menos uno encendido."),
                        JRTexts.T("Tope de contratos"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Tope en conjunto: mientras los dos estén encendidos se
                // autocalcula el equivalente al escribir uno solo
                // —mini ↔ 10·micro— y se AVISA de lo que se ha cambiado. Con un
                // solo tipo encendido ese equivalente no existe y el tope va por
                // su cuenta.
                int[] minisYmicros = { cfg.UsarMinis ? cfg.TopeMinis : -1, cfg.UsarMicros ? cfg.TopeMicros : -1 };
                // -1 marks a disabled type so that no equivalence is computed for it.
                // AutoCompletarTope writes into the array in place and returns null when it
                // changes nothing.
                string aviso = AutoCompletarTope(minisYmicros);
                if (aviso != null)
                {
                    // Only reached when a value was filled in. The boxes are updated too, so the
                    // form shows what was actually saved.
                    cfg.TopeMinis = Math.Max(0, minisYmicros[0]);
                    cfg.TopeMicros = Math.Max(0, minisYmicros[1]);
                    if (topeMinisBox != null) topeMinisBox.Text = cfg.TopeMinis.ToString(CultureInfo.InvariantCulture);
                    if (topeMicrosBox != null) topeMicrosBox.Text = cfg.TopeMicros.ToString(CultureInfo.InvariantCulture);
                    LogLocal("TOPE CONTRATOS autoconfigurado: " + aviso);
                    MessageBox.Show(aviso, JRTexts.T("Tope de contratos"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The config is handed over only after every check has passed; the summary
                // callback, the pill and the group section are refreshed afterwards.
                addon.ApplyConfig(cfg, false);
                if (refrescarResumenAjustes != null) refrescarResumenAjustes();
                ActualizarPill();
                LogLocal(string.Format("Aplicado: master={0} slaves={1} enabled={2} tope={3}",
                    cfg.Master, slaves.Count, cfg.Enabled, topeSeg > 0 ? ("-" + topeSeg.ToString("0") + "$") : "OFF") +
                    (gruposCfg != null ? string.Format(" grupos={0} [{1}]", gruposCfg.Count,
                        string.Join(" | ", gruposCfg.Select(g => g.Nombre + (g.Activo ? "" : " (pausado)")))) : ""));
                RefrescarGrupos();
            }
            catch (Exception ex) { LogLocal("Save ERROR: " + ex.Message); }
        }
        /// <summary>
        /// Subscribes to the add-on's log and state events. UnbindLog removes the same two handlers
        /// and has to be paired with it, or the add-on keeps calling this window.
        /// </summary>
        private void BindLog()
        {
            addon.OnLogLine += AppendLog;
            addon.OnStateChanged += AddonStateChanged;
        }
        private void UnbindLog() { addon.OnLogLine -= AppendLog; addon.OnStateChanged -= AddonStateChanged; }
        /// <summary>
        /// enabledMotor is passed by ref so EnabledCambiado can update it, and replEnabled follows
        /// the engine only when a change is reported.
        /// </summary>
        private void AddonStateChanged()
        {
            // BeginInvoke does not wait for the UI: the add-on raises this event while holding its
            // lock, which the refresh reads, so waiting would hang both. The group section is
            // refreshed only when the combined guard-and-group-panic state flips, not on every
            // state change.
            Dispatcher.BeginInvoke((Action)(() => { ActualizarPill(); RefrescarPanicBtn(); RefrescarCintaTope(); SincronizarPausasDesdeMotor(); if (EnabledCambiado(addon.Config, ref enabledMotor)) { replEnabled = enabledMotor; UpdateReplToggle(); } if (((addon.IsGuardiaActiva && addon.IsPanicoDeGrupo) != ultimoPanicoGrupoUi)) { ultimoPanicoGrupoUi = (addon.IsGuardiaActiva && addon.IsPanicoDeGrupo);
            PedirRefrescoGrupos(); } }));
        }

        // Cinta roja del panel cuando el tope de contratos se dispara, para todo
        // el sistema o para algunas cuentas.
        private void RefrescarCintaTope()
        {
            try
            {
                // Does nothing until the banner controls exist. Exceptions are swallowed, so a
                // failed refresh leaves the banner as it was.
                if (cintaTope == null) return;
                string[] enTope = addon.CuentasEnTope;
                // The system-wide cap takes priority; the per-account list is shown only when the
                // whole system is not stopped.
                if (addon.TopeContratosAlcanzado)
                {
                    cintaTopeTxt.Text = JRTexts.T("TOPE DE CONTRATOS ALCANZADO") + "  -  " + addon.TopeContratosMotivo +
                        "\n" + JRTexts.T("No se abre nada hasta que rearmes. Cerrar y reducir siguen funcionando.");
                    cintaTope.Visibility = Visibility.Visible;
                }
                else if (enTope.Length > 0)
                {
                    // Por cuenta: las que siguen operando no salen en la cinta.
                    cintaTopeTxt.Text = JRTexts.T("Cuentas sin cupo hoy") + ":  " + string.Join(", ", enTope) +
                        "\n" + JRTexts.T("Esas cuentas dejan de recibir hasta que rearmes. Las demas siguen operando.");
                    cintaTope.Visibility = Visibility.Visible;
                }
                else cintaTope.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        // El aviso de tope llega como línea de log, así que se detecta por el
        // texto, se refresca la cinta y suena.
        private void MostrarAvisoTope(string line)
        {
            try
            {
                if (cintaTope == null || line == null) return;
                // The match is a case-insensitive substring, so any line with this text triggers
                // the banner, including the "TOPE CONTRATOS autoconfigurado" entry written on
                // save.
                if (line.IndexOf("TOPE CONTRATOS", StringComparison.OrdinalIgnoreCase) < 0) return;
                RefrescarCintaTope();
                // A beep at 660 Hz for 180 ms; a failure to beep is ignored.
                try { System.Console.Beep(660, 180); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// May be called from add-on threads, so both steps are queued on the dispatcher and
        /// logLines is only touched on the UI thread. The banner check is queued first, so it runs
        /// before the line is appended.
        /// </summary>
        private void AppendLog(string line)
        {
            // Antes de anotar en silencio: si es el aviso de tope de contratos
            // sale a la cara (cinta roja) y suena.
            try { Dispatcher.BeginInvoke((Action)(() => MostrarAvisoTope(line))); } catch { }
            Dispatcher.BeginInvoke((Action)(() =>
            {
                logLines.Enqueue(line);
                while (logLines.Count > LogMaxLines) logLines.Dequeue();
                logBox.Text = string.Join("\n", logLines);
                logBox.ScrollToEnd();
            }));
        }
        /// <summary>
        /// Fills in the missing cap from the other one, at one mini equal to ten micros, and
        /// returns a message only when it changed something. Examples: {3,0} becomes micros 30;
        /// {0,25} becomes minis 2 by integer division; {0,5} gives minis 0 with a warning that
        /// minis are blocked; {-1,x} returns null.
        /// </summary>
        private static string AutoCompletarTope(int[] minisYmicros)
        {
            int minis = minisYmicros[0];
            int micros = minisYmicros[1];
            if (minis < 0 || micros < 0) return null;   // un tipo apagado: cada uno va por su cuenta
            if (minis <= 0 && micros <= 0) return null; // sin tope en ningún tipo
            if (minis > 0 && micros > 0) return null;   // los dos escritos a mano: se respeta
            if (minis > 0)
            {
                minisYmicros[1] = minis * 10;
                return string.Format(JRTexts.T("He puesto el tope de MICROS en {0}, que es el equivalente a {1} minis. Cambialo si no es lo que quieres."), minisYmicros[1], minis);
            }
            int minisNuevos = micros / 10;   // micros que caben en minis enteros
            minisYmicros[0] = minisNuevos;
            if (minisNuevos <= 0)
                return string.Format(JRTexts.T("Con {0} micros no sale ni un mini entero, asi que los MINIS quedan bloqueados. Si vas a operar minis, escribe su tope a mano."), micros);
            return string.Format(JRTexts.T("He puesto el tope de MINIS en {0}, que es el equivalente a {1} micros. Cambialo si no es lo que quieres."), minisNuevos, micros);
        }

        /// <summary>
        /// Returns 0 for null, empty or non-integer text, so "  12 " gives 12 and "1.5" gives 0. A
        /// leading sign is accepted, so "-4" gives -4 and callers clamp it.
        /// </summary>
        internal static int ParseEntero(string t)
        {
            int v;
            return int.TryParse((t ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>
        /// Adds the [UI] tag and the local time, then goes through AppendLog, so local lines are
        /// queued on the dispatcher and checked for the cap text like add-on lines.
        /// </summary>
        private void LogLocal(string msg)
        {
            AppendLog(string.Format("[UI] {0:HH:mm:ss} {1}", DateTime.Now, msg));
        }
    }
}
