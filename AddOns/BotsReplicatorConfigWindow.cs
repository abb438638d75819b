/*
 * Builds the bot replicator's settings window and owns its state: the account rows shown in the
 * grid, the settings controls, per-group dictionaries, log buffer and refresh timer that the
 * window's other methods read and write. The constructor order matters: group settings are loaded
 * first, then the controls are built, the rows are filled, engine events are subscribed and a
 * one-second timer starts. Closing the window unsubscribes from the engine and stops the timer.
 * BuildUi lays everything out in one scrollable stack and wires the panic, strategy, save and
 * per-slave bot buttons to their handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Resto de la ventana de ajustes del replicador de bots: construccion, tabla de cuentas,
    // ajustes, log y temporizador. El panel de grupos esta en BotsReplicatorConfigWindow.Grupos.cs.
    public partial class BotsReplicatorConfigWindow : Window
    {
        /// <summary>
        /// The engine instance whose config, events and panic commands this window uses. It is set
        /// once in the constructor.
        /// </summary>
        private readonly ElbenoReplicatorBots addon;

        /// <summary>
        /// The grid's item source. ReloadAccounts replaces its contents, and the group, save and
        /// stats logic all read it.
        /// </summary>
        private readonly ObservableCollection<AccountRow> rows = new ObservableCollection<AccountRow>();

        // ── Ajustes (se cargan de addon.Config y se escriben al GUARDAR Y APLICAR)
        private DataGrid grid;
        private CheckBox enabledCheck;
        private bool enabledMotor;   // ultimo Enabled visto en la config del motor
        private TextBox topeBox;
        private CheckBox minisCheck;
        private CheckBox microsCheck;
        private TextBox topeMinisBox;
        private TextBox topeMicrosBox;
        private PasswordBox licenciaBox;
        private Button estrategiasBtn;
        private Button panicBtn;

        // Aduana general: lo que se ha tocado en el menu (null = sin cambios; vale la del motor).
        private Dictionary<string, bool> estrategiasGeneral;
        // Bots que copia cada esclava (cuenta -> estrategias). Sin entrada = todos.
        private readonly Dictionary<string, List<string>> botsEsclava = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // ── Log
        private TextBox logBox;
        private readonly Queue<string> logLines = new Queue<string>();
        /// <summary>
        /// Upper bound on buffered log lines, enforced in AppendLog.
        /// </summary>
        private const int LogMaxLines = 60;

        /// <summary>
        /// Started in the constructor and stopped in the Closed handler.
        /// </summary>
        private DispatcherTimer statsTimer;

        // ── Panel de grupos
        private StackPanel gruposPanel;
        /// <summary>
        /// Set while a group refresh is queued on the Dispatcher, so further requests are merged
        /// into it.
        /// </summary>
        private bool refrescoGruposPendiente;
        /// <summary>
        /// The group-panic state last shown, compared in AddonStateChanged to detect a change.
        /// </summary>
        private bool ultimoPanicoGrupoUi;
        /// <summary>
        /// Per-group settings such as pause, strategies and caps, keyed case-insensitively by group
        /// name. They are filled before BuildUi and read on save.
        /// </summary>
        private readonly Dictionary<string, GrupoCfg> ajustesGrupo = new Dictionary<string, GrupoCfg>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// grupoTopeBox and the two quota maps below hold each group's input boxes and are passed
        /// to GuardarTopesEscritos on save.
        /// </summary>
        private readonly Dictionary<string, TextBox> grupoTopeBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBlock> grupoVivoTxt = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBlock> grupoEstadoTxt = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBox> grupoCupoMicBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBox> grupoCupoMinBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        // ── Centinela
        private StackPanel centinelaCaja;
        private Border centinelaBorder;
        private int ticksCentinelaUi;

        /// <summary>
        /// The brushes are static, so every window instance shares them.
        /// </summary>
        private static readonly SolidColorBrush BgWindow = new SolidColorBrush(Color.FromRgb(0x0F, 0x14, 0x1B));
        private static readonly SolidColorBrush BgGrid = new SolidColorBrush(Color.FromRgb(0x13, 0x1A, 0x23));
        private static readonly SolidColorBrush GridLine = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x48));
        private static readonly SolidColorBrush TextMain = new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF3));
        private static readonly SolidColorBrush TextMuted = new SolidColorBrush(Color.FromRgb(0x8B, 0x98, 0xA5));
        private static readonly SolidColorBrush Gold = new SolidColorBrush(Color.FromRgb(0xE8, 0xC3, 0x6A));
        private static readonly FontFamily UiFont = new FontFamily("Segoe UI");

        public BotsReplicatorConfigWindow(ElbenoReplicatorBots addon)
        {
            this.addon = addon;
            Title = "🤖 ELBENO GUARDIAN — Bots";
            Width = 900;
            Height = 860;
            MinWidth = 300;
            MinHeight = 300;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BgWindow;
            Foreground = TextMain;
            FontFamily = UiFont;
            FontSize = 12.5;

            // Los ajustes de grupo se cargan antes de BuildUi: el panel de grupos los lee al pintarse.
            ReplicatorConfigWindow.CargarAjustesGrupo(ajustesGrupo, addon.Config);
            // BuildUi must run before ReloadAccounts, because ReloadAccounts fills the rows the
            // grid binds to and calls RefrescarGrupos on the group panel that BuildUi creates.
            BuildUi();
            ReloadAccounts();
            // Events are bound last, so engine log lines arrive only once logBox exists.
            BindLog();

            // Autorrefresco cada segundo: P&L de las filas, estado de los grupos y Centinela.
            statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick refreshes P&L first, so the group state shown next uses this second's
            // figures.
            statsTimer.Tick += delegate
            {
                UpdateStats();
                ActualizarGruposVivo();
                RefrescarCentinelaUi();
            };
            statsTimer.Start();
            // The first fill runs immediately instead of waiting one second for the first tick.
            UpdateStats();

            // Al cerrar: fuera del log del motor y para el temporizador de la ventana.
            Closed += delegate
            {
                UnbindLog();
                if (statsTimer != null) statsTimer.Stop();
            };
        }

        private void BuildUi()
        {
            // Falls back to default settings when the engine has no config yet.
            ReplicatorConfig cfg = addon.Config ?? ReplicatorConfig.Default();
            var raiz = new StackPanel { Margin = new Thickness(12) };

            // ── Cabecera: titulo + PANICO general
            var cab = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
            panicBtn = new Button { Width = 110, Height = 46, Margin = new Thickness(10, 0, 0, 0) };
            ReplicatorConfigWindow.EstiloBoton(panicBtn, Color.FromRgb(0xE0, 0x52, 0x4D), Color.FromRgb(0x8E, 0x21, 0x1D));
            // La etiqueta manda: TERMINAR GUARDIA mientras la guardia de un panico total sigue
            // activa; si no, PANICO.
            panicBtn.Click += delegate
            {
                // The button reads the same condition as RefrescarPanicBtn, so its action always
                // matches the label.
                if (addon.IsGuardiaActiva && !addon.IsPanicoDeGrupo)
                    addon.TerminarGuardia("boton TERMINAR GUARDIA");
                else
                {
                    LogLocal("🛑 PANICO pulsado");
                    addon.Panico();
                }
                // Relabels immediately instead of waiting for the engine's state notice.
                RefrescarPanicBtn();
            };
            DockPanel.SetDock(panicBtn, Dock.Right);
            cab.Children.Add(panicBtn);
            cab.Children.Add(new TextBlock
            {
                Text = "🤖 ELBENO GUARDIAN — " + JBTexts.TG("Replicador de bots"), FontSize = 20, FontWeight = FontWeights.Bold,
                Foreground = Gold, VerticalAlignment = VerticalAlignment.Center
            });
            raiz.Children.Add(cab);
            // Sets the initial label, which depends on whether a guard is already active.
            RefrescarPanicBtn();

            // ── Ajustes
            raiz.Children.Add(Titulo("⚙ " + JBTexts.TG("Ajustes")));
            var ajustes = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            enabledCheck = new CheckBox
            {
                Content = JBTexts.TG("Replicacion activa"), IsChecked = cfg.Enabled, Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 16, 4)
            };
            // Seeds the baseline that EnabledCambiado compares against, so the first state notice
            // does not overwrite the checkbox.
            enabledMotor = cfg.Enabled;
            ajustes.Children.Add(enabledCheck);
            // A cap of 0 or less is shown empty, and "0.##" trims trailing zeros: 250.5 shows
            // "250.5" and 100 shows "100".
            topeBox = Caja(cfg.MaxPerdidaCuenta > 0 ? cfg.MaxPerdidaCuenta.ToString("0.##", CultureInfo.InvariantCulture) : "", 70);
            topeBox.ToolTip = JBTexts.TG("Perdida maxima del dia por cuenta, en $. Vacio o 0 = sin tope.");
            ajustes.Children.Add(Rotulado(JBTexts.TG("Tope $/cuenta"), topeBox));
            minisCheck = new CheckBox
            {
                Content = JBTexts.TG("Minis"), IsChecked = cfg.UsarMinis, Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 10, 4)
            };
            microsCheck = new CheckBox
            {
                Content = JBTexts.TG("Micros"), IsChecked = cfg.UsarMicros, Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 16, 4)
            };
            ajustes.Children.Add(minisCheck);
            ajustes.Children.Add(microsCheck);
            topeMinisBox = Caja(cfg.TopeMinis.ToString(CultureInfo.InvariantCulture), 44);
            topeMicrosBox = Caja(cfg.TopeMicros.ToString(CultureInfo.InvariantCulture), 44);
            topeMinisBox.ToolTip = topeMicrosBox.ToolTip = JBTexts.TG("Cupo de contratos por cuenta y dia (minis / micros). 0 = sin cupo.");
            ajustes.Children.Add(Rotulado(JBTexts.TG("Cupo minis"), topeMinisBox));
            ajustes.Children.Add(Rotulado(JBTexts.TG("Cupo micros"), topeMicrosBox));
            // The license is shown masked and read back through Password on save.
            licenciaBox = new PasswordBox
            {
                Width = 170, Password = cfg.Licencia ?? "", Background = BgGrid, Foreground = TextMain,
                BorderBrush = GridLine, VerticalAlignment = VerticalAlignment.Center
            };
            ajustes.Children.Add(Rotulado(JBTexts.TG("Licencia"), licenciaBox));
            // estrategiasGeneral is still null at this point, so the summary counts the engine's
            // own strategies.
            estrategiasBtn = new Button
            {
                Content = EstrResumenGeneral(), FontSize = 12, Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 4, 16, 4),
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1E, 0x30)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEC, 0xF4)),
                BorderBrush = GridLine, VerticalAlignment = VerticalAlignment.Center
            };
            estrategiasBtn.ToolTip = JBTexts.TG("Aduana general: que estrategias (bots) se replican (ON/OFF). Una estrategia nueva entra en OFF.");
            estrategiasBtn.Click += (s2, e2) => EstrGeneral_Click();
            ajustes.Children.Add(estrategiasBtn);
            raiz.Children.Add(ajustes);

            // ── Cuentas
            raiz.Children.Add(Titulo("💼 " + JBTexts.TG("Cuentas")));
            grid = new DataGrid
            {
                ItemsSource = rows, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column, Background = BgGrid, RowBackground = BgGrid,
                Foreground = TextMain, BorderBrush = GridLine, HorizontalGridLinesBrush = GridLine,
                VerticalGridLinesBrush = GridLine, MaxHeight = 300, Margin = new Thickness(0, 0, 0, 8)
            };
            // Account names are read-only, because rows are keyed by name in botsEsclava and in
            // the saved config.
            grid.Columns.Add(new DataGridTextColumn { Header = JBTexts.TG("Cuenta"), Binding = new Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // PropertyChanged updates push each tick to the row at once, so Row_PropertyChanged
            // fires without waiting for the cell to commit.
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Master", Binding = new Binding("IsMaster") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = JBTexts.TG("Esclava"), Binding = new Binding("IsSlave") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            // Invariant culture means the ratio is typed with a dot, as in 1.5, whatever the
            // system locale.
            grid.Columns.Add(new DataGridTextColumn { Header = "Ratio", Binding = new Binding("Ratio") { ConverterCulture = CultureInfo.InvariantCulture }, Width = 60 });
            grid.Columns.Add(new DataGridTextColumn { Header = JBTexts.TG("Grupo"), Binding = new Binding("Grupo"), Width = 150 });
            // Bots que copia la esclava: boton con menu (como la aduana de grupo).
            var fab = new FrameworkElementFactory(typeof(Button));
            fab.SetValue(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
            fab.SetValue(Control.FontSizeProperty, 11.5);
            // The content is set on Loaded, when each cell's button already has its row as
            // DataContext.
            fab.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s2, e2) =>
            {
                var b = (Button)s2;
                var r = b.DataContext as AccountRow;
                if (r != null) b.Content = ResumenBots(r);
            }));
            // The clicked button is passed along so the menu can anchor to it and rewrite its
            // summary.
            fab.AddHandler(Button.ClickEvent, new RoutedEventHandler((s2, e2) => BotsEsclava_Click((Button)s2)));
            grid.Columns.Add(new DataGridTemplateColumn { Header = JBTexts.TG("Bots que copia"), CellTemplate = new DataTemplate { VisualTree = fab }, Width = 180 });
            raiz.Children.Add(grid);

            var btnGuardar = new Button
            {
                Content = JBTexts.TG("💾 GUARDAR Y APLICAR"), FontSize = 14, Padding = new Thickness(16, 6, 16, 6),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10)
            };
            ReplicatorConfigWindow.EstiloBoton(btnGuardar, Color.FromRgb(0x2E, 0xB8, 0x6B), Color.FromRgb(0x1C, 0x7A, 0x42));
            btnGuardar.Click += SaveAndApply_Click;
            raiz.Children.Add(btnGuardar);

            // ── Centinela + grupos
            centinelaCaja = new StackPanel();
            // The border starts collapsed, so nothing is shown until the status content is filled.
            centinelaBorder = new Border
            {
                Child = centinelaCaja, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8),
                Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x14, 0x20)), BorderBrush = GridLine,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Visibility = Visibility.Collapsed
            };
            raiz.Children.Add(Titulo("👥 " + JBTexts.TG("Grupos")));
            raiz.Children.Add(centinelaBorder);
            gruposPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            raiz.Children.Add(gruposPanel);

            // ── Log
            raiz.Children.Add(Titulo("📜 LOG"));
            logBox = new TextBox
            {
                IsReadOnly = true, Height = 200, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5, Background = BgGrid, Foreground = TextMain, BorderBrush = GridLine
            };
            raiz.Children.Add(logBox);

            // Everything is wrapped in a ScrollViewer, so the full layout stays reachable at the
            // 300-pixel minimum size.
            Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private TextBlock Titulo(string t)
        {
            return new TextBlock { Text = t, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = TextMain, Margin = new Thickness(0, 6, 0, 6) };
        }

        /// <summary>
        /// Builds a centred text box in the window's dark style at the given width.
        /// </summary>
        private TextBox Caja(string texto, double ancho)
        {
            return new TextBox
            {
                Width = ancho, Text = texto, Background = BgGrid, Foreground = TextMain, CaretBrush = TextMain,
                BorderBrush = GridLine, VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Places a "label:" text before the control in a horizontal block, so each setting wraps
        /// as one unit in the WrapPanel.
        /// </summary>
        private StackPanel Rotulado(string rotulo, UIElement control)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 16, 4) };
            sp.Children.Add(new TextBlock { Text = rotulo + ":", Foreground = TextMain, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            sp.Children.Add(control);
            return sp;
        }
    }
}
