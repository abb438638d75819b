/*
 * Builds a per-account history chart window, plus helpers that turn the account rows into
 * master/slave groups with per-group settings. AbrirGrafica snapshots the row's live history and
 * the stored history. A redraw closure then rebuilds the KPI tiles and the canvas chart whenever
 * the view toggles or a size changes, and an export button copies the stored CSV to the desktop.
 * The group helpers share one settings dictionary: loaders fill it from the config, AjustesDe
 * creates defaults on demand, GuardarTopesEscritos writes typed limits into it, and
 * GruposDesdeFilas validates rows into groups, reporting only the first problem found. Group
 * refreshes are coalesced through a pending flag and a dispatcher callback.
 */
#region Using declarations
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ReplicatorConfigWindow : Window
    {
        /// <summary>
        /// Opens a non-modal, topmost window for one account row, with a session/lifetime toggle,
        /// KPI tiles, a line chart and an export button; all state lives in locals captured by the
        /// closures below.
        /// </summary>
        private void AbrirGrafica(AccountRow fila)
        {
            // Copies the live history once, so the session view shows what existed when the window
            // opened; later additions to fila.Historial do not appear.
            List<KeyValuePair<DateTime, double>> vivo = new List<KeyValuePair<DateTime, double>>(fila.Historial);
            // Stored points are read once here and read again each time the lifetime button is
            // clicked.
            List<JRHistorial.Punto> disco = JRHistorial.Leer(fila.Name);

            Window hist = new Window
            {
                Title = "📈 " + fila.Name + " — " + JRTexts.T("Historial de la cuenta"),
                Width = 940, Height = 620,
                Background = BgWindow, Foreground = TextMain, Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FontFamily = UiFont
            };

            DockPanel raiz = new DockPanel { Margin = new Thickness(14) };
            hist.Content = raiz;

            DockPanel cabecera = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(cabecera, Dock.Top);
            cabecera.Children.Add(new TextBlock { Text = fila.Name, Foreground = TextMain, FontSize = 21, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            raiz.Children.Add(cabecera);

            // Selects which series pintar draws; the closures capture it and the toggle buttons
            // flip it.
            bool verVida = disco.Count >= 2;

            StackPanel barra = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(barra, Dock.Top);
            Button btnSesion = new Button { Content = JRTexts.T("Esta sesión"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), FontSize = 13 };
            Button btnVida = new Button { Content = JRTexts.T("Toda su vida"), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), FontSize = 13 };
            EstiloBoton(btnSesion, Color.FromRgb(36, 46, 68), Color.FromRgb(22, 30, 48));
            EstiloBoton(btnVida, Color.FromRgb(36, 46, 68), Color.FromRgb(22, 30, 48));
            barra.Children.Add(btnSesion);
            barra.Children.Add(btnVida);
            Button btnExportar = new Button { Content = "⬇ " + JRTexts.T("Descargar historial"), Padding = new Thickness(12, 5, 12, 5), FontSize = 13 };
            EstiloBoton(btnExportar, Color.FromRgb(107, 63, 160), Color.FromRgb(192, 92, 255));
            barra.Children.Add(btnExportar);
            raiz.Children.Add(barra);

            // Four columns with eight tiles added gives two rows.
            UniformGrid kpis = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(kpis, Dock.Top);
            raiz.Children.Add(kpis);

            Canvas lienzo = new Canvas();
            // Added last to a DockPanel whose LastChildFill defaults to true, so the border takes
            // the remaining space; the canvas's ActualWidth and ActualHeight then size the chart.
            Border marco = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(14, 20, 32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 47, 92)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10), Child = lienzo
            };
            raiz.Children.Add(marco);

            // Appends one bordered tile; the grid places tiles in call order, left to right.
            Action<string, string, Brush> ponKpi = delegate(string rot, string val, Brush col)
            {
                StackPanel c = new StackPanel { Margin = new Thickness(4, 0, 4, 0) };
                c.Children.Add(new TextBlock { Text = rot, Foreground = TextMuted, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center });
                c.Children.Add(new TextBlock { Text = val, Foreground = col, FontSize = 19, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
                kpis.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(14, 20, 32)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(58, 47, 92)),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(3), Padding = new Thickness(6, 8, 6, 8), Child = c
                });
            };

            // Zero counts as positive and is drawn green.
            Func<double, Brush> colorPnl = delegate(double v) { return new SolidColorBrush(v >= 0 ? Color.FromRgb(46, 184, 107) : Color.FromRgb(229, 83, 61)); };

            // Rebuilds the KPI tiles and every canvas child from scratch, so calling it repeatedly
            // never stacks drawings.
            Action pintar = delegate()
            {
                List<KeyValuePair<DateTime, double>> datos = new List<KeyValuePair<DateTime, double>>();
                // Lifetime view converts stored points using their Total; session view reuses the
                // snapshot list as is, without modifying it.
                if (verVida)
                    foreach (JRHistorial.Punto pt in disco) datos.Add(new KeyValuePair<DateTime, double>(pt.T, pt.Total));
                else
                    datos = vivo;

                // KPIs sobre lo que se está viendo
                kpis.Children.Clear();
                // With no data no tiles are shown at all, not even the account balance.
                if (datos.Count > 0)
                {
                    // ahora is the last value, mejor and peor are the extremes, and enContra is
                    // the largest drop from a running peak. For 100, 150, 90, 120 the peak reaches
                    // 150 and the drop is 60.
                    double ahora = datos[datos.Count - 1].Value, mejor = double.MinValue, peor = double.MaxValue, enContra = 0, picoP = double.MinValue;
                    foreach (KeyValuePair<DateTime, double> p in datos)
                    {
                        double v = p.Value;
                        if (v > mejor) mejor = v;
                        if (v < peor) peor = v;
                        // picoP tracks the peak seen so far, so each drop is measured only against
                        // earlier highs and never against later ones.
                        if (v > picoP) picoP = v;
                        double abajo = picoP - v;
                        if (abajo > enContra) enContra = abajo;
                    }

                    // Three-section format for positive, negative and zero values: 1234.5 gives
                    // "+1,234.50 $", shown with the current culture's separators.
                    ponKpi(JRTexts.T("P&L ahora"), ahora.ToString("+#,##0.00 $;-#,##0.00 $;0.00 $"), colorPnl(ahora));
                    ponKpi(JRTexts.T("Mejor momento"), mejor.ToString("+#,##0.00 $;-#,##0.00 $;0.00 $"), colorPnl(mejor));
                    ponKpi(JRTexts.T("Peor momento"), peor.ToString("+#,##0.00 $;-#,##0.00 $;0.00 $"), colorPnl(peor));
                    // enContra is never negative, so a minus sign is prefixed; no drawdown shows
                    // as "-0.00 $".
                    ponKpi(JRTexts.T("Racha máx. en contra"), "-" + enContra.ToString("#,##0.00 $"), new SolidColorBrush(Color.FromRgb(255, 107, 102)));
                    // These three tiles come from the row's current values, not from the series
                    // being viewed.
                    ponKpi(JRTexts.T("Saldo cuenta"), fila.AccountTotal.ToString("$#,##0.00;-$#,##0.00"), TextMain);
                    ponKpi(JRTexts.T("Operaciones hoy"), fila.DayOps.ToString(), TextMain);
                    ponKpi(JRTexts.T("Contratos hoy"), fila.DayContracts.ToString(), TextMain);
                    string periodo;
                    if (verVida && disco.Count > 0)
                    {
                        // Counts calendar days including both ends: a first point on the 1st and a
                        // last point on the 3rd gives 3 days.
                        int dias = (int)Math.Round((disco[disco.Count - 1].T.Date - disco[0].T.Date).TotalDays) + 1;
                        periodo = dias.ToString() + " " + JRTexts.T("días") + "  ·  " + disco.Count.ToString() + " " + JRTexts.T("muestras");
                    }
                    else
                    {
                        periodo = datos.Count.ToString() + " " + JRTexts.T("muestras");
                    }
                    ponKpi(JRTexts.T("Periodo"), periodo, TextMuted);
                }

                lienzo.Children.Clear();
                // Floors keep the size positive before layout, when ActualWidth and ActualHeight
                // are still 0.
                double W = Math.Max(140, lienzo.ActualWidth), H = Math.Max(110, lienzo.ActualHeight);
                // Fewer than two points cannot form a line, and x() would divide by Count-1 = 0.
                if (datos.Count < 2)
                {
                    lienzo.Children.Add(new TextBlock
                    {
                        Text = verVida
                            ? JRTexts.T("Todavía no hay historial guardado de esta cuenta.")
                            : JRTexts.T("Todavía no hay muestras suficientes — deja la ventana del guardián abierta unos minutos."),
                        Foreground = TextMuted, FontSize = 15, TextWrapping = TextWrapping.Wrap, MaxWidth = 520
                    });
                    return;
                }

                double min = double.MaxValue, max = double.MinValue;
                foreach (KeyValuePair<DateTime, double> p in datos) { if (p.Value < min) min = p.Value; if (p.Value > max) max = p.Value; }
                // A flat series would make max-min zero inside y(). All values at 50 become
                // 49..51, then 48.8..51.2 after the padding below.
                if (max - min < 1e-9) { min -= 1; max += 1; }
                // Pads the range by 10% on each side so the line does not touch the frame.
                double margen = (max - min) * 0.1;
                min -= margen; max += margen;

                // Pixel margins: the left one leaves room for the value labels, the bottom one for
                // the dates.
                double izq = 74, arr = 30, drc = 14, aba = 26;
                double ancho = W - izq - drc, alto = H - arr - aba;
                // Spaces points evenly by index, not by time. With ancho 600 and 4 points they sit
                // at 74, 274, 474 and 674, whatever gaps lie between their timestamps.
                Func<int, double> x = delegate(int i) { return izq + i * ancho / (datos.Count - 1); };
                // Inverts the scale because canvas Y grows downward: max maps to 20 and min to 20
                // + alto.
                Func<double, double> y = delegate(double v) { return 20 + (max - v) / (max - min) * alto; };

                Action<string, double, double, Brush, double> rotulo = delegate(string t, double px, double py, Brush col, double fs)
                {
                    TextBlock tb = new TextBlock { Text = t, Foreground = col, FontSize = fs };
                    Canvas.SetLeft(tb, px); Canvas.SetTop(tb, py);
                    lienzo.Children.Add(tb);
                };

                // Five grid lines at 0%, 25%, 50%, 75% and 100% of the padded range, labelled in
                // whole units.
                for (int i = 0; i <= 4; i++)
                {
                    double valor = min + (max - min) * i / 4;
                    double yLinea = y(valor);
                    lienzo.Children.Add(new Line { X1 = izq, X2 = izq + ancho, Y1 = yLinea, Y2 = yLinea, Stroke = new SolidColorBrush(Color.FromRgb(27, 34, 51)), StrokeThickness = 1 });
                    rotulo(valor.ToString("+#,##0 $;-#,##0 $;0 $"), 4, yLinea - 9, TextMuted, 11.5);
                }
                // A dashed zero line appears only when zero lies strictly inside the visible
                // range.
                if (min < 0 && max > 0)
                    lienzo.Children.Add(new Line { X1 = izq, X2 = izq + ancho, Y1 = y(0), Y2 = y(0), Stroke = TextMuted, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 } });

                double ult = datos[datos.Count - 1].Value;
                // Translucent fill (alpha 46), coloured by the sign of the last value only.
                Polygon area = new Polygon { Fill = new SolidColorBrush(ult >= 0 ? Color.FromArgb(46, 46, 184, 107) : Color.FromArgb(46, 229, 83, 61)) };
                // Clamps zero into [min, max], so an all-positive series (min 10, max 50) fills
                // down to the bottom edge rather than off-canvas.
                double baseCero = y(Math.Max(min, Math.Min(max, 0)));
                // The polygon runs from the baseline up to the first point, along the data and
                // back down at the last point, closing the area.
                area.Points.Add(new System.Windows.Point(x(0), baseCero));
                for (int i = 0; i < datos.Count; i++) area.Points.Add(new System.Windows.Point(x(i), y(datos[i].Value)));
                area.Points.Add(new System.Windows.Point(x(datos.Count - 1), baseCero));
                lienzo.Children.Add(area);

                Polyline linea = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(56, 189, 248)), StrokeThickness = 2 };
                for (int i = 0; i < datos.Count; i++) linea.Points.Add(new System.Windows.Point(x(i), y(datos[i].Value)));
                lienzo.Children.Add(linea);

                // An 8px dot marks the last value; the -4 offsets below centre it on the point.
                Ellipse punto = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(ult >= 0 ? Color.FromRgb(46, 184, 107) : Color.FromRgb(229, 83, 61)) };
                Canvas.SetLeft(punto, x(datos.Count - 1) - 4);
                Canvas.SetTop(punto, y(ult) - 4);
                lienzo.Children.Add(punto);

                // fecha de la eje X: con hora en "esta sesión", con año y mes en "toda su vida"
                string formato = verVida ? "dd-MM-yyyy" : "dd-MM HH:mm:ss";
                // Only the first and last dates are labelled; the right label is shifted 96px left
                // so its text stays inside the chart.
                rotulo(datos[0].Key.ToString(formato), izq, H - 20, TextMuted, 11.5);
                rotulo(datos[datos.Count - 1].Key.ToString(formato), izq + ancho - 96, H - 20, TextMuted, 11.5);
            };

            // Highlights whichever view is active: bold, main colour.
            Action refrescarBotones = delegate()
            {
                btnSesion.FontWeight = verVida ? FontWeights.Normal : FontWeights.Bold;
                btnVida.FontWeight = verVida ? FontWeights.Bold : FontWeights.Normal;
                btnSesion.Foreground = verVida ? TextMuted : TextMain;
                btnVida.Foreground = verVida ? TextMain : TextMuted;
            };

            btnSesion.Click += delegate { verVida = false; refrescarBotones(); pintar(); };
            // Rereads the stored file on each click, so points saved since opening appear.
            btnVida.Click += delegate { disco = JRHistorial.Leer(fila.Name); verVida = true; refrescarBotones(); pintar(); };

            // Copies the stored CSV to the desktop under a name with the account and the time to
            // the minute; copying overwrites, so two exports within one minute replace each other.
            btnExportar.Click += delegate
            {
                try
                {
                    string origen = JRHistorial.Ruta(fila.Name);
                    if (!File.Exists(origen))
                    {
                        MessageBox.Show(JRTexts.T("Todavía no hay historial guardado de esta cuenta."), "Elbeno Guardian", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    string destino = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "Historial-" + fila.Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv");
                    File.Copy(origen, destino, true);
                    LogLocal("Historial exportado: " + destino);
                    // Failure to open Explorer is ignored; the file is already copied and logged
                    // by then.
                    try { Process.Start("explorer.exe", "/select,\"" + destino + "\""); } catch { }
                }
                catch (Exception ex)
                {
                    // Any failure in path lookup or copy is reported and leaves the window open.
                    MessageBox.Show(JRTexts.T("No se pudo exportar") + ": " + ex.Message, "Elbeno Guardian", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            // estado inicial: sesión actual, y a repintar al redimensionar
            verVida = false;
            // Only the button styles are set here; drawing waits for Loaded so the canvas has a
            // real size.
            refrescarBotones();
            // Several handlers can fire for one resize, which only costs extra redraws because
            // pintar clears everything first.
            hist.SizeChanged += delegate { pintar(); };
            marco.SizeChanged += delegate { pintar(); };
            hist.Loaded += delegate { pintar(); };
            hist.Show();
        }

        // ===== Modo grupos =====

        private bool ModoGrupos()
        {
            // Group mode is on as soon as any master or slave has a non-blank group name.
            return rows.Any(delegate (AccountRow r) { return (r.IsMaster || r.IsSlave) && !string.IsNullOrWhiteSpace(r.Grupo); });
        }

        internal static List<string> PartirGrupos(string txt)
        {
            // Splits on commas, trims and drops blanks: " A, ,B " gives [A, B]; null or empty
            // gives an empty list.
            return (txt ?? "").Split(',').Select(delegate (string x) { return x.Trim(); }).Where(delegate (string x) { return x.Length > 0; }).ToList();
        }

        private GrupoCfg AjustesDe(string nombre)
        {
            return AjustesDe(ajustesGrupo, nombre);
        }

        // El de Bots lo usa con sus propios ajustes de grupo.
        internal static GrupoCfg AjustesDe(Dictionary<string, GrupoCfg> ajustesGrupo, string nombre)
        {
            // Missing names get an active default that is stored before returning, so callers
            // always mutate the shared entry; looking a name up also adds it.
            GrupoCfg g;
            if (!ajustesGrupo.TryGetValue(nombre, out g))
            {
                g = new GrupoCfg { Nombre = nombre, Activo = true };
                ajustesGrupo[nombre] = g;
            }
            return g;
        }

        private void CargarAjustesGrupo()
        {
            CargarAjustesGrupo(ajustesGrupo, addon.Config);
        }

        internal static void CargarAjustesGrupo(Dictionary<string, GrupoCfg> ajustesGrupo, ReplicatorConfig c)
        {
            // Cleared first so groups removed from the config do not linger.
            ajustesGrupo.Clear();
            if (!JRGrupos.HayGrupos(c)) return;
            // Entries are copied with trimmed names, so names that trim equal keep the last one;
            // the strategies dictionary is cloned so edits here do not reach the config's own
            // dictionary.
            foreach (GrupoCfg g in c.Grupos.Where(delegate (GrupoCfg x) { return x != null && !string.IsNullOrWhiteSpace(x.Nombre); }))
                ajustesGrupo[g.Nombre.Trim()] = new GrupoCfg
                {
                    Nombre = g.Nombre.Trim(),
                    Activo = g.Activo,
                    Estrategias = g.Estrategias != null ? new Dictionary<string, bool>(g.Estrategias) : null,
                    TopeMicros = g.TopeMicros,
                    TopeMinis = g.TopeMinis,
                    MaxPerdidaCuenta = g.MaxPerdidaCuenta,
                    TopeSoloRegistro = g.TopeSoloRegistro
                };
        }

        // Si el motor ya ha pausado un grupo, que la ventana no se olvide y lo muestre pausado.
        private void SincronizarPausasDesdeMotor()
        {
            try
            {
                // Propagates pauses only: groups inactive in the config are marked inactive here,
                // and nothing is ever reactivated.
                ReplicatorConfig cfg = addon.Config;
                if (!JRGrupos.HayGrupos(cfg)) return;
                bool hubo = false;
                foreach (GrupoCfg g in cfg.Grupos)
                    if (g != null && !g.Activo && !string.IsNullOrWhiteSpace(g.Nombre))
                    {
                        GrupoCfg local = AjustesDe(g.Nombre.Trim());
                        if (local.Activo) { local.Activo = false; hubo = true; }
                    }
                // Refreshes only when a local entry actually changed; any exception in this sync
                // is swallowed.
                if (hubo) PedirRefrescoGrupos();
            }
            catch { }
        }

        // Interpreta las filas como grupos: cada maestra lleva el nombre de su grupo (o varios, separados por coma); cada esclava, uno.
        // Devuelve los grupos y un mensaje de error (null si todo está bien).
        private List<GrupoUi> GruposDesdeFilas(out string error)
        {
            return GruposDesdeFilas(rows, JRTexts.TG, out error);
        }

        // tg: la funcion de textos de la ventana que llama (JRTexts.TG o JBTexts.TG).
        internal static List<GrupoUi> GruposDesdeFilas(IEnumerable<AccountRow> rows, Func<string, string> tg, out string error)
        {
            // Only the first problem is kept in error; later checks skip once it is set, but
            // grouping continues and the list is still returned.
            error = null;
            List<GrupoUi> grupos = new List<GrupoUi>();
            Func<string, GrupoUi> obtener = delegate (string nombre)
            {
                // Matches names case-insensitively, so the first spelling seen becomes the group's
                // name.
                GrupoUi g = grupos.FirstOrDefault(delegate (GrupoUi x) { return string.Equals(x.Nombre, nombre, StringComparison.OrdinalIgnoreCase); });
                if (g == null) { g = new GrupoUi { Nombre = nombre }; grupos.Add(g); }
                return g;
            };

            foreach (AccountRow fila in rows)
            {
                if (fila.IsMaster)
                {
                    List<string> esteGrupo = PartirGrupos(fila.Grupo);
                    if (esteGrupo.Count == 0 && error == null)
                        error = string.Format(tg("La maestra {0} no tiene grupo. Con grupos, cada maestra lleva el nombre de su grupo (o varios, separados por coma)."), fila.Name);
                    foreach (string g in esteGrupo)
                    {
                        GrupoUi gr = obtener(g);
                        // A second master for the same group is reported, and the later one still
                        // replaces it.
                        if (gr.Master != null && gr.Master != fila.Name && error == null)
                            error = string.Format(tg("El grupo '{0}' tiene dos maestras ({1} y {2}). Cada grupo lleva una sola."), g, gr.Master, fila.Name);
                        gr.Master = fila.Name;
                    }
                    continue;
                }
                if (fila.IsSlave)
                {
                    List<string> suGrupo = PartirGrupos(fila.Grupo);
                    // A slave with zero or several groups is reported and left out of every group.
                    if (suGrupo.Count != 1)
                    {
                        if (error == null) error = string.Format(tg("La esclava {0} debe estar en UN grupo (ahora: '{1}')."), fila.Name, fila.Grupo ?? "");
                    }
                    else
                        obtener(suGrupo[0]).Esclavas.Add(fila);
                }
            }
            // Catches groups created only by slaves, which never got a master.
            foreach (GrupoUi gr in grupos)
                if (gr.Master == null && error == null)
                    error = string.Format(tg("El grupo '{0}' no tiene maestra: marca una cuenta como MASTER y escribe '{0}' en su columna Grupo."), gr.Nombre);
            return grupos;
        }

        private void PedirRefrescoGrupos()
        {
            // Coalesces calls: repeated requests before the dispatcher runs produce one
            // RefrescarGrupos. The flag is cleared before refreshing so a request made during the
            // refresh schedules another.
            if (refrescoGruposPendiente) return;
            refrescoGruposPendiente = true;
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                refrescoGruposPendiente = false;
                RefrescarGrupos();
            }));
        }

        // Vuelca los topes escritos a mano al diccionario. Devuelve los grupos que tenían texto sin entender, sin tocar el que había.
        private string GuardarTopesEscritos()
        {
            return GuardarTopesEscritos(ajustesGrupo, grupoTopeBox, grupoCupoMicBox, grupoCupoMinBox);
        }

        internal static string GuardarTopesEscritos(Dictionary<string, GrupoCfg> ajustesGrupo, Dictionary<string, TextBox> grupoTopeBox,
            Dictionary<string, TextBox> grupoCupoMicBox, Dictionary<string, TextBox> grupoCupoMinBox)
        {
            List<string> mal = new List<string>();
            foreach (KeyValuePair<string, TextBox> kv in grupoTopeBox)
            {
                // Accepts a comma as the decimal mark: "250,5" becomes 250.5. Empty text stores 0.
                string txt = (kv.Value.Text ?? "").Trim().Replace(',', '.');
                double valor = 0;
                // Unparseable or negative text records the group and leaves its stored limit
                // unchanged.
                if (txt.Length > 0 && (!double.TryParse(txt, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valor) || valor < 0))
                {
                    mal.Add(kv.Key);
                    continue;
                }
                AjustesDe(ajustesGrupo, kv.Key).MaxPerdidaCuenta = valor;
            }
            Dictionary<string, TextBox>[] cupos = new Dictionary<string, TextBox>[] { grupoCupoMicBox, grupoCupoMinBox };
            foreach (Dictionary<string, TextBox> dic in cupos)
                foreach (KeyValuePair<string, TextBox> kv in dic)
                {
                    string txt = (kv.Value.Text ?? "").Trim();
                    int valor = 0;
                    // Quotas parse as whole non-negative integers; empty text clears the quota to
                    // null.
                    if (txt.Length > 0 && (!int.TryParse(txt, out valor) || valor < 0))
                    {
                        if (!mal.Contains(kv.Key)) mal.Add(kv.Key);
                        continue;
                    }
                    // Compares dictionary references to decide whether the box feeds the micros or
                    // the minis quota.
                    if (dic == grupoCupoMicBox) AjustesDe(ajustesGrupo, kv.Key).TopeMicros = txt.Length > 0 ? (int?)valor : (int?)null;
                    else AjustesDe(ajustesGrupo, kv.Key).TopeMinis = txt.Length > 0 ? (int?)valor : (int?)null;
                }
            // Each bad group is listed once even if several of its boxes failed; null means every
            // box was accepted.
            return mal.Count > 0 ? string.Join(", ", mal) : null;
        }
    }
}
