/*
 * Builds and drives the guard window that sits over the trading platform. The constructor pins the
 * window to the left of the work area and keeps it on top. It then loads per-group settings,
 * builds the UI, fills the account rows and hooks up the log. After that, a one-second
 * DispatcherTimer keeps figures, the loss-limit bar, the heartbeat check and the group panels
 * current. Helpers in this part build collapsible sections and cell styles, and colour the panic
 * button, the status pill and the replication toggle from the addon's state flags, which they only
 * read.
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
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Shapes;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Elbeno Guardian Manual — la ventana del asiento del conductor.
    ///
    /// El lenguaje visual es el mismo que usa el Replicator
    /// (fondo oscuro, tarjetas, tabla con colores, log en monoespaciada).
    /// </summary>
    public partial class ReplicatorConfigWindow : Window
    {
        /// <summary>
        /// Account rows shown in the table; ActualizarTope reads each row's Name and PnlTotal from
        /// it, and ActualizarPill uses its Count as the number of protected accounts.
        /// </summary>
        private readonly ObservableCollection<AccountRow> rows = new ObservableCollection<AccountRow>();

        // Fórmula del PNL, editable igual que en el Replicator.
        private readonly bool[] usarMinis = { true };
        /// <summary>
        /// Like usarMinis, a one-element array, so any code holding the same array reference reads
        /// and writes one shared flag.
        /// </summary>
        private readonly bool[] usarMicros = { true };

        // Consola de log en la ventana (visión en vivo de lo que ocurre).
        private readonly Queue<string> logLines = new Queue<string>();

        // Selector de grupos: ajustes de pánico por grupo (tope $, cupo micros/minis).
        private readonly Dictionary<string, GrupoCfg> ajustesGrupo = new Dictionary<string, GrupoCfg>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-group editors, keyed by group name; the OrdinalIgnoreCase comparer makes "A" and "a"
        /// the same group, so lookups must not rely on letter case.
        /// </summary>
        private readonly Dictionary<string, TextBox> grupoTopeBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBox> grupoCupoMicBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBox> grupoCupoMinBox = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        // Selector de grupos: mini-live en vivo y estado por grupo.
        private readonly Dictionary<string, TextBlock> grupoVivoTxt = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Status labels per group, keyed the same case-insensitive way as the other group
        /// dictionaries.
        /// </summary>
        private readonly Dictionary<string, TextBlock> grupoEstadoTxt = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Setup runs in this order: group settings, then UI, then accounts, then log; the timer
        /// starts only after the controls exist, because its handlers touch them.
        /// </summary>
        public ReplicatorConfigWindow(ElbenoReplicator addon)
        {
            this.addon = addon;
            Title = "🛡\uFE0F ELBENO GUARDIAN — Manual · " + MI_VERSION;

            // Ocupa la mitad izquierda del área de trabajo, siempre encima.
            Rect area = SystemParameters.WorkArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = area.Left;
            Top = area.Top;
            Height = area.Height;
            // Width is at least 720 px, otherwise 52% of the work area: 1920 wide gives 998.4,
            // while 1280 gives 665.6 and so falls back to 720.
            Width = Math.Max(720, area.Width * 0.52);
            MinWidth = 300;
            MinHeight = 300;
            ResizeMode = ResizeMode.CanResize;
            Topmost = true;
            Deactivated += delegate
            {
                // Turning Topmost off and on again when focus leaves pushes the window back above
                // others; any exception is ignored so losing focus never fails.
                try { Topmost = false; Topmost = true; } catch { }
            };

            Background = BgWindow;
            Foreground = TextMain;
            FontFamily = UiFont;
            FontSize = 12.5;

            CargarAjustesGrupo();
            BuildUi();
            ReloadAccounts();
            BindLog();

            // Autorrefresco cada segundo: precios, tope, latido y grupos.
            statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer ticks on the UI thread, so these calls may touch controls directly;
            // they run one after another each second, and each one catches its own errors or
            // returns early while controls are missing.
            statsTimer.Tick += delegate
            {
                UpdateStats();
                ActualizarTope();
                ChequearVivo();
                ActualizarGruposVivo();
                RefrescarCentinelaUi();
            };
            statsTimer.Start();
            // One immediate refresh so the first figures appear without waiting a full second.
            UpdateStats();
            ComprobarActualizacion();
        }

        #region Sección (tarjeta colapsable)

        // Una sección con título, flecha y contenido plegable.
        private Border Seccion(string titulo, UIElement contenido, bool abierta)
        {
            var flecha = new TextBlock { Text = abierta ? "▾" : "▸", FontSize = 15,
                Foreground = Accent, Margin = new Thickness(4, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };

            // Separa el ícono (primera palabra) del texto. Si no hay espacio,
            // todo el título va como texto.
            string ico = "";
            // Splitting title "🛡 Cuentas" gives ico "🛡" and txt "Cuentas"; a leading space makes
            // sp 0, so nothing is split and the whole title stays text with an empty icon.
            string txt = titulo;
            int sp = titulo.IndexOf(' ');
            if (sp > 0) { ico = titulo.Substring(0, sp); txt = titulo.Substring(sp + 1); }
            var icoHost = new Border { Child = IconoSeccion(ico),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            var tit = new TextBlock { Text = txt, FontSize = 16, FontWeight = FontWeights.Bold,
                Foreground = TextMain, VerticalAlignment = VerticalAlignment.Center };

            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(flecha);
            head.Children.Add(icoHost);
            head.Children.Add(tit);

            var cab = new Border { Child = head, Padding = new Thickness(12, 8, 12, 8),
                Background = Brushes.Transparent, Cursor = Cursors.Hand };

            // Only the content border is collapsed, so the header stays clickable while the
            // section is folded.
            var cont = new Border { Child = contenido,
                Visibility = abierta ? Visibility.Visible : Visibility.Collapsed,
                Padding = new Thickness(4, 0, 4, 8) };

            // One hover brush per section, shared by its enter and leave handlers.
            var hover = new SolidColorBrush(Color.FromRgb(0x0E, 0x14, 0x20));
            cab.MouseEnter += delegate { cab.Background = hover; };
            cab.MouseLeave += delegate { cab.Background = Brushes.Transparent; };
            cab.MouseLeftButtonUp += delegate
            {
                // Each click flips visibility and the arrow together, so they never disagree.
                bool v = cont.Visibility != Visibility.Visible;
                cont.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                flecha.Text = v ? "▾" : "▸";
            };
            // Deja que otros paneles plieguen o abran la última sección construida.
            ultimoPlegar = delegate(bool abrir)
            {
                // Every Seccion call replaces ultimoPlegar, so this delegate controls this section
                // only until the next one is built; callers must take it right after building.
                cont.Visibility = abrir ? Visibility.Visible : Visibility.Collapsed;
                flecha.Text = abrir ? "▾" : "▸";
            };

            // Header docks to the top and LastChildFill gives the content all the remaining space.
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(cab, Dock.Top);
            dock.Children.Add(cab);
            dock.Children.Add(cont);

            // A top-only border draws one separator line between stacked sections.
            return new Border {
                BorderBrush = GridLine,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(0, 2, 0, 0),
                Child = dock };
        }

        #endregion

        #region Pánico, tope y latido

        // El botón rojo de pánico pasa a ámbar (TERMINAR GUARDIA) mientras la guardia
        // está activa, salvo en un pánico de grupo.
        private void RefrescarPanicBtn()
        {
            // Returns early when called before BuildUi has created the button.
            if (panicBtn == null)
                return;
            // A group panic keeps the red PÁNICO face even with the guard active, so the button
            // only turns amber for a full-account guard.
            if (addon.IsGuardiaActiva && !addon.IsPanicoDeGrupo)
            {
                panicBtn.Content = new TextBlock { Text = JRTexts.T("🟠 TERMINAR\nGUARDIA"), TextAlignment = TextAlignment.Center,
                    FontSize = 10.5, FontWeight = FontWeights.ExtraBold };
                panicBtn.Background = new SolidColorBrush(Color.FromRgb(0xB5, 0x6A, 0x10));
            }
            else
            {
                panicBtn.Content = new TextBlock { Text = JRTexts.T("🛑\nPÁNICO"), TextAlignment = TextAlignment.Center,
                    FontSize = 12.5, FontWeight = FontWeights.ExtraBold };
                panicBtn.Background = new SolidColorBrush(Color.FromRgb(0x8B, 0x1A, 0x1A));
            }
            // The pill is refreshed every time the button is, so the two always show the same
            // state.
            ActualizarPill();
        }

        /// <summary>
        /// Fills the daily loss bar from the worst account P&amp;L, relative to the general limit
        /// or, with groups, to the limit of the group closest to it.
        /// </summary>
        private void ActualizarTope()
        {
            try
            {
                // Returns quietly until the bar controls exist.
                if (topeFill == null || topeTrack == null)
                    return;
                // El marcador sigue al grupo con la cuenta más herida; con su tope
                // propio si lo tiene.
                double tope = addon.Config != null ? addon.Config.MaxPerdidaCuenta : 0.0;
                string grupoPeor = null;
                double pnlPeor = 0.0, pct = 0.0;
                if (JRGrupos.HayGrupos(addon.Config))
                {
                    // peorPct starts at -1 so the first group with a usable limit wins even at 0%
                    // used.
                    double peorPct = -1, topeGeneral = tope;
                    foreach (JRGrupoEf g in JRGrupos.Efectivos(addon.Config))
                    {
                        // A group's own limit overrides the general one; groups left with no
                        // positive limit are skipped.
                        double t = g.MaxPerdidaCuenta > 0 ? g.MaxPerdidaCuenta : topeGeneral;
                        if (t <= 0) continue;
                        var mias = new HashSet<string>(g.Cuentas());
                        // peor starts at 0, so accounts in profit never move it; only losses
                        // count.
                        double peor = 0.0;
                        foreach (AccountRow r in rows)
                            if (mias.Contains(r.Name) && r.PnlTotal < peor) peor = r.PnlTotal;
                        // Example: limit 1000 and worst P&L -250 give p = 0.25; -1500 is capped at
                        // 1.0.
                        double p = Math.Min(1.0, Math.Max(0.0, -peor) / t);
                        // Strict > keeps the earlier group on a tie.
                        if (p > peorPct) { peorPct = p; grupoPeor = g.Nombre; pnlPeor = peor; pct = p; tope = t; }
                    }
                    // No group had a positive limit, so the bar shows the limit as off.
                    if (grupoPeor == null)
                    {
                        topeTxt.Text = JRTexts.T("Tope de pérdida diario: apagado");
                        topeFill.Width = 0;
                        return;
                    }
                }
                else
                {
                    if (tope <= 0)
                    {
                        topeTxt.Text = JRTexts.T("Tope de pérdida diario: apagado");
                        topeFill.Width = 0;
                        return;
                    }
                    // Solo cuentan la maestra y sus esclavas, las que vigila el tope.
                    var vigiladas = new HashSet<string>(JRGrupos.Efectivos(addon.Config).SelectMany(g => g.Cuentas()));
                    // Without groups, the watched set is every account in any effective group, and
                    // the worst loss among them is taken.
                    foreach (AccountRow r in rows)
                        if (vigiladas.Contains(r.Name) && r.PnlTotal < pnlPeor) pnlPeor = r.PnlTotal;
                    pct = Math.Min(1.0, Math.Max(0.0, -pnlPeor) / tope);
                }
                // Bar width scales with pct: a 302 px track at pct 0.5 gives (302 - 2) * 0.5 = 150
                // px.
                topeFill.Width = Math.Max(0, (topeTrack.ActualWidth - 2) * pct);
                // At 80% or more of the limit the bar switches from the gradient to a solid
                // colour.
                if (pct >= 0.8)
                    topeFill.Background = new SolidColorBrush(Color.FromRgb(0xD9, 0x53, 0x4F));
                else
                {
                    var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                    g.GradientStops.Add(new GradientStop(Color.FromRgb(0x38, 0xBD, 0xF8), 0.0));
                    g.GradientStops.Add(new GradientStop(Color.FromRgb(0xE8, 0xC3, 0x6A), 1.0));
                    topeFill.Background = g;
                }
                // The group variant adds the group name as {3}; amounts print with no decimals and
                // the loss as a positive number after the minus sign.
                topeTxt.Text = grupoPeor == null
                    ? string.Format(JRTexts.T("Tope de pérdida diario: -{0:0} $ de -{1:0} $ · {2:0}%"),
                        Math.Max(0, -pnlPeor), tope, pct * 100)
                    : string.Format(JRTexts.TG("Tope de pérdida diario · {3}: -{0:0} $ de -{1:0} $ · {2:0}%"),
                        Math.Max(0, -pnlPeor), tope, pct * 100, grupoPeor);
            }
            catch {}
        }

        // Cada 5 ticks comprueba que el Replicator sigue latiendo; si el fichero de
        // generación ya no es el suyo, muestra el aviso a pantalla completa.
        private void ChequearVivo()
        {
            try
            {
                // Once the overlay is visible, checking stops; before the UI is built nothing is
                // checked.
                if (overlayMuerto == null || overlayMuerto.Visibility == Visibility.Visible)
                    return;
                // With the one-second timer, the modulo means a file read about every five
                // seconds, not every tick.
                ticksVivo++;
                if (ticksVivo % 5 != 0)
                    return;
                // Any value other than this addon's GenId shows the overlay, including a read that
                // returns a different or missing value.
                if (addon.LeerGenFichero() != addon.GenId)
                    overlayMuerto.Visibility = Visibility.Visible;
            }
            catch {}
        }

        #endregion

        #region Pill de estado

        // La pill de la cabecera refleja el estado real del escudo.
        private void ActualizarPill()
        {
            // Returns until the pill controls exist.
            if (escudo == null) return;

            string ico, estado, sub;
            Color top, bot, brd;

            // States are tested in priority order: expired, guard active, enabled and wired,
            // enabled only, limit set, stopped; the first match sets icon, texts and the three
            // colours.
            if (addon.IsCaducado)
            {
                ico = "⛔"; estado = JRTexts.T("VERSIÓN CADUCADA"); sub = "";
                top = Color.FromRgb(0x55, 0x10, 0x15); bot = Color.FromRgb(0x2A, 0x0A, 0x0C); brd = Color.FromRgb(0xD9, 0x53, 0x4F);
            }
            else if (addon.IsGuardiaActiva)
            {
                // Pánico ejecutado: todo plano y la guardia sigue activa.
                ico = "🟠"; estado = JRTexts.T("PÁNICO EJECUTADO"); sub = JRTexts.T("todo plano · guardia activa");
                top = Color.FromRgb(0xB5, 0x6A, 0x10); bot = Color.FromRgb(0x6E, 0x40, 0x08); brd = Color.FromRgb(0xE8, 0xC3, 0x6A);
                // Group panic keeps the amber colours but replaces the texts with the closed group
                // names.
                if (addon.IsPanicoDeGrupo)
                {
                    // Pánico de GRUPO: el pill nombra los grupos cerrados y deja claro
                    // que el resto de la replicación sigue.
                    estado = JRTexts.TG("PÁNICO DE GRUPO");
                    sub = addon.PanicoGruposTexto + " · " + JRTexts.TG("guardia activa · el resto sigue");
                }
            }
            else if (addon.Config != null && addon.Config.Enabled && addon.IsWired)
            {
                ico = "🛡\uFE0F"; estado = JRTexts.T("ESCUDO ACTIVO");
                // With five rows, two active groups and pending families this reads "5 cuentas
                // protegidas · 2 grupos · ⏳ …".
                sub = rows.Count + " " + JRTexts.T("cuentas protegidas")
                    + (JRGrupos.HayGrupos(addon.Config)
                        ? " · " + addon.Config.Grupos.Count(g => g != null && g.Activo) + " " + JRTexts.TG("grupos")
                        : "")
                    + (addon.FamiliasPendientesTexto.Length > 0
                        ? " · ⏳ " + JRTexts.TG("familias sin enganchar: mira Grupos") : "");
                top = Color.FromRgb(0x1E, 0x7D, 0x46); bot = Color.FromRgb(0x14, 0x53, 0x2E); brd = Color.FromRgb(0x2E, 0xB8, 0x6B);
            }
            else if (addon.Config != null && addon.Config.Enabled)
            {
                ico = "⚠\uFE0F"; estado = JRTexts.T("EN GUARDIA"); sub = JRTexts.T("sin enganchar — mira el LOG");
                top = Color.FromRgb(0x8A, 0x6A, 0x25); bot = Color.FromRgb(0x5A, 0x44, 0x16); brd = Color.FromRgb(0xE8, 0xC3, 0x6A);
            }
            else if (addon.Config != null && addon.Config.MaxPerdidaCuenta > 0)
            {
                ico = "👁\uFE0F"; estado = JRTexts.T("VIGILANDO"); sub = JRTexts.T("sin replicar — el tope sigue activo");
                top = Color.FromRgb(0x2A, 0x4A, 0x6E); bot = Color.FromRgb(0x1A, 0x2E, 0x45); brd = Color.FromRgb(0x38, 0xBD, 0xF8);
            }
            else
            {
                ico = "💤"; estado = JRTexts.T("PARADO"); sub = JRTexts.T("activa la replicación");
                top = Color.FromRgb(0x3A, 0x42, 0x58); bot = Color.FromRgb(0x23, 0x2A, 0x3C); brd = Color.FromRgb(0x8B, 0x94, 0xA8);
            }

            // Radial gradient from the state's top colour to its bottom colour, with the centre
            // set slightly above the middle.
            var bgB = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.35),
                Center = new Point(0.5, 0.4), RadiusX = 0.8, RadiusY = 0.8 };
            bgB.GradientStops.Add(new GradientStop(top, 0.0));
            bgB.GradientStops.Add(new GradientStop(bot, 1.0));
            escudo.Background = bgB;
            escudo.BorderBrush = new SolidColorBrush(brd);

            // La sombra toma el color del borde del estado.
            var sh = escudo.Effect as System.Windows.Media.Effects.DropShadowEffect;
            // Only recolours when the pill's effect is a DropShadowEffect; a failure to set it is
            // ignored.
            if (sh != null)
            {
                try { sh.Color = brd; } catch { }
            }

            // The bottom strip text is rebuilt with the current time, so it changes each time the
            // pill is refreshed.
            escudoIco.Text = ico; escudoEstado.Text = estado; escudoSub.Text = sub;
            // La barra inferior repite la misma señal con la hora.
            if (cintaText != null)
                cintaText.Text = "🛡\uFE0F " + estado + (sub.Length > 0 ? " · " + sub : "")
                                 + " · " + DateTime.Now.ToString("HH:mm:ss") + "  📱 Telegram";
        }

        #endregion

        #region Estilos de celda y conmutador

        // Celda que pinta el P&L con su color.
        private static Style PnlCellStyle(string prop)
        {
            // Foreground binds to the named property through PnlConv, so each row's colour follows
            // its own value.
            return new Style(typeof(TextBlock))
            {
                Setters = {
                    new Setter(TextBlock.ForegroundProperty, new Binding(prop) { Converter = PnlConv }),
                    new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold)
                }
            };
        }

        // Celda centrada.
        private static Style CenteredCellStyle()
        {
            return new Style(typeof(TextBlock))
            {
                Setters = {
                    new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center)
                }
            };
        }

        // El conmutador iOS de la cabecera refleja replEnabled: lo que rige al GUARDAR, o el
        // Enabled del motor cuando este cambia (EnabledCambiado, en AddonStateChanged).
        private void UpdateReplToggle()
        {
            // Returns until the toggle exists; the brush is rebuilt on each call.
            if (replToggle == null) return;
            var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // The face follows replEnabled, the window's pending value, which takes effect when
            // saved.
            if (replEnabled)
            {
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0x46, 0xD6, 0x82), 0.0));
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0x24, 0x93, 0x52), 0.55));
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0x1A, 0x78, 0x42), 1.0));
                replToggle.Background = b;
                replToggle.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8B, 0xF3, 0xB4));
                replToggleText.Text = JRTexts.T("● REPLICACIÓN ACTIVA");
                replToggleText.Foreground = Brushes.White;
            }
            else
            {
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0xF0, 0x6A, 0x54), 0.0));
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0xC8, 0x33, 0x24), 0.55));
                b.GradientStops.Add(new GradientStop(Color.FromRgb(0x9E, 0x24, 0x18), 1.0));
                replToggle.Background = b;
                replToggle.BorderBrush = new SolidColorBrush(Color.FromRgb(0xF6, 0x9E, 0x90));
                replToggleText.Text = JRTexts.T("■ REPLICACIÓN PARADA");
                replToggleText.Foreground = Brushes.White;
            }
        }

        // ¿Cambio el Enabled de la config del motor (un PANICO lo apaga: boton, tope o remoto)?
        // Entonces la ventana toma el nuevo valor; si no, el GUARDAR siguiente lo reencenderia.
        // El de Bots lo usa con su propia marca.
        internal static bool EnabledCambiado(ReplicatorConfig c, ref bool enabledMotor)
        {
            // Returns true only on a real change and updates the caller's copy: motor flag true
            // with config Enabled false gives enabledMotor = false and true once; the same call
            // again returns false. A null config never counts as a change.
            if (c == null || c.Enabled == enabledMotor) return false;
            enabledMotor = c.Enabled;
            return true;
        }

        #endregion

        #region Artwork de marca

        // Palabra dibujada como geometría: relleno y contorno rubí.
        private static Path OutlinedWord(string text, double size, Brush fill)
        {
            // Text is turned into geometry so it can have both a fill and an outline, which plain
            // text cannot draw.
            var typeface = new Typeface(UiFont, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // The black brush only formats the text; the Path draws its own fill and stroke.
            var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, size, Brushes.Black);
            // Stroke grows with size but not below 1.2: size 24 gives 0.84, so 1.2; size 48 gives
            // 1.68.
            Geometry geo = ft.BuildGeometry(new Point(0, 0));
            return new Path {
                Data = geo,
                Fill = fill,
                Stroke = Ruby,
                StrokeThickness = Math.Max(1.2, size * 0.035),
                HorizontalAlignment = HorizontalAlignment.Center };
        }

        #endregion
    }
}
