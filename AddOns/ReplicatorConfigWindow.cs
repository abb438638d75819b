/*
 * Holds a slice of the add-on's configuration window: a static button styler, the self-update
 * flow, vector-drawn flags and section icons, and a tooltip helper for grid column headers.
 * ComprobarActualizacion asks the server for the published version on a pool thread. If that
 * version is newer than MI_VERSION, it hands the result to the UI thread, where
 * MostrarAvisoActualizacion fills barraActualizacion with a notice and a button. After the user
 * confirms, LanzarActualizador downloads and checks the zip and writes a PowerShell script that
 * swaps the DLL once NinjaTrader has exited. It then closes the Control Center. barraActualizacion
 * must already exist when the notice arrives, or the notice is silently dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.AddOns;
using NinjaTrader.Core.FloatingPoint;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using System.Windows.Shapes;

namespace NinjaTrader.NinjaScript.AddOns
{
    public partial class ReplicatorConfigWindow : Window
    {
		private readonly ElbenoReplicator addon;

		private DataGrid grid;
        private TextBox logBox;
        private bool replEnabled;
        private bool enabledMotor;   // ultimo Enabled visto en la config del motor
        private TextBox topeBox;
        private TextBox slGuardBox;
        private ComboBox instrumentosBox;
		private ComboBox idiomaCombo;
		private TextBox topeMinisBox;
		private TextBox topeMicrosBox;
        private PasswordBox licenciaBox;
        private CheckBox porteroCheck;

        private Button panicBtn;

        // ── Actualizaciones
        private const string MI_VERSION = "3.3.3"; // versión de ESTE archivo — súbela a cada cambio que saques
        /// <summary>
        /// MostrarAvisoActualizacion returns without doing anything while this is null. The bar has
        /// to be built before the version check's answer reaches the UI thread.
        /// </summary>
        private Border barraActualizacion;

        // ── Botón de emergencia sobre la cinta ROJA de tope ──
        private Button btnRearmarTope;
        private Border cintaTope;                  // la cinta roja del tope de contratos, con el botón dentro
        private TextBlock cintaTopeTxt;            // su texto: tope alcanzado o cuentas sin cupo hoy
        private DispatcherTimer cintaTopeTimer;    // hasta cuándo la cinta ES roja

        // ── Menú lateral + indicadores (escudo, cinta de tope, logo) ──
        private Border tarjetaPanel;                                   // la cabecera con el logo y los indicadores
        private Action<bool> ultimoPlegar;                             // para reaplicarlo tras recrear la tarjeta
        private Action refrescarResumenAjustes;                        // la tirita de "ajustes de riesgo" del panel plegado
        private int ticksVivo;
        private Border replToggle;                                     // el pill ACTIVO/PARADO de la cabecera
        private TextBlock replToggleText;
        private TextBlock statusText;                                  // literal actual ("ACTIVO"/"PARADO") para releer el idioma
        private Border statusPill;                                     // la píldora de "ACTIVO/PARADO" (color por dentro)
        private Border escudo;                                         // la ficha de ESTADO DE PROTECCIÓN
        private TextBlock escudoIco, escudoEstado, escudoSub;          // sus tres textos
        private TextBlock cintaText;                                   // el mensaje de la cinta de tope
        private TranslateTransform cintaTT;                            // su desplazamiento
        private Border topeFill, topeTrack;                            // la barrita de % de pérdida y el pasillo por el que corre
        private TextBlock topeTxt;                                     // el texto del % de pérdida
        private Border overlayMuerto;                                  // el cartel "GUARDIÁN MUERTO" sobre TODA la ventana

        private const int LogMaxLines = 60;

        private DispatcherTimer statsTimer;

        // ── Selección de grupos del Anti atropello ──
        private StackPanel gruposPanel;
        private bool refrescoGruposPendiente;
        private bool ultimoPanicoGrupoUi;

        // ── Índice de cuerpos en vivo
        private StackPanel centinelaCaja;
        private int ticksCentinelaUi;

        private Border centinelaBorder;

        

        /// <summary>
        /// Replaces the button's whole template with a rounded Border, so the default WPF button
        /// chrome, including its hover and pressed looks, no longer applies. Colours and padding
        /// come only from the properties set here.
        /// </summary>
        internal static void EstiloBoton(Button b, Color c1, Color c2)
        {
            // A vertical gradient: relative points (0,0) to (0,1) run top to bottom, with c1 at
            // the top and c2 at the bottom.
            LinearGradientBrush lg = new LinearGradientBrush();
            lg.StartPoint = new Point(0,0);
            lg.EndPoint = new Point(0,1);
            lg.GradientStops.Add(new GradientStop(c1, 0));
            lg.GradientStops.Add(new GradientStop(c2, 1));
            b.Background = lg;
            b.Foreground = Brushes.White;
            b.FontWeight = FontWeights.Bold;
            b.Cursor = Cursors.Hand;
            b.BorderThickness = new Thickness(0);
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            // The Border takes its Background from the button itself (TemplatedParent). The
            // gradient set above shows through, and any later change to b.Background is also
            // reflected.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the content's Margin, so a Padding like (14,5,14,5)
            // still spaces the text inside the custom template.
            cp.SetBinding(FrameworkElement.MarginProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.AppendChild(cp);
            b.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        // ── Descarga la versión nueva y lanza un script FUERA de NinjaTrader que la instala cuando éste se ha cerrado.
        private void LanzarActualizador(string url, string nombreDll, Button boton, string sha = null)
        {
            // All the work runs on a pool thread so the blocking download does not freeze the
            // window. Anything that touches controls goes back through a Dispatcher.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Uses a fixed temp folder, reused on every attempt. The old zip is removed
                    // first so an earlier download cannot be mistaken for this one.
                    string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ElbenoGuardian-update");
                    System.IO.Directory.CreateDirectory(tmp);
                    string zip = System.IO.Path.Combine(tmp, "nuevo.zip");
                    if (System.IO.File.Exists(zip)) System.IO.File.Delete(zip);
                    // DownloadFile blocks until it finishes. A network error, or a null url,
                    // throws and ends in the catch at the bottom, which re-enables the button as a
                    // retry.
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                        wc.DownloadFile(url, zip);

                    // El zip tiene que ser el que ha preparado la web, nada de ficheros cambiados por el camino.
                    if (!string.IsNullOrWhiteSpace(sha))
                    {
                        // Runs only when a hash was published. BitConverter gives uppercase hex
                        // with dashes, so the dashes are stripped and both sides are lowercased
                        // and trimmed; case and surrounding spaces in the published value do not
                        // matter. On a mismatch the exception skips the script entirely and
                        // nothing is installed.
                        string real;
                        using (System.Security.Cryptography.SHA256 x = System.Security.Cryptography.SHA256.Create())
                        using (System.IO.FileStream zs = System.IO.File.OpenRead(zip))
                            real = BitConverter.ToString(x.ComputeHash(zs)).Replace("-", "").ToLowerInvariant();
                        if (real != sha.Trim().ToLowerInvariant())
                            throw new Exception("el zip descargado no coincide con el publicado (sha256)");
                    }

                    // The script copies the new DLL into bin\Custom under the user data folder.
                    // The running process's own executable path is kept so the script can start it
                    // again.
                    string userDir = NinjaTrader.Core.Globals.UserDataDir;
                    string custom = System.IO.Path.Combine(userDir, "bin", "Custom");
                    string exe = Process.GetCurrentProcess().MainModule.FileName;

                    string script = System.IO.Path.Combine(tmp, "actualizar.ps1");
                    // For example, nombreDll "Abc" gives the pattern "Abc*.dll". A blank name
                    // falls back to the add-on class's PREFIJO_DLL. Every file matching the
                    // pattern in Custom is deleted before the copy.
                    string patron = (string.IsNullOrWhiteSpace(nombreDll) ? ElbenoReplicator.PREFIJO_DLL : nombreDll) + "*.dll";
                    // Comillas simples dobladas = escape oficial de PowerShell dentro de una cadena literal.
                    Func<string, string> L = (t) => "'" + t.Replace("'", "''") + "'";

                    var sb = new System.Text.StringBuilder();
                    // With errors silenced, the script never stops on its own. That is why
                    // deletion and copy success are checked explicitly below with Test-Path and
                    // $?.
                    sb.AppendLine("$ErrorActionPreference='SilentlyContinue'");
                    // Each message goes both to the console window and to guardian-update.log in
                    // the user data folder, so the outcome can still be read after the window
                    // closes.
                    sb.AppendLine("$log=" + L(System.IO.Path.Combine(userDir, "guardian-update.log")));
                    sb.AppendLine("function L($m){ $t=(Get-Date).ToString('yyyy-MM-dd HH:mm:ss'); Write-Host \"$t $m\"; Add-Content -Path $log -Value \"$t $m\" }");
                    sb.AppendLine("L 'Elbeno Guardian - actualizando, no cierres esta ventana / updating, do not close this window'");
                    sb.AppendLine("L 'Esperando a que NinjaTrader se cierre (si pregunta si quieres salir, di que SI)...'");
                    // Polls once a second for up to 180 seconds (about three minutes), writing a
                    // reminder every 30 seconds.
                    sb.AppendLine("$i=0; while ((Get-Process NinjaTrader -ErrorAction SilentlyContinue) -and $i -lt 180) { Start-Sleep 1; $i++; if ($i % 30 -eq 0) { L 'Sigo esperando a que se cierre NinjaTrader...' } }");
                    // If NinjaTrader is still running after the wait, the script stops before
                    // touching any file, so a locked DLL is never half-replaced.
                    sb.AppendLine("if (Get-Process NinjaTrader -ErrorAction SilentlyContinue) { L 'NinjaTrader sigue abierto: NO se instala nada. Cierralo y vuelve a pulsar Actualizar / NinjaTrader is still open: nothing was installed. Close it and press Update again.'; Start-Sleep 15; exit }");
                    sb.AppendLine("Start-Sleep 2"); // margen para que libere los ficheros
                    // The extraction folder is wiped first because ExtractToDirectory fails when
                    // the files it writes already exist, as they would after an earlier attempt.
                    sb.AppendLine("$zip=" + L(zip) + "; $dest=" + L(System.IO.Path.Combine(tmp, "extraido")));
                    sb.AppendLine("Remove-Item $dest -Recurse -Force -ErrorAction SilentlyContinue");
                    sb.AppendLine("Add-Type -AssemblyName System.IO.Compression.FileSystem");
                    sb.AppendLine("[IO.Compression.ZipFile]::ExtractToDirectory($zip,$dest)");
                    // Only the first DLL found anywhere in the zip, subfolders included, is
                    // installed. Any other DLLs in the archive are ignored.
                    sb.AppendLine("$nuevo = Get-ChildItem $dest -Filter *.dll -Recurse | Select-Object -First 1");
                    sb.AppendLine("$custom=" + L(custom));
                    sb.AppendLine("if ($nuevo) {");
                    sb.AppendLine("  Unblock-File $nuevo.FullName"); // por si la DLL entra con la marca de descargada de internet
                    // Borrar lo viejo con comprobación: si NinjaTrader siguiera bloqueando la DLL, avisamos en vez de
                    // fingir que se ha actualizado.
                    sb.AppendLine("  $fallo=$false; Get-ChildItem $custom -Filter " + L(patron) + " | ForEach-Object { Remove-Item $_.FullName -Force; if (Test-Path $_.FullName) { $fallo=$true; L ('AVISO: no se pudo borrar ' + $_.Name) } }");
                    // The DLL keeps its own name from the zip. A failed copy sets $? to false,
                    // which marks the run as failed so the log does not report success.
                    sb.AppendLine("  Copy-Item $nuevo.FullName -Destination (Join-Path $custom $nuevo.Name) -Force; if (-not $?) { $fallo=$true }");
                    sb.AppendLine("  if ($fallo) { L 'La actualizacion NO se completo (ver avisos). Reintentalo / The update did NOT complete (see warnings). Try again.' } else { L ('Actualizado correctamente: ' + $nuevo.Name) }");
                    sb.AppendLine("} else { L 'No se encontro el archivo nuevo en el zip.' }");
                    sb.AppendLine("Start-Sleep 1");
                    // Starts NinjaTrader again only if nothing has already reopened it in the
                    // meantime.
                    sb.AppendLine("if (-not (Get-Process NinjaTrader -ErrorAction SilentlyContinue)) { L 'Abriendo NinjaTrader...'; Start-Process " + L(exe) + " }");
                    sb.AppendLine("L 'Fin.'; Start-Sleep 5");
                    File.WriteAllText(script, sb.ToString());

                    // PowerShell runs as a separate process, which keeps running after NinjaTrader
                    // exits. The script's waiting loop depends on that.
                    Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"") { UseShellExecute = true });
                    LogLocal("⬆️ ACTUALIZACION: descargada la version nueva. Cerrando NinjaTrader para instalarla...");

                    // This pause runs on the pool thread, so the window stays responsive until the
                    // close request is queued.
                    System.Threading.Thread.Sleep(1200);
                    // Windows can only be closed on the application's UI thread, so the shutdown
                    // is posted to its dispatcher rather than run here.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Se cierra la Control Center; si no se encuentra, se apaga la aplicación entera.
                        bool cerrada = false;
                        try
                        {
                            // Stops at the first Control Center window found. Enumeration errors
                            // are swallowed and fall through to the full shutdown below.
                            foreach (Window w in System.Windows.Application.Current.Windows)
                            {
                                if (w is NinjaTrader.Gui.ControlCenter)
                                {
                                    w.Close();
                                    cerrada = true;
                                    break;
                                }
                            }
                        }
                        catch { }
                        // With no Control Center found, the whole application is shut down. Either
                        // way the script waits for the process to disappear.
                        if (!cerrada)
                        {
                            try { System.Windows.Application.Current.Shutdown(); }
                            catch { }
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // Catches download, hash and script-writing failures. The button was disabled
                    // by the caller, so here it is re-enabled on the window's dispatcher and
                    // relabelled as a retry.
                    LogLocal("⚠️ ACTUALIZACION fallida: " + ex.Message + " — descargala a mano desde descargas-addon.example");
                    this.Dispatcher.BeginInvoke(new Action(() => { boton.IsEnabled = true; boton.Content = JRTexts.T("Reintentar"); }));
                }
            });
        }

        // Comprueba en segundo plano si hay versión nueva. Recibe la parte "manual" del JSON y, si la versión publicada
        // es mayor que la de este archivo, enseña la barra.
        private void ComprobarActualizacion()
        {
            // Fire-and-forget on a pool thread with a 7-second timeout. Every failure, from
            // network to JSON shape, ends silently in the outer catch with no notice.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // The base address comes from the add-on's UrlServidorPublica, with
                    // "/api/version" appended.
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ElbenoReplicator.UrlServidorPublica() + "/api/version");
                    req.Timeout = 7000;
                    string txt;
                    using (System.Net.WebResponse resp = req.GetResponse())
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream()))
                        txt = sr.ReadToEnd();

                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // The reply must be a JSON object holding a "manual" object. Anything else
                    // returns quietly.
                    var root = js.Deserialize<Dictionary<string, object>>(txt);
                    if (root == null || !root.ContainsKey("manual")) return;
                    var m = root["manual"] as Dictionary<string, object>;
                    if (m == null) return;

                    // Each field is optional. A missing key, or a value that is not a string,
                    // gives null, except the notes, which fall back to an empty string.
                    string ultima  = m.ContainsKey("version") ? m["version"] as string : null;
                    string url     = m.ContainsKey("url")     ? m["url"]     as string : null;
                    string notas   = m.ContainsKey("notas")   ? m["notas"]   as string : "";
                    // Notas del aviso en el idioma del usuario ("notas_en", ...) si vienen rellenas; si no, quedan las de "notas".
                    try
                    {
                        // For example, Lang "EN" looks up "notas_en". Spanish, and blank or
                        // non-text translations, keep the base notes.
                        string kn = "notas_" + JRTexts.Lang.ToLowerInvariant();
                        if (JRTexts.Lang != "ES" && m.ContainsKey(kn) && !string.IsNullOrWhiteSpace(m[kn] as string))
                            notas = m[kn] as string;
                    }
                    catch { }
                    string nombreDll = m.ContainsKey("dll")    ? m["dll"]    as string : null;
                    string sha       = m.ContainsKey("sha256") ? m["sha256"] as string : null; // huella del zip, si viene publicada

                    if (string.IsNullOrWhiteSpace(ultima)) return;

                    Version v, actual;
                    // Version compares numerically, part by part. Published 1.10.0 beats local
                    // 1.9.0, where a plain string comparison would get it backwards. An equal or
                    // older published version shows nothing.
                    if (!Version.TryParse(ultima, out v)) return;
                    if (!Version.TryParse(MI_VERSION.Split('-')[0], out actual)) return;   // por si MI_VERSION trae sufijo BETA
                    if (v <= actual) return;

                    // The notice builds WPF controls, so it is marshalled to this window's UI
                    // thread.
                    this.Dispatcher.BeginInvoke(new Action(() => MostrarAvisoActualizacion(ultima, url, notas, nombreDll, sha)));
                }
                catch { /* sin versión publicada o sin conexión: todo sigue igual */ }
            });
        }

        /// <summary>
        /// Builds a fresh DockPanel on each call and assigns it as the bar's Child, so repeated
        /// calls replace the notice instead of stacking it. Any exception leaves the bar as it was.
        /// </summary>
        private void MostrarAvisoActualizacion(string ultima, string url, string notas, string nombreDll, string sha = null)
        {
            try
            {
                if (barraActualizacion == null) return;
                DockPanel dp = new DockPanel { LastChildFill = true };
                Button btn = new Button { Content = JRTexts.T("Actualizar ahora"), Padding = new Thickness(14, 5, 14, 5), FontSize = 12.5, Margin = new Thickness(10, 0, 0, 0) };
                EstiloBoton(btn, Color.FromRgb(0x2E, 0xB8, 0x6B), Color.FromRgb(0x1C, 0x7A, 0x42));
                btn.Click += (s2, e2) =>
                {
                    // Any answer other than Yes aborts, and the button stays enabled for another
                    // try.
                    if (MessageBox.Show(JRTexts.T("Para actualizar hay que CERRAR NinjaTrader un momento; se abrira solo al terminar.\n\nAntes de seguir:\n• cierra tus posiciones o asegurate de que TODAS tienen su stop en el servidor\n• guarda lo que tengas a medias\n\n¿Actualizamos ahora?"),
                        JRTexts.T("Elbeno Guardian — actualizar"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    // The button is disabled before launching so repeated clicks cannot start a
                    // second download. LanzarActualizador re-enables it only if the update fails.
                    btn.IsEnabled = false;
                    btn.Content = JRTexts.T("Actualizando…");
                    LanzarActualizador(url, nombreDll, btn, sha);
                };
                // The button is docked right and added first. With LastChildFill, the text added
                // next takes the remaining width and wraps inside it.
                DockPanel.SetDock(btn, Dock.Right);
                dp.Children.Add(btn);
                // The notes are appended after a dash only when they are not blank.
                dp.Children.Add(new TextBlock { Text = JRTexts.T("⬆️ Hay una versión nueva disponible: ") + ultima + (string.IsNullOrWhiteSpace(notas) ? "" : "  —  " + notas), Foreground = TextMain, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
                barraActualizacion.Child = dp;
                barraActualizacion.Visibility = Visibility.Visible;
            }
            catch { /* si algo falla, el aviso simplemente no se muestra */ }
        }

		



        // Bandera dibujada en vectores, sin imágenes.
        private static System.Windows.UIElement Bandera(string code)
        {
            // A 22×14 canvas, clipped to its bounds. Rectangles are painted in call order, so
            // later ones cover earlier ones.
            Canvas c = new Canvas { Width = 22, Height = 14, ClipToBounds = true, SnapsToDevicePixels = true };
            // Arguments are left, top, width, height, then the three colour bytes of a solid fill.
            Action<double, double, double, double, byte, byte, byte> R = (x, y, w, h, cr, cg, cb) =>
            {
                Rectangle rr = new Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(Color.FromRgb(cr, cg, cb)) };
                Canvas.SetLeft(rr, x); Canvas.SetTop(rr, y); c.Children.Add(rr);
            };
            switch (code)
            {
                case "ES": R(0, 0, 22, 14, 0xAA, 0x15, 0x1B); R(0, 3.5, 22, 7, 0xF1, 0xBF, 0x00); break;   // rojigualda
                // The cross is drawn as wide white bars first, then narrower bars on top of them.
                case "EN": // fondo azul con la cruz blanca y roja (versión simplificada)
                    R(0, 0,   22, 14, 0x01, 0x21, 0x69);
                    R(0, 5,   22, 4,  0xFF, 0xFF, 0xFF);
                    R(9, 0,   4,  14, 0xFF, 0xFF, 0xFF);
                    R(0, 5.8, 22, 2.4, 0xC8, 0x10, 0x2E);
                    R(9.8, 0, 2.4, 14, 0xC8, 0x10, 0x2E);
                    break;
                // Three vertical bands of 22/3 ≈ 7.33. The middle one is 7.34 so the bands add up
                // to exactly 22 with no gap at the right edge.
                case "FR": R(0, 0, 7.33, 14, 0x00, 0x2E, 0x9C); R(7.33, 0, 7.34, 14, 0xFF, 0xFF, 0xFF); R(14.67, 0, 7.33, 14, 0xCE, 0x11, 0x26); break;
                // Three horizontal bands of 14/3 ≈ 4.67, starting at 0, 4.67 and 9.33.
                case "DE": R(0, 0, 22, 4.67, 0x00, 0x00, 0x00); R(0, 4.67, 22, 4.67, 0xDD, 0x00, 0x00); R(0, 9.33, 22, 4.67, 0xFF, 0xCE, 0x00); break;
                case "IT": R(0, 0, 7.33, 14, 0x00, 0x92, 0x46); R(7.33, 0, 7.34, 14, 0xFF, 0xFF, 0xFF); R(14.67, 0, 7.33, 14, 0xCE, 0x2B, 0x37); break;
                // Splits at 8.8, which is 40% of the 22-unit width.
                case "PT": R(0, 0, 8.8, 14, 0x04, 0x6A, 0x38); R(8.8, 0, 13.2, 14, 0xDA, 0x29, 0x1C); break;
                case "PL": R(0, 0, 22, 7, 0xFF, 0xFF, 0xFF); R(0, 7, 22, 7, 0xDC, 0x14, 0x3C); break;
                // The cross bars are off-centre: the vertical bar sits at 6.5–9.5, the horizontal
                // one at 5.5–8.5.
                case "SV": R(0, 0, 22, 14, 0x00, 0x5B, 0x99); R(0, 5.5, 22, 3, 0xFE, 0xCB, 0x00); R(6.5, 0, 3, 14, 0xFE, 0xCB, 0x00); break;
                case "RO": R(0, 0, 7.33, 14, 0x00, 0x2B, 0x7F); R(7.33, 0, 7.34, 14, 0xFC, 0xD1, 0x16); R(14.67, 0, 7.33, 14, 0xCE, 0x11, 0x26); break;
                case "RU": R(0, 0, 22, 4.67, 0xFF, 0xFF, 0xFF); R(0, 4.67, 22, 4.67, 0x00, 0x39, 0xA6); R(0, 9.33, 22, 4.67, 0xD5, 0x2B, 0x1E); break;
                case "ZH": R(0, 0, 22, 14, 0xDE, 0x29, 0x10); R(2, 2, 4, 4, 0xFF, 0xDE, 0x00); break;
            }
            // The 24×16 frame is the 22×14 canvas plus a 1-unit border on each side. A code not
            // listed above gives an empty framed box.
            return new Border { Child = c, Width = 24, Height = 16, BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x48)), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        }

        // ICONO EN VECTORES de cada sección del menú lateral.
        private static System.Windows.UIElement IconoSeccion(string ico)
        {
            // Picks a drawing by which emoji the string contains, checked in the order gear,
            // robot, briefcase. Any other string, including one with no emoji, gets the book.
            Canvas c = new Canvas { Width = 20, Height = 20 };
            Action<System.Windows.Shapes.Shape, double, double> P = (sh, x, y) => { Canvas.SetLeft(sh, x); Canvas.SetTop(sh, y); c.Children.Add(sh); };
            if (ico.Contains("⚙"))
            {
                // Four 4×20 bars turned by 0, 45, 90 and 135 degrees around their own centre
                // (2,10). Placed at x=8, each centre lands on (10,10), which gives eight teeth
                // around the middle.
                for (int i = 0; i < 4; i++)
                {
                    Rectangle d = new Rectangle { Width = 4, Height = 20, RadiusX = 1.4, RadiusY = 1.4, Fill = new SolidColorBrush(Color.FromRgb(0x8E, 0x99, 0xAB)) };
                    d.RenderTransform = new RotateTransform(i * 45, 2, 10);
                    P(d, 8, 0);
                }
                System.Windows.Shapes.Ellipse rueda = new System.Windows.Shapes.Ellipse { Width = 13, Height = 13, Fill = new SolidColorBrush(Color.FromRgb(0xB4, 0xBE, 0xCC)) };
                // A 13-wide disc at 3.5 and a 5.5-wide hole at 7.25 both centre on (10,10). They
                // are drawn after the bars, so they cover the bars' middle.
                P(rueda, 3.5, 3.5);
                System.Windows.Shapes.Ellipse agujero = new System.Windows.Shapes.Ellipse { Width = 5.5, Height = 5.5, Fill = new SolidColorBrush(Color.FromRgb(0x12, 0x18, 0x26)) };
                P(agujero, 7.25, 7.25);
            }
            else if (ico.Contains("🤖")) // ROBOTS -> un ROBOT
            {
                // antena arriba y el cuerpo con ojos y boca
                Rectangle palo = new Rectangle { Width = 2, Height = 4, Fill = new SolidColorBrush(Color.FromRgb(0xD9, 0x53, 0x4F)) };
                P(palo, 9, 1.5);
                System.Windows.Shapes.Ellipse bola = new System.Windows.Shapes.Ellipse { Width = 3.5, Height = 3.5, Fill = new SolidColorBrush(Color.FromRgb(0xD9, 0x53, 0x4F)) };
                // The 3.5-wide ball at x 8.25 centres on x=10, above the 2-wide stick at x 9.
                P(bola, 8.25, 0);
                Rectangle cabeza = new Rectangle { Width = 16, Height = 12.5, RadiusX = 3.5, RadiusY = 3.5, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(0xD9, 0x53, 0x4F)), StrokeThickness = 1.6 };
                P(cabeza, 2, 6);
                System.Windows.Shapes.Ellipse ojoI = new System.Windows.Shapes.Ellipse { Width = 3.4, Height = 3.4, Fill = new SolidColorBrush(Color.FromRgb(0x1F, 0x7A, 0xE0)) };
                P(ojoI, 5.6, 9.4);
                System.Windows.Shapes.Ellipse ojoD = new System.Windows.Shapes.Ellipse { Width = 3.4, Height = 3.4, Fill = new SolidColorBrush(Color.FromRgb(0x1F, 0x7A, 0xE0)) };
                P(ojoD, 11.2, 9.4);
                Rectangle boca = new Rectangle { Width = 6.5, Height = 1.6, RadiusX = 0.8, RadiusY = 0.8, Fill = new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB5)) };
                P(boca, 6.75, 14.6);
            }
            else if (ico.Contains("💼")) // CUENTAS -> un maletín
            {
                Rectangle piquilin = new Rectangle { Width = 7, Height = 4.5, RadiusX = 2, RadiusY = 2, Stroke = new SolidColorBrush(Color.FromRgb(0x5E, 0x3A, 0x1A)), StrokeThickness = 1.6, Fill = Brushes.Transparent };
                P(piquilin, 6.5, 2.5);
                Rectangle caja = new Rectangle { Width = 17, Height = 12, RadiusX = 2.2, RadiusY = 2.2, Fill = new SolidColorBrush(Color.FromRgb(0x8B, 0x5A, 0x2B)), Stroke = new SolidColorBrush(Color.FromRgb(0x5E, 0x3A, 0x1A)), StrokeThickness = 1.2 };
                P(caja, 1.5, 6);
                Rectangle cintura = new Rectangle { Width = 17, Height = 1.4, Fill = new SolidColorBrush(Color.FromRgb(0x5E, 0x3A, 0x1A)) };
                P(cintura, 1.5, 10.5);
                Rectangle cierre = new Rectangle { Width = 3.6, Height = 3.6, RadiusX = 0.8, RadiusY = 0.8, Fill = new SolidColorBrush(Color.FromRgb(0xE8, 0xC3, 0x6A)) };
                P(cierre, 8.2, 9);
            }
            else // GUIAS -> un libro dorado
            {
                Rectangle tapa = new Rectangle { Width = 15, Height = 15, RadiusX = 1.6, RadiusY = 1.6, Fill = new SolidColorBrush(Color.FromRgb(0xE8, 0xC3, 0x6A)), Stroke = new SolidColorBrush(Color.FromRgb(0xB8, 0x93, 0x3C)), StrokeThickness = 1 };
                P(tapa, 2.5, 2.5);
                System.Windows.Shapes.Ellipse lomo = new System.Windows.Shapes.Ellipse { Width = 4.2, Height = 15, Fill = new SolidColorBrush(Color.FromRgb(0xC7, 0xA1, 0x44)) };
                P(lomo, 0.8, 2.5);
                System.Windows.Shapes.Ellipse borde = new System.Windows.Shapes.Ellipse { Width = 4.2, Height = 15, Fill = new SolidColorBrush(Color.FromRgb(0xC7, 0xA1, 0x44)) };
                P(borde, 15, 2.5);
                // Three page lines at y 6, 9.2 and 12.4, each 3.2 apart.
                for (int i = 0; i < 3; i++)
                {
                    Rectangle rm = new Rectangle { Width = 7.5, Height = 1.1, Fill = new SolidColorBrush(Color.FromRgb(0x8A, 0x72, 0x23)) };
                    P(rm, 6.2, 6 + i * 3.2);
                }
            }
            return c;
        }

        // Ayuda (tooltip) en la cabecera de una columna de la rejilla
        private void AyudaCol(DataGridColumn col, string texto)
        {
            // A null column is ignored. grid must already be assigned, since its ColumnHeaderStyle
            // is read next.
            if (col == null) return;
            // Basing the new style on the grid's header style keeps the existing header look and
            // only adds the tooltip. Any HeaderStyle already set on this column is replaced.
            Style st = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), grid.ColumnHeaderStyle);
            st.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, texto));
            col.HeaderStyle = st;
        }
	}
}
