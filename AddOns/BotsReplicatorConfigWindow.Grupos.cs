/*
 * Builds and refreshes the Groups tab of the replicator window, with one card per group plus a
 * Centinela status box. RefrescarGrupos clears the panel and the per-group label and box
 * dictionaries, then rebuilds a card for each group that GruposDesdeFilas derives from the account
 * rows. FilaGrupo stores each card's status label, live label and input boxes in those
 * dictionaries under the group name. ActualizarGruposVivo and RellenarCentinela later rewrite only
 * those stored labels and that box. Checkbox, cap and strategy edits go straight into the object
 * from AjustesDe, while group panic and end-of-guard go through addon calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;
using GrupoUi = NinjaTrader.NinjaScript.AddOns.ReplicatorConfigWindow.GrupoUi;

namespace NinjaTrader.NinjaScript.AddOns
{
    // UI de GRUPOS para BotsReplicatorConfigWindow (parcial): usa rows / gruposPanel / addon
    // de la misma ventana.
    public partial class BotsReplicatorConfigWindow : Window
    {
        /// <summary>
        /// Rebuilds the whole Groups panel: clears it and the name-keyed control dictionaries,
        /// fills the Centinela box, then adds either the no-groups help text or one card per group.
        /// Any exception is logged rather than thrown, so a failed rebuild can leave the panel
        /// partly filled.
        /// </summary>
        private void RefrescarGrupos()
        {
            if (gruposPanel == null) return;
            try
            {
                // This runs before the cap boxes are dropped from grupoTopeBox on the next line;
                // after that the typed values would no longer be reachable through the dictionary.
                GuardarTopesEscritos();   // los topes de grupo que escribiste se guardan ya (en memoria hasta Guardar)
                gruposPanel.Children.Clear();
                grupoTopeBox.Clear();
                grupoVivoTxt.Clear();
                grupoEstadoTxt.Clear();
                grupoCupoMicBox.Clear();
                grupoCupoMinBox.Clear();
                PintarCentinela();
                // On this early return the label dictionaries stay empty, so ActualizarGruposVivo
                // returns at once until groups exist.
                if (!ModoGrupos())
                {
                    gruposPanel.Children.Add(new TextBlock
                    {
                        Text = JBTexts.TG("Sin grupos: modo clasico, una maestra replica a todas sus esclavas.\nPara crear grupos escribe un nombre en la columna Grupo de la tabla: en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza (separados por coma). Ej.: maestra 35 = 'Apex 25K, Apex 150K'; esclavas 36 y 40 = 'Apex 25K'; esclava 50 (ratio 6) = 'Apex 150K'. Luego GUARDAR Y APLICAR."),
                        Foreground = TextMuted, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 2, 4, 2)
                    });
                    return;
                }
                // The end-guard button appears only while a guard is active and it came from a
                // group panic; a general panic shows nothing here.
                if (addon.IsGuardiaActiva && addon.IsPanicoDeGrupo)
                {
                    var btnFin = new Button
                    {
                        Content = JBTexts.TG("🟠 TERMINAR GUARDIA DE GRUPO") + " (" + addon.PanicoGruposTexto + ")",
                        FontSize = 13, Padding = new Thickness(12, 5, 12, 5),
                        Margin = new Thickness(0, 0, 0, 8),
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    ReplicatorConfigWindow.EstiloBoton(btnFin, Color.FromRgb(0xD8, 0x8A, 0x2A), Color.FromRgb(0x8A, 0x50, 0x10));
                    btnFin.ToolTip = JBTexts.TG("Termina la guardia anti-reentradas del panico de grupo. Antes: desactiva en NT8 las estrategias de esas cuentas. Los grupos siguen PAUSADOS hasta que marques Activo y GUARDES.");
                    // After ending the guard, the panic button is repainted and a new Groups
                    // refresh is requested, so this button disappears on that rebuild.
                    btnFin.Click += (s2, e2) =>
                    {
                        addon.TerminarGuardia("boton TERMINAR GUARDIA DE GRUPO");
                        RefrescarPanicBtn();
                        PedirRefrescoGrupos();
                    };
                    gruposPanel.Children.Add(btnFin);
                }
                gruposPanel.Children.Add(new TextBlock
                {
                    Text = "✏️ " + JBTexts.TG("Tus grupos los creas y los nombras tú: doble clic en la columna Grupo de la tabla de cuentas y escribe el nombre que quieras (en cada esclava, su grupo; en cada maestra, el grupo o grupos que encabeza, separados por coma). Luego GUARDAR Y APLICAR."),
                    Foreground = TextMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 0, 4, 8)
                });
                string err;
                // An error does not stop the listing: the warning is shown above whatever groups
                // GruposDesdeFilas still returned.
                var grupos = GruposDesdeFilas(out err);
                if (err != null)
                    gruposPanel.Children.Add(new TextBlock
                    {
                        Text = "⚠ " + err, Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x66)),
                        FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 0, 4, 6)
                    });
                foreach (var g in grupos)
                    gruposPanel.Children.Add(FilaGrupo(g));
                gruposPanel.Children.Add(new TextBlock
                {
                    Text = JBTexts.TG("Los cambios de grupos rigen al pulsar GUARDAR Y APLICAR. PANICO de un grupo = aplana ese grupo y los que comparten su maestra; el resto sigue replicando."),
                    Foreground = TextMuted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 0)
                });
                // Fills the live and status labels of the new cards right away, so they are not
                // left empty.
                ActualizarGruposVivo();   // pinta enseguida el estado
            }
            catch (Exception ex) { LogLocal("Grupos ERROR: " + ex.Message); }
        }

        /// <summary>
        /// Builds one group card: title with a status label, master and slaves line, live P&amp;L
        /// label, then controls for active, loss cap, log-only cap, contract quotas, strategy
        /// filter and group panic. The live labels and input boxes are stored under g.Nombre, so
        /// two groups with the same name leave only the later card's controls in the dictionaries.
        /// </summary>
        private Border FilaGrupo(GrupoUi g)
        {
            // The checkbox and strategy handlers below write into this object, so their changes
            // last as long as that object.
            var aj = AjustesDe(g.Nombre);
            // Cabecera del grupo + estado en vivo
            var fondoCaja = new SolidColorBrush(Color.FromRgb(0x0E, 0x14, 0x20));
            var contenido = new StackPanel();
            var titulo = new StackPanel { Orientation = Orientation.Horizontal };
            titulo.Children.Add(new TextBlock
            {
                Text = "👥 " + g.Nombre, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = Gold,
                VerticalAlignment = VerticalAlignment.Center
            });
            var estado = new TextBlock
            {
                FontWeight = FontWeights.Bold, FontSize = 12.5, Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grupoEstadoTxt[g.Nombre] = estado;
            titulo.Children.Add(estado);
            contenido.Children.Add(titulo);
            contenido.Children.Add(new TextBlock
            {
                Text = JBTexts.TG("Maestra") + ": " + g.Master + "   ·   " + JBTexts.TG("Esclavas") + ": " + (g.Esclavas.Count == 0 ? "—" :
                    string.Join(", ", g.Esclavas.Select(r => r.Name + " ×" + r.Ratio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))),
                Foreground = TextMuted, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2)
            });
            var live = new TextBlock
            {
                Foreground = TextMain, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4)
            };
            grupoVivoTxt[g.Nombre] = live;
            contenido.Children.Add(live);
            // Controles de este grupo
            var controles = new WrapPanel { Orientation = Orientation.Horizontal };
            var chkActivo = new CheckBox
            {
                Content = JBTexts.TG("Activo"), IsChecked = aj.Activo, Foreground = TextMain,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            };
            chkActivo.ToolTip = JBTexts.TG("Desmarcado = el grupo no replica (pausado). El tope y el vigilante sin-SL lo siguen protegiendo. Un PANICO de grupo lo desmarca solo.");
            // The click writes the new state straight into the settings object and refreshes
            // nothing else; the status label only changes once the saved config changes.
            chkActivo.Click += (s2, e2) => aj.Activo = chkActivo.IsChecked == true;
            controles.Children.Add(chkActivo);
            controles.Children.Add(new TextBlock
            {
                Text = JBTexts.TG("Tope $/cuenta") + ":", Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            });
            // A cap of zero or less shows an empty box, matching "empty = general cap"; 250 shows
            // "250" and 1250.5 shows "1250.5", always with a dot as decimal mark.
            var topeBox = new TextBox
            {
                Width = 64,
                Text = aj.MaxPerdidaCuenta > 0 ? aj.MaxPerdidaCuenta.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "",
                Background = fondoCaja, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = GridLine,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            topeBox.ToolTip = JBTexts.TG("Perdida maxima del dia por cuenta de ESTE grupo. Vacio o 0 = usa el tope general de Ajustes. Si salta: panico solo de este grupo (y los que comparten su maestra).");
            grupoTopeBox[g.Nombre] = topeBox;          // SIN evento Click: lo lee GuardarTopesEscritos al guardar
            controles.Children.Add(topeBox);
            var chkSolo = new CheckBox
            {
                Content = JBTexts.TG("Tope solo aviso"), IsChecked = aj.TopeSoloRegistro, Foreground = TextMain,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            };
            chkSolo.ToolTip = JBTexts.TG("El tope de este grupo solo avisa en el log, sin panico. Pensado para cuentas que ya controla el sello del Centinela.");
            chkSolo.Click += (s2, e2) => aj.TopeSoloRegistro = chkSolo.IsChecked == true;
            controles.Children.Add(chkSolo);
            // Cupo anti-bucle por cuenta dentro del grupo (vacio = general; 0 explicito = sin cupo).
            controles.Children.Add(new TextBlock
            {
                Text = JBTexts.TG("Cupo") + " µ/mini:", Foreground = TextMain,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            });
            // Shared factory for the two quota boxes: a null quota shows an empty box and any
            // value shows its invariant integer text, so an explicit 0 stays visible as "0" and
            // differs from empty.
            Func<int?, TextBox> caja = (int? v) => new TextBox
            {
                Width = 38, Text = v.HasValue ? v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                Background = fondoCaja, Foreground = TextMain, CaretBrush = TextMain, BorderBrush = GridLine,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ToolTip = JBTexts.TG("Cupo de contratos por cuenta y dia de ESTE grupo (micros / minis). Vacio = el general de Ajustes. 0 = sin cupo. La maestra usa el mas estricto de sus grupos.")
            };
            var micBox = caja(aj.TopeMicros);
            var minBox = caja(aj.TopeMinis);
            // Only the minis box gets the wider right margin, so it sits apart from the strategy
            // button that follows.
            minBox.Margin = new Thickness(0, 0, 14, 0);
            grupoCupoMicBox[g.Nombre] = micBox;
            grupoCupoMinBox[g.Nombre] = minBox;
            controles.Children.Add(micBox);
            controles.Children.Add(minBox);
            var btnBots = new Button
            {
                Content = EstrResumenGrupo(aj), FontSize = 12, Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 14, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1E, 0x30)),
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEC, 0xF4)),
                BorderBrush = GridLine, VerticalAlignment = VerticalAlignment.Center
            };
            btnBots.ToolTip = JBTexts.TG("Aduana de ESTE grupo: que estrategias replica (ON/OFF). Por defecto sigue la aduana general. En la maestra solo se cancela una entrada si esta OFF en todos sus grupos.");
            btnBots.Click += (s2, e2) => EstrGrupo_Click(btnBots, aj);
            controles.Children.Add(btnBots);
            var btnPanico = new Button
            {
                Content = JBTexts.TG("🛑 PANICO GRUPO"), FontSize = 12, Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center
            };
            ReplicatorConfigWindow.EstiloBoton(btnPanico, Color.FromRgb(0xE0, 0x52, 0x4D), Color.FromRgb(0x8E, 0x21, 0x1D));
            btnPanico.ToolTip = JBTexts.TG("Aplana las cuentas de ESTE grupo (y de los grupos con la misma maestra) y los pausa. El resto de grupos sigue. Dos clics: el primero arma, el segundo dispara.");
            // Arming state belongs to this card alone: a first click arms and starts a four-second
            // timer, a second click before the tick fires the panic, and if the tick comes first
            // it disarms and restores the caption.
            bool armado = false;
            var tArm = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            tArm.Tick += (s2, e2) => { armado = false; tArm.Stop(); btnPanico.Content = JBTexts.TG("🛑 PANICO GRUPO"); };
            btnPanico.Click += (s2, e2) =>
            {
                var cfg = addon.Config;
                // A group counts as saved only if the stored config has a group whose trimmed name
                // matches case-insensitively; a stored " apex 25k " matches a card named "Apex
                // 25K".
                bool guardado = JRGrupos.HayGrupos(cfg) && cfg.Grupos.Any(x => x != null
                    && string.Equals((x.Nombre ?? "").Trim(), g.Nombre, StringComparison.OrdinalIgnoreCase));
                // This check runs before arming, so an unsaved group never reaches the confirm
                // step.
                if (!guardado)
                {
                    MessageBox.Show(JBTexts.TG("Este grupo aun no esta guardado. Pulsa GUARDAR Y APLICAR primero (o usa el PANICO general)."),
                        "Elbeno Guardian", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                if (!armado)
                {
                    armado = true;
                    btnPanico.Content = JBTexts.TG("¿SEGURO? PULSA OTRA VEZ"); tArm.Start(); return;
                }
                // Disarming and stopping the timer first means a late tick cannot relabel the
                // button after the panic has fired.
                armado = false; tArm.Stop(); btnPanico.Content = JBTexts.TG("🛑 PANICO GRUPO");
                LogLocal("🛑 PANICO DE GRUPO confirmado: " + g.Nombre);
                addon.PanicoGrupo(g.Nombre);
                // After the engine pauses the group, the window's pause state is pulled back from
                // the engine and the general panic button is repainted.
                SincronizarPausasDesdeMotor();
                RefrescarPanicBtn();
            };
            controles.Children.Add(btnPanico);
            contenido.Children.Add(controles);
            return new Border
            {
                Child = contenido, Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 0, 0, 6),
                Background = new SolidColorBrush(Color.FromArgb(0xD6, 0x1B, 0x24, 0x30)),
                BorderBrush = GridLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8)
            };
        }

        /// <summary>
        /// Button caption for the strategy filter. A null map means the group inherits the general
        /// filter. Otherwise it counts the strategies the addon knows that are ON, using the
        /// group's value when present and else the general one. With general A=on, B=off, C=on and
        /// group {B:on, C:off}, the count is 2/3 ON; group entries unknown to the addon are not
        /// counted.
        /// </summary>
        private string EstrResumenGrupo(GrupoCfg aj)
        {
            if (aj.Estrategias == null) return "🤖 " + JBTexts.TG("Aduana: general") + " ▾";
            var mapa = addon.GetEstrategias();
            int on = mapa.Keys.Count(k => aj.Estrategias.TryGetValue(k, out bool v) ? v : mapa[k]);
            return "🤖 " + JBTexts.TG("Aduana propia") + " (" + on + "/" + mapa.Count + " ON) ▾";
        }

        /// <summary>
        /// Opens a drop-down under the button with an inherit option and one toggle per known
        /// strategy, sorted by name; edits change only the settings object until saved.
        /// </summary>
        private void EstrGrupo_Click(Button btn, GrupoCfg aj)
        {
            try
            {
                var mapa = addon.GetEstrategias();
                var menu = new ContextMenu();
                // Choosing inherit drops the group's own map completely, losing any per-strategy
                // choices made before.
                var heredar = new MenuItem { Header = JBTexts.TG("Usar la aduana general"), IsCheckable = true, IsChecked = aj.Estrategias == null, FontWeight = FontWeights.SemiBold };
                heredar.Click += (s2, e2) => { aj.Estrategias = null; btn.Content = EstrResumenGrupo(aj); };
                menu.Items.Add(heredar);
                if (mapa.Count > 0)
                {
                    menu.Items.Add(new Separator());
                    foreach (var kv in mapa.OrderBy(k => k.Key))
                    {
                        string nom = kv.Key;
                        // The tick shows the group's own value when the group has a map that holds
                        // this name, and the general value otherwise.
                        bool activa = aj.Estrategias != null && aj.Estrategias.TryGetValue(nom, out bool v) ? v : kv.Value;
                        var it = new MenuItem { Header = nom, IsCheckable = true, IsChecked = activa };
                        it.Click += (s2, e2) =>
                        {
                            // The first toggle in inherit mode copies the whole general map, so
                            // the other strategies keep their present general values from then on
                            // and no longer follow later general changes.
                            if (aj.Estrategias == null)
                                aj.Estrategias = new Dictionary<string, bool>(addon.GetEstrategias());
                            // Once this group has its own map, a strategy missing from it takes
                            // its general value when toggled, as the check and the summary show it.
                            // The copy taken just above holds every strategy the addon knows, so
                            // this fallback only matters for a name added after the copy was made.
                            bool cur = aj.Estrategias.TryGetValue(nom, out bool x) ? x : kv.Value;
                            aj.Estrategias[nom] = !cur;
                            btn.Content = EstrResumenGrupo(aj);
                        };
                        menu.Items.Add(it);
                    }
                }
                menu.Items.Add(new Separator());
                var nota = new MenuItem { Header = JBTexts.TG("⚠ Pulsa GUARDAR Y APLICAR para que el cambio rija"), IsEnabled = false };
                nota.FontSize = 11;
                menu.Items.Add(nota);
                // The menu is opened in code and placed on the button rather than attached to it,
                // so it opens on a left click.
                menu.PlacementTarget = btn; menu.IsOpen = true;
            }
            catch (Exception ex) { LogLocal("Aduana grupo ERROR: " + ex.Message); }
        }

        // Pinta la vigilancia del Centinela. Se rellena solo si hay algo que contar.
        private void PintarCentinela() { RellenarCentinela(); }

        // Las cerradas hoy (Centinela) cambian sin tocar esta pestana: refresco PASIVO.
        // Solo lee el sello y repinta esas lineas (NO reconstruye la tabla,
        // asi no se mueve el scroll ni se pisa lo que estes editando).
        private void RefrescarCentinelaUi()
        {
            // The counter may wrap instead of throwing; only calls where it is a multiple of five
            // repaint, so calls 1 to 4 return and call 5 repaints.
            unchecked { ticksCentinelaUi++; }
            if (ticksCentinelaUi % 5 != 0) return;   // solo una de cada 5 llamadas
            if (centinelaCaja == null) return;
            RellenarCentinela();
        }

        /// <summary>
        /// Clears the Centinela box and repaints it from one JRCentinela.Estado snapshot: the plan
        /// line first, then today's closed accounts, then alignment warnings from the addon. Errors
        /// are swallowed, which can leave the box empty after the clear.
        /// </summary>
        private void RellenarCentinela()
        {
            try
            {
                if (centinelaCaja == null) return;   // no hay panel de Centinela: nada que hacer
                centinelaCaja.Children.Clear();
                var cen = centinelaCaja;
                JRCentinelaEstado e = JRCentinela.Estado();
                // With no Centinela files and nothing closed today the whole border is hidden, not
                // just emptied.
                if (!e.HayFicheros && e.CerradasHoy.Count == 0)
                {
                    if (centinelaBorder != null) centinelaBorder.Visibility = Visibility.Collapsed;
                    return;
                }
                if (centinelaBorder != null) centinelaBorder.Visibility = Visibility.Visible;
                var lineas = new List<string>();
                string planLinea;
                if (e.Sellado)
                {
                    // Only sealed accounts that are a master or slave in this window's rows are
                    // named; other sealed accounts are left out.
                    var selladas = rows.Where(r => (r.IsMaster || r.IsSlave) && e.Selladas.Contains(r.Name))
                                   .Select(r => r.Name).ToList();
                    planLinea = "🔏 " + JBTexts.TG("Centinela: plan SELLADO")
                        + (selladas.Count > 0 ? " · " + JBTexts.TG("cuentas selladas aqui") + ": "
                            + string.Join(", ", selladas) + " (" + JBTexts.TG("su tope de Guardian solo registra") + ")" : "");
                }
                else
                    planLinea = "🔓 " + (e.Cargado ? JBTexts.TG("Centinela: sin sellar (Guardian aplica sus reglas)")
                                                   : JBTexts.TG("Centinela: no cargado en este NinjaTrader (Guardian aplica sus reglas)"));
                // Accounts closed today are listed by the keys of the CerradasHoy map.
                if (e.CerradasHoy.Count > 0)
                    lineas.Add("🔒 " + JBTexts.TG("Cerradas hoy por el Centinela (no se les replica nada que abra)") + ": "
                        + string.Join(", ", e.CerradasHoy.Keys));
                var avisosAlin = addon.AvisosAlineado();
                cen.Children.Add(new TextBlock
                {
                    Text = planLinea,
                    Foreground = TextMain, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 0, 4, 2)
                });
                foreach (var l in lineas)
                    cen.Children.Add(new TextBlock
                    {
                        Text = l, Foreground = TextMuted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 0, 4, 2)
                    });
                // The alignment warning is added only when the addon reports at least one item,
                // each on its own indented line.
                if (avisosAlin.Count > 0)
                    cen.Children.Add(new TextBlock
                    {
                        Text = "⛔ " + JBTexts.TG("ALINEADO: iguala tu stop de emergencia con el sello del Centinela. Mientras no se iguale, esa familia NO se engancha.")
                            + "\n   · " + string.Join("\n   · ", avisosAlin),
                        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x66)), FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(4, 2, 4, 6)
                    });
            }
            catch { }
        }

        // Refresco en vivo del P&L de cada grupo y su ESTADO (pausado / vigilando /
        // TOPE ROTO / PANICO), a partir de las filas de cuentas: solo esos labels de
        // texto, la tabla NO se reconstruye.
        private void ActualizarGruposVivo()
        {
            try
            {
                // Nothing to update when the cards were not built, such as in classic mode or
                // before the first rebuild.
                if (grupoVivoTxt.Count == 0) return;     // ningun panel de grupos visible
                var cfg = addon.Config;
                string err;
                foreach (var g in GruposDesdeFilas(out err))
                {
                    TextBlock t;
                    TextBlock est;
                    // A group from the rows with no card built yet, such as one added since the
                    // last rebuild, is skipped rather than shown.
                    if (!grupoVivoTxt.TryGetValue(g.Nombre, out t)) continue;
                    if (!grupoEstadoTxt.TryGetValue(g.Nombre, out est)) continue;
                    var aj = AjustesDe(g.Nombre);
                    // The group's accounts are its slaves plus its master; the set removes
                    // duplicates, so an account listed twice counts once in the sums.
                    var nombres = new HashSet<string>(g.Esclavas.Select(r => r.Name)) { g.Master };
                    var cuentasG = rows.Where(r => nombres.Contains(r.Name)).ToList();
                    double sumaG = cuentasG.Sum(r => r.PnlTotal);
                    // Worst account is capped at zero, so an all-winning group shows $0.00. With
                    // P&L +120, -80 and +30 the sum is $70.00 and the worst is -$80.00.
                    double peorG = cuentasG.Count > 0 ? Math.Min(0, cuentasG.Min(r => r.PnlTotal)) : 0;
                    // The group's own cap wins when above zero, else the general cap from config,
                    // else zero, which shows "no cap".
                    double topeG = aj.MaxPerdidaCuenta > 0 ? aj.MaxPerdidaCuenta
                                 : (cfg != null ? cfg.MaxPerdidaCuenta : 0);
                    // Money uses an explicit minus before the dollar sign, giving "-$80.00", and
                    // the cap is rounded to whole dollars by the "0" format.
                    t.Text = JBTexts.TG("Hoy") + ": " + sumaG.ToString("$#,##0.00;-$#,##0.00")
                        + "   ·   " + JBTexts.TG("peor cuenta") + ": " + peorG.ToString("$#,##0.00;-$#,##0.00")
                        + (topeG > 0 ? "  /  " + JBTexts.TG("tope") + " -" + topeG.ToString("0") + " $"
                           + (aj.TopeSoloRegistro ? " (" + JBTexts.TG("solo aviso") + ")" : "")
                           : "  ·  " + JBTexts.TG("sin tope"));
                    // Estado (por prioridad: panico > tope roto > sin guardar > pausado > sin enganchar > replicando > parado)
                    var grCfg = (JRGrupos.HayGrupos(cfg) ? cfg.Grupos.FirstOrDefault(x => x != null
                        && string.Equals((x.Nombre ?? "").Trim(), g.Nombre, StringComparison.OrdinalIgnoreCase)) : null);
                    string txt; Color col;
                    if (addon.GrupoEnPanico(g.Nombre))
                    { txt = "🟠 " + JBTexts.TG("PANICO · guardia activa"); col = Color.FromRgb(0xE8, 0x9A, 0x3C); }
                    else if (addon.GrupoConTopeDisparado(g.Nombre))
                    { txt = "🛑 " + JBTexts.TG("TOPE ROTO"); col = Color.FromRgb(0xFF, 0x6B, 0x66); }
                    else if (grCfg == null)
                    { txt = "✎ " + JBTexts.TG("SIN GUARDAR"); col = Color.FromRgb(0xE8, 0xC3, 0x6A); }
                    else if (!grCfg.Activo)
                    { txt = "⏸ " + JBTexts.TG("PAUSADO"); col = Color.FromRgb(0x8B, 0x98, 0xA5); }
                    else if (cfg != null && cfg.Enabled && addon.MotivoFamiliaPendiente(g.Master) != null)
                    {
                        string mp = addon.MotivoFamiliaPendiente(g.Master);
                        // Long reasons are cut to their first 90 characters plus an ellipsis, so a
                        // 120-character reason shows 90 characters and "…".
                        txt = "⏳ " + JBTexts.TG("SIN ENGANCHAR") + ": " + (mp.Length > 90 ? mp.Substring(0, 90) + "…" : mp);
                        col = Color.FromRgb(0xE8, 0xC3, 0x6A);
                    }
                    else if (cfg != null && cfg.Enabled && addon.FamiliaEnganchada(g.Master))
                    { txt = "🟢 " + JBTexts.TG("REPLICANDO"); col = Color.FromRgb(0x35, 0xC4, 0x6A); }
                    else { txt = "⚪ " + JBTexts.TG("PARADO"); col = Color.FromRgb(0x8B, 0x98, 0xA5); }
                    est.Text = txt;
                    // A new brush each time sets only the colour chosen for the state; the label's
                    // text and colour are the only things changed here.
                    est.Foreground = new SolidColorBrush(col);
                }
            }
            catch { /* el panel es informativo: jamas debe romper la ventana */ }
        }
    }
}
