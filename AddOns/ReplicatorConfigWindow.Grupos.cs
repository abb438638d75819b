/*
 * Builds and keeps updated the groups tab of the replicator window, along with the account rows
 * that the groups are read from. ReloadAccounts fills `rows` from the available accounts plus
 * every account named in the saved config, then calls RefrescarGrupos, because groups are derived
 * from those rows and not from the saved config. RefrescarGrupos clears the panel and the
 * per-group control dictionaries, and FilaGrupo rebuilds one card per group, storing its text
 * boxes and labels under the group name. ActualizarGruposVivo later finds those labels by name and
 * fills them with live profit-and-loss figures and a status. A separate read-only box shows the
 * Centinela state and is repainted on every fifth tick of the UI timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Ventana de configuración y panel de monitorización del replicador.
    public partial class ReplicatorConfigWindow : Window
    {
        // ===== Sección GRUPOS (v3.3.3) =====
        // GRUPOS: se pinta la sección. Estructura: fila de grupo (Nombre, maestra/esclavas, Tope propio,
        // Cupo propio, Activo) + los botones PANICO DE GRUPO y TERMINAR GUARDIA DE GRUPO.
        // Los grupos se crean nombrándolos en la COLUMNA "Grupo" de la tabla de cuentas: cada esclava apunta
        // a un grupo y cada maestra lista los grupos que encabeza.
        private void RefrescarGrupos()
        {
            // Nothing can be painted until the panel exists, so the call returns quietly.
            if (gruposPanel == null) return;
            try
            {
                // This runs while the previous group boxes are still registered in the
                // dictionaries, because the clears that follow drop every reference to them.
                GuardarTopesEscritos();
                gruposPanel.Children.Clear();
                // These dictionaries are keyed by group name and refilled by FilaGrupo, so
                // clearing them removes entries for groups that no longer exist in the table.
                grupoTopeBox.Clear();
                grupoVivoTxt.Clear();
                grupoEstadoTxt.Clear();
                grupoCupoMicBox.Clear();
                grupoCupoMinBox.Clear();
                // Sits before the mode check, so the Centinela box is repainted in classic mode
                // too.
                PintarCentinela();
                // In classic mode only the help text is added and ActualizarGruposVivo is not
                // called, so the dictionaries stay empty.
                if (!ModoGrupos())
                {
                    gruposPanel.Children.Add(new TextBlock
                    {
                        Text = JRTexts.TG("Sin grupos: modo clasico, una maestra replica a todas sus esclavas.\nPara crear grupos escribe un nombre en la columna Grupo de la tabla: en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza (separados por coma). Ej.: maestra 35 = 'Apex 25K, Apex 150K'; esclavas 36 y 40 = 'Apex 25K'; esclava 50 (ratio 6) = 'Apex 150K'. Luego GUARDAR Y APLICAR."),
                        Foreground = TextMuted,
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 2, 4, 2)
                    });
                    return;
                }
                // Con la guardia de un panico de grupo armada, botón para terminarla.
                if (addon.IsGuardiaActiva && addon.IsPanicoDeGrupo)
                {
                    Button btnTerm = new Button
                    {
                        Content = JRTexts.TG("🟠 TERMINAR GUARDIA DE GRUPO") + " (" + addon.PanicoGruposTexto + ")",
                        FontSize = 13, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 0, 8),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                    };
                    EstiloBoton(btnTerm, Color.FromRgb(0xD8, 0x8A, 0x2A), Color.FromRgb(0x8A, 0x50, 0x10));
                    btnTerm.ToolTip = JRTexts.TG("Termina la guardia anti-reentradas del panico de grupo. Antes: desactiva en NT8 las estrategias de esas cuentas. Los grupos siguen PAUSADOS hasta que marques Activo y GUARDES.");
                    // After the guard ends, the section is redrawn; the condition above then
                    // leaves this button out if the guard is no longer active.
                    btnTerm.Click += (s2, e2) => { addon.TerminarGuardia("boton TERMINAR GUARDIA DE GRUPO"); RefrescarPanicBtn(); PedirRefrescoGrupos(); };
                    gruposPanel.Children.Add(btnTerm);
                }
                gruposPanel.Children.Add(new TextBlock
                {
                    Text = "✏️ " + JRTexts.TG("Tus grupos los creas y los nombras tú: doble clic en la columna Grupo de la tabla de cuentas y escribe el nombre que quieras (en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza, separados por coma). Luego GUARDAR Y APLICAR."),
                    Foreground = TextMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 0, 4, 8)
                });

                string error;
                // Groups come from the current table rows, so unsaved edits already appear here;
                // an error is shown above the groups but does not stop them from being listed.
                List<GrupoUi> grupos = GruposDesdeFilas(out error);
                if (error != null)
                {
                    gruposPanel.Children.Add(new TextBlock
                    {
                        Text = "⚠ " + error,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x66)),
                        FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 0, 4, 6)
                    });
                }
                // Each FilaGrupo call also registers that group's controls in the dictionaries
                // cleared above.
                foreach (GrupoUi g in grupos) gruposPanel.Children.Add(FilaGrupo(g));

                gruposPanel.Children.Add(new TextBlock
                {
                    Text = JRTexts.TG("Los cambios de grupos rigen al pulsar GUARDAR Y APLICAR. PANICO de un grupo = aplana ese grupo y los que comparten su maestra; el resto sigue replicando."),
                    Foreground = TextMuted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 0)
                });
                // Fills the live labels that were just created, so they show figures straight away
                // instead of waiting for the next update.
                ActualizarGruposVivo();
            }
            catch (Exception ex) { LogLocal("Grupos ERROR: " + ex.Message); }
        }

        private Border FilaGrupo(GrupoUi g)
        {
            // The check box handlers below write straight into this settings object, so unchecking
            // Activo changes it before anything is saved.
            GrupoCfg aj = AjustesDe(g.Nombre);
            SolidColorBrush fondoCaja = new SolidColorBrush(Color.FromRgb(0x0E, 0x14, 0x20));

            StackPanel bloque = new StackPanel();
            StackPanel titulo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            titulo.Children.Add(new TextBlock
            {
                Text = "👥 " + g.Nombre, FontWeight = FontWeights.Bold, FontSize = 15,
                Foreground = Gold, VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            TextBlock estadoTxt = new TextBlock
            {
                FontWeight = FontWeights.Bold, FontSize = 12.5, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Registered under the group name so that ActualizarGruposVivo can find this label and
            // set the status text and colour.
            grupoEstadoTxt[g.Nombre] = estadoTxt;
            titulo.Children.Add(estadoTxt);
            bloque.Children.Add(titulo);

            // Ratios use an invariant "0.##" format, so 1.5 prints as "×1.5" and 2 as "×2"; a
            // group with no slaves shows a dash.
            bloque.Children.Add(new TextBlock
            {
                Text = JRTexts.TG("Maestra") + ": " + g.Master + "   ·   " + JRTexts.TG("Esclavas") + ": " +
                    (g.Esclavas.Count == 0 ? "—" : string.Join(", ", g.Esclavas.Select(r => r.Name + " ×" + r.Ratio.ToString("0.##", CultureInfo.InvariantCulture)))),
                Foreground = TextMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2)
            });

            // v3.3.5: salud del grupo en vivo (hoy / peor cuenta / tope).
            TextBlock vivoTxt = new TextBlock
            {
                Foreground = TextMain, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4)
            };
            grupoVivoTxt[g.Nombre] = vivoTxt;
            bloque.Children.Add(vivoTxt);

            // Fila 2: activo + tope + tope solo aviso + cupo + panico de grupo
            WrapPanel bot = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            CheckBox chkActivo = new CheckBox
            {
                Content = JRTexts.TG("Activo"), IsChecked = aj.Activo, Foreground = TextMain,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            chkActivo.ToolTip = JRTexts.TG("Desmarcado = el grupo no replica (pausado). El tope y el vigilante sin-SL lo siguen protegiendo. Un PANICO de grupo lo desmarca solo.");
            // IsChecked is a nullable bool; comparing with true turns an indeterminate state into
            // false.
            chkActivo.Click += (s2, e2) => { aj.Activo = chkActivo.IsChecked == true; };
            bot.Children.Add(chkActivo);

            bot.Children.Add(new TextBlock
            {
                Text = JRTexts.TG("Tope $/cuenta") + ":", Foreground = TextMain,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            });
            // A cap of zero or less is shown as an empty box, which the tooltip defines as using
            // the general cap; 250.5 is shown as "250.5".
            TextBox topeBox = new TextBox
            {
                Width = 64, Text = aj.MaxPerdidaCuenta > 0 ? aj.MaxPerdidaCuenta.ToString("0.##", CultureInfo.InvariantCulture) : "",
                Background = fondoCaja, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = GridLine,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };
            topeBox.ToolTip = JRTexts.TG("Perdida maxima del dia por cuenta de ESTE grupo. Vacio o 0 = usa el tope general de Ajustes. Si salta: panico solo de este grupo (y los que comparten su maestra).");
            // Stored by group name so code outside this method can read the typed cap after the
            // card is built.
            grupoTopeBox[g.Nombre] = topeBox;
            bot.Children.Add(topeBox);

            CheckBox chkSolo = new CheckBox
            {
                Content = JRTexts.TG("Tope solo aviso"), IsChecked = aj.TopeSoloRegistro, Foreground = TextMain,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            chkSolo.ToolTip = JRTexts.TG("El tope de este grupo solo avisa en el log, sin panico. Pensado para cuentas que ya controla el sello del Centinela.");
            chkSolo.Click += (s2, e2) => { aj.TopeSoloRegistro = chkSolo.IsChecked == true; };
            bot.Children.Add(chkSolo);

            // v3.3.4: cupo de contratos POR GRUPO. Vacio = el general de Ajustes;
            // 0 = sin cupo. La maestra usa el mas estricto de sus grupos.
            bot.Children.Add(new TextBlock
            {
                Text = JRTexts.TG("Cupo") + " µ/mini:", Foreground = TextMain,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            });
            // Both quota boxes use this one factory. A null value shows an empty box, meaning the
            // general quota, while 0 shows "0", meaning no quota, so the two cases stay separate.
            Func<int?, TextBox> mkCupo = (int? v) => new TextBox
            {
                Width = 38,
                Text = v == null ? "" : v.Value.ToString(CultureInfo.InvariantCulture),
                Background = fondoCaja, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = GridLine,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                ToolTip = JRTexts.TG("Cupo de contratos por cuenta y dia de ESTE grupo (micros / minis). Vacio = el general de Ajustes. 0 = sin cupo. La maestra usa el mas estricto de sus grupos.")
            };
            TextBox cupoMicBox = mkCupo(aj.TopeMicros);
            TextBox cupoMinBox = mkCupo(aj.TopeMinis);
            // Only the minis box gets the wider right margin, which separates the pair from the
            // panic button.
            cupoMinBox.Margin = new Thickness(0, 0, 14, 0);
            grupoCupoMicBox[g.Nombre] = cupoMicBox;
            grupoCupoMinBox[g.Nombre] = cupoMinBox;
            bot.Children.Add(cupoMicBox);
            bot.Children.Add(cupoMinBox);

            Button btnPanico = new Button
            {
                Content = JRTexts.TG("🛑 PANICO GRUPO"), FontSize = 12,
                Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            EstiloBoton(btnPanico, Color.FromRgb(0xE0, 0x52, 0x4D), Color.FromRgb(0x8E, 0x21, 0x1D));
            btnPanico.ToolTip = JRTexts.TG("Aplana las cuentas de ESTE grupo (y de los grupos con la misma maestra) y los pausa. El resto de grupos sigue. Dos clics: el primero arma, el segundo dispara.");
            // `armado` and `tArm` are captured by this card's handlers, so each group's button
            // arms on its own; a rebuild creates new ones.
            bool armado = false;
            DispatcherTimer tArm = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // If no second click comes within four seconds, the timer disarms the button and
            // restores its label.
            tArm.Tick += (s2, e2) => { armado = false; tArm.Stop(); btnPanico.Content = JRTexts.TG("🛑 PANICO GRUPO"); };
            btnPanico.Click += (s2, e2) =>
            {
                ReplicatorConfig cfg = addon.Config;
                // The group must already exist in the saved config, matched on its trimmed name
                // and ignoring case; a group that is only in the table never arms the button.
                if (!(JRGrupos.HayGrupos(cfg) && cfg.Grupos.Any(x => x != null && string.Equals((x.Nombre ?? "").Trim(), g.Nombre, StringComparison.OrdinalIgnoreCase))))
                {
                    MessageBox.Show(JRTexts.TG("Este grupo aun no esta guardado. Pulsa GUARDAR Y APLICAR primero (o usa el PANICO general)."),
                                    "Elbeno Guardian", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!armado)
                {
                    armado = true;
                    btnPanico.Content = JRTexts.TG("¿SEGURO? PULSA OTRA VEZ");
                    tArm.Start();
                    return;
                }
                // The timer is stopped so a pending tick cannot reset the label after the panic
                // has fired.
                armado = false; tArm.Stop();
                btnPanico.Content = JRTexts.TG("🛑 PANICO GRUPO");
                LogLocal("🛑 PANICO DE GRUPO confirmado: " + g.Nombre);
                addon.PanicoGrupo(g.Nombre);
                // After the engine panic, the pause state and the general panic button are brought
                // up to date in the window.
                SincronizarPausasDesdeMotor();
                RefrescarPanicBtn();
            };
            bot.Children.Add(btnPanico);
            bloque.Children.Add(bot);

            return new Border
            {
                Child = bloque, Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 0, 0, 6),
                Background = new SolidColorBrush(Color.FromArgb(0xD6, 0x1B, 0x24, 0x30)),
                BorderBrush = GridLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
            };
        }

        // ----- CENTINELA en la UI (caja de la pestaña GRUPOS) -----
        // Muestra el estado del Centinela: plan sellado o no, cuentas selladas de la tabla,
        // cuentas cerradas hoy y avisos de alineado. La caja se oculta si no hay nada que mostrar.
        // Read-only: nada de aquí frena, paraliza ni toca los contratos.
        private void PintarCentinela()
        {
            RellenarCentinela();
        }

        // Tick del timer de UI: cada 5 ticks se repinta la caja del Centinela.
        private void RefrescarCentinelaUi()
        {
            // The counter is incremented before the check, so the repaint happens on the 5th,
            // 10th, 15th tick and so on.
            if ((++ticksCentinelaUi) % 5 != 0) return;
            if (centinelaCaja == null) return;
            RellenarCentinela();
        }

        private void RellenarCentinela()
        {
            try
            {
                // Checked again here because PintarCentinela calls this method directly, without
                // the guard used on the tick path.
                if (centinelaCaja == null) return;
                centinelaCaja.Children.Clear();
                StackPanel caja = centinelaCaja;
                JRCentinelaEstado est = JRCentinela.Estado();
                // With nothing to report, the whole border is hidden; if the border is null, only
                // the contents are cleared.
                if (!est.HayFicheros && est.CerradasHoy.Count == 0)
                {
                    if (centinelaBorder != null) centinelaBorder.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                if (centinelaBorder != null) centinelaBorder.Visibility = System.Windows.Visibility.Visible;
                List<string> detalle = new List<string>();
                string resumen;
                if (est.Sellado)
                {
                    // Cuentas de la tabla (maestras y esclavas) que el Centinela tiene selladas.
                    List<string> selladas = rows
                        .Where(r => (r.IsMaster || r.IsSlave) && est.Selladas.Contains(r.Name))
                        .Select(r => r.Name).ToList();
                    resumen = "🔏 " + JRTexts.TG("Centinela: plan SELLADO") +
                        (selladas.Count > 0
                            ? " · " + JRTexts.TG("cuentas selladas aqui") + ": " + string.Join(", ", selladas) +
                              " (" + JRTexts.TG("su tope de Guardian solo registra") + ")"
                            : "");
                }
                else
                {
                    resumen = "🔓 " + (est.Cargado
                        ? JRTexts.TG("Centinela: sin sellar (Guardian aplica sus reglas)")
                        : JRTexts.TG("Centinela: no cargado en este NinjaTrader (Guardian aplica sus reglas)"));
                }
                // Accounts closed today are taken from the dictionary keys and joined with commas
                // on a single detail line.
                if (est.CerradasHoy.Count > 0)
                {
                    detalle.Add("🔒 " + JRTexts.TG("Cerradas hoy por el Centinela (no se les replica nada que abra)") +
                        ": " + string.Join(", ", est.CerradasHoy.Keys));
                }
                // Each alignment warning from the addon appears on its own indented bullet line
                // under the red heading.
                List<string> alineado = addon.AvisosAlineado();
                caja.Children.Add(new TextBlock
                {
                    Text = resumen,
                    Foreground = TextMain, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 2)
                });
                foreach (string d in detalle)
                {
                    caja.Children.Add(new TextBlock
                    {
                        Text = d, Foreground = TextMuted, FontSize = 12,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 2)
                    });
                }
                if (alineado.Count > 0)
                {
                    caja.Children.Add(new TextBlock
                    {
                        Text = "⛔ " + JRTexts.TG("ALINEADO: iguala tu stop de emergencia con el sello del Centinela. Mientras no se iguale, esa familia NO se engancha.") + "\n   · " + string.Join("\n   · ", alineado),
                        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x66)),
                        FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 2, 4, 6)
                    });
                }
            }
            catch { /* piel informativa: un fallo de pintado no toca la replica */ }
        }

        // v3.3.5: cifras vivas por grupo (hoy / peor cuenta / tope efectivo) y pastilla de estado:
        // panico, tope roto, sin guardar, pausado, sin enganchar, replicando o parado.
        private void ActualizarGruposVivo()
        {
            try
            {
                // An empty dictionary means no group cards exist (classic mode or no paint yet),
                // so there is nothing to update.
                if (grupoVivoTxt.Count == 0) return;
                ReplicatorConfig cfg = addon.Config;
                string err;
                // Groups are worked out again from the rows on every call and the error is
                // ignored. Groups with no registered labels, such as ones added in the table since
                // the last rebuild, are skipped.
                foreach (GrupoUi g in GruposDesdeFilas(out err))
                {
                    TextBlock vivoTxt;
                    TextBlock estado;
                    if (!grupoVivoTxt.TryGetValue(g.Nombre, out vivoTxt) || !grupoEstadoTxt.TryGetValue(g.Nombre, out estado)) continue;
                    // The set holds the slaves plus the master, so the master's profit and loss
                    // counts toward the group totals.
                    HashSet<string> nombres = new HashSet<string>(g.Esclavas.Select(r => r.Name)) { g.Master };
                    List<AccountRow> filasG = rows.Where(r => nombres.Contains(r.Name)).ToList();
                    // Example: profit and loss of +120, -80 and -300 gives a "today" figure of
                    // -260 and a worst account of -300. If every account is positive, the worst
                    // figure is clamped to 0.
                    double hoy = filasG.Sum(r => r.PnlTotal);
                    double peor = filasG.Count > 0 ? Math.Min(0, filasG.Min(r => r.PnlTotal)) : 0;
                    GrupoCfg gc = AjustesDe(g.Nombre);
                    // The group's own cap is used when it is above zero; otherwise the general cap
                    // is used, or 0 if there is no config. For example, a group cap of 0 with a
                    // general cap of 500 prints "tope -500 $".
                    double topeEf = gc.MaxPerdidaCuenta > 0 ? gc.MaxPerdidaCuenta : (cfg != null ? cfg.MaxPerdidaCuenta : 0);
                    vivoTxt.Text = JRTexts.TG("Hoy") + ": " + hoy.ToString("$#,##0.00;-$#,##0.00") +
                                "   ·   " + JRTexts.TG("peor cuenta") + ": " + peor.ToString("$#,##0.00;-$#,##0.00") +
                                (topeEf > 0 ? "  /  " + JRTexts.TG("tope") + " -" + topeEf.ToString("0") + " $" +
                                    (gc.TopeSoloRegistro ? " (" + JRTexts.TG("solo aviso") + ")" : "") : "  ·  " + JRTexts.TG("sin tope"));

                    // Uses the same trimmed, case-insensitive name match as the panic button, so
                    // "SIN GUARDAR" here and the panic warning agree.
                    GrupoCfg registrado = JRGrupos.HayGrupos(cfg) ? cfg.Grupos.FirstOrDefault(x => x != null && string.Equals((x.Nombre ?? "").Trim(), g.Nombre, StringComparison.OrdinalIgnoreCase)) : null;
                    string texto;
                    Color color;
                    // The first matching state wins, in this order: panic, cap broken, unsaved,
                    // paused, waiting to attach, replicating, stopped. A paused group that is in
                    // panic therefore shows panic.
                    if (addon.GrupoEnPanico(g.Nombre)) { texto = "🟠 " + JRTexts.TG("PANICO · guardia activa"); color = Color.FromRgb(0xE8, 0x9A, 0x3C); }
                    else if (addon.GrupoConTopeDisparado(g.Nombre)) { texto = "🛑 " + JRTexts.TG("TOPE ROTO"); color = Color.FromRgb(0xFF, 0x6B, 0x66); }
                    else if (registrado == null) { texto = "✎ " + JRTexts.TG("SIN GUARDAR"); color = Color.FromRgb(0xE8, 0xC3, 0x6A); }
                    else if (!registrado.Activo) { texto = "⏸ " + JRTexts.TG("PAUSADO"); color = Color.FromRgb(0x8B, 0x98, 0xA5); }
                    else if (cfg != null && cfg.Enabled && addon.MotivoFamiliaPendiente(g.Master) != null)
                    { string m = addon.MotivoFamiliaPendiente(g.Master); texto = "⏳ " + JRTexts.TG("SIN ENGANCHAR") + ": " + (m.Length > 90 ? m.Substring(0, 90) + "…" : m); color = Color.FromRgb(0xE8, 0xC3, 0x6A); }
                    else if (cfg != null && cfg.Enabled && addon.FamiliaEnganchada(g.Master)) { texto = "🟢 " + JRTexts.TG("REPLICANDO"); color = Color.FromRgb(0x35, 0xC4, 0x6A); }
                    else { texto = "⚪ " + JRTexts.TG("PARADO"); color = Color.FromRgb(0x8B, 0x98, 0xA5); }
                    estado.Text = texto; estado.Foreground = new SolidColorBrush(color);
                }
            }
            catch { /* vista viva: un fallo no toca la replica */ }
        }

        // ===== Fin sección GRUPOS =====

        // ---------------- Cuentas ----------------
        private void ReloadAccounts()
        {
            try
            {
                List<string> names = ElbenoReplicator.GetAvailableAccounts();
                // With no loaded config, a default one is used so that FilaDeCuenta always gets a
                // config to read.
                ReplicatorConfig cfg = addon.Config ?? ReplicatorConfig.Default();
                // Las cuentas de la config sin conexion ahora tambien tienen fila: si no, al guardar
                // se borrarian de la config.
                names = names.Union(JRGrupos.Efectivos(cfg).SelectMany(g => g.Cuentas())).OrderBy(n => n).ToList();

                // The table is refilled from scratch, so any row state not kept in the config
                // comes back from FilaDeCuenta's defaults.
                rows.Clear();
                foreach (string n in names)
                {
                    SlaveCfg sc;
                    var row = FilaDeCuenta(n, cfg, out sc);
                    // Each new row reports its own property changes to Row_PropertyChanged.
                    row.PropertyChanged += Row_PropertyChanged;
                    rows.Add(row);
                }
                RefrescarGrupos();   // los grupos salen de las filas recién cargadas
                ActualizarPill();
                LogLocal(JRTexts.T("Cuentas detectadas") + ": " + rows.Count);
            }
            catch (Exception ex) { LogLocal("ReloadAccounts ERROR: " + ex.Message); }
        }

        // Fila de la tabla para la cuenta n segun la config guardada; sc = sus ajustes de esclava
        // (null si no lo es). La ventana de Bots la usa igual.
        internal static AccountRow FilaDeCuenta(string n, ReplicatorConfig cfg, out SlaveCfg sc)
        {
            bool modoGrupos = JRGrupos.HayGrupos(cfg);
            // Con grupos, la maestra/esclava y el grupo de cada cuenta se derivan de los grupos guardados.
            bool isM;
            string grupoNom = "";
            if (modoGrupos)
            {
                // The first group whose slaves include this name wins, matched exactly and
                // case-sensitively, unlike the case-insensitive group-name matches elsewhere.
                GrupoCfg gp = cfg.Grupos.FirstOrDefault(g => g != null && g.Slaves != null && g.Slaves.Any(x => x != null && x.Name == n));
                sc = gp != null ? gp.Slaves.First(x => x != null && x.Name == n) : null;
                List<string> gobierna = cfg.Grupos.Where(g => g != null && g.Master == n).Select(g => g.Nombre).ToList();
                // An account that leads one group and is a slave in another counts as a slave, and
                // its Grupo cell shows only that slave group.
                isM = gobierna.Count > 0 && gp == null;
                // For a master, the cell lists every group it leads, separated by commas, in the
                // same format the help text asks the user to type.
                grupoNom = isM ? string.Join(", ", gobierna) : (gp != null ? gp.Nombre : "");
            }
            else
            {
                // In classic mode a null Slaves list leaves `sc` null, and the master is the
                // single `cfg.Master` name.
                sc = cfg.Slaves?.FirstOrDefault(x => x.Name == n);
                isM = cfg.Master == n;
            }
            // An account that is not a slave defaults to active with a ratio of 1.
            return new AccountRow
            {
                Name = n,
                IsMaster = isM,
                IsSlave = sc != null,
                IsActive = sc?.Active ?? true,
                Ratio = sc?.Ratio ?? 1,
                Grupo = grupoNom
            };
        }

        // ---------------- LIMITES CONTRATOS DIARIOS (v3.1.0) ----------------
        // Cupo efectivo de contratos (micros / minis) de una cuenta, tal como lo calcula el motor.
        private bool CupoEfectivo(string cuenta, out int micros, out int minis)
        {
            // The figures come from the addon's own calculation, and the method returns true in
            // every case.
            addon.TopesContratosDe(cuenta, out micros, out minis);
            return true;
        }

    }
}
