using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Lectura del sello del Centinela: el fichero JSON que la herramienta de control de
    // cuentas deja en Dir (centinela.json). Se lee de nuevo solo si el fichero cambia
    // (fecha de escritura y tamano): se consulta desde el timer de 500 ms y en cada pase
    // de enganche.
    public static class JRCentinela
    {
        public const string Fichero = "centinela.json";

        // Carpeta del fichero (la fija Configure); de partida, la carpeta de usuario de NinjaTrader.
        public static string Dir { get; set; } = NinjaTrader.Core.Globals.UserDataDir;

        static readonly object candado = new object();
        static string rutaLeida;
        static DateTime fechaLeida;
        static long tamLeido = -1;
        static Dictionary<string, object> raizLeida;

        public static JRCentinelaEstado Estado()
        {
            JRCentinelaEstado est = new JRCentinelaEstado();
            try
            {
                if (string.IsNullOrEmpty(Dir)) return est;
                string ruta = Path.Combine(Dir, Fichero);
                FileInfo fi = new FileInfo(ruta);
                if (!fi.Exists) return est;        // sin ficheros: estado vacio, no es error
                est.HayFicheros = true;
                Dictionary<string, object> raiz;
                lock (candado)
                {
                    if (ruta != rutaLeida || fi.LastWriteTimeUtc != fechaLeida || fi.Length != tamLeido)
                    {
                        string json;
                        using (FileStream fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (StreamReader sr = new StreamReader(fs))
                            json = sr.ReadToEnd();
                        // Solo se guarda lo leido bien: un fallo se reintenta en la proxima llamada.
                        raizLeida = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json)
                            ?? new Dictionary<string, object>();
                        rutaLeida = ruta; fechaLeida = fi.LastWriteTimeUtc; tamLeido = fi.Length;
                    }
                    raiz = raizLeida;
                }
                Rellenar(est, raiz, DateTime.Now);
                est.Cargado = true;
            }
            catch (Exception ex)
            {
                JRCentinelaEstado vacio = new JRCentinelaEstado();
                vacio.HayFicheros = est.HayFicheros;
                vacio.Error = Fichero + ": " + ex.Message;
                return vacio;
            }
            return est;
        }

        // Pasa la raiz del JSON al estado. Las cerradas cuentan solo hasta su reset ("Hasta").
        static void Rellenar(JRCentinelaEstado est, Dictionary<string, object> raiz, DateTime ahora)
        {
            est.Sellado = Bool(raiz, "Sellado");
            est.Pro = Bool(raiz, "Pro");
            foreach (string c in Lista(raiz, "Selladas")) est.Selladas.Add(c);
            foreach (string c in Lista(raiz, "Fuera")) est.Fuera.Add(c);
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in Mapa(raiz, "Lim"))
            {
                est.Lim[kv.Key] = new JRLimCentinela
                {
                    TopeDia = Convert.ToDouble(Valor(kv.Value, "TopeDia") ?? 0, CultureInfo.InvariantCulture),
                    MaxOps = Convert.ToInt32(Valor(kv.Value, "MaxOps") ?? 0, CultureInfo.InvariantCulture),
                    MaxContratosDia = Convert.ToInt32(Valor(kv.Value, "MaxContratosDia") ?? 0, CultureInfo.InvariantCulture),
                    Grupo = Valor(kv.Value, "Grupo") as string ?? ""
                };
            }
            foreach (KeyValuePair<string, Dictionary<string, object>> kv in Mapa(raiz, "Cerradas"))
            {
                DateTime desde = Fecha(kv.Value, "Desde") ?? ahora.Date;
                // Sin "Hasta", cerrada hasta el final del dia del cierre.
                DateTime hasta = Fecha(kv.Value, "Hasta") ?? desde.Date.AddDays(1);
                if (ahora >= hasta) continue;
                est.CerradasHoy[kv.Key] = "desde las " + desde.ToString("HH:mm", CultureInfo.InvariantCulture)
                    + ", hasta el reset " + hasta.ToString("dd-MM HH:mm", CultureInfo.InvariantCulture);
            }
        }

        static object Valor(Dictionary<string, object> d, string clave)
        {
            object o;
            return d != null && d.TryGetValue(clave, out o) ? o : null;
        }

        static bool Bool(Dictionary<string, object> d, string clave)
        {
            return Valor(d, clave) is bool && (bool)Valor(d, clave);
        }

        static IEnumerable<string> Lista(Dictionary<string, object> d, string clave)
        {
            IEnumerable arr = Valor(d, clave) as IEnumerable;
            if (arr == null || arr is string) yield break;
            foreach (object o in arr)
                if (o is string && ((string)o).Length > 0) yield return (string)o;
        }

        static IEnumerable<KeyValuePair<string, Dictionary<string, object>>> Mapa(Dictionary<string, object> d, string clave)
        {
            Dictionary<string, object> m = Valor(d, clave) as Dictionary<string, object>;
            if (m == null) yield break;
            foreach (KeyValuePair<string, object> kv in m)
                yield return new KeyValuePair<string, Dictionary<string, object>>(kv.Key, kv.Value as Dictionary<string, object>);
        }

        static DateTime? Fecha(Dictionary<string, object> d, string clave)
        {
            object o = Valor(d, clave);
            if (o is DateTime) return (DateTime)o;
            string s = o as string;
            if (string.IsNullOrEmpty(s)) return null;
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        // Una linea por cuenta sellada en la que Guardian es MAS ESTRICTO que el sello: su
        // tope de perdida del dia o su cupo de contratos cortaria antes que el Centinela.
        // Un valor 0 es "sin limite". Vacia si no hay sello o todo esta alineado.
        public static List<string> Desalineos(ReplicatorConfig c, JRCentinelaEstado est, IEnumerable<string> cuentas)
        {
            List<string> res = new List<string>();
            if (c == null || est == null || !est.Sellado || cuentas == null) return res;
            foreach (string cuenta in cuentas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                JRLimCentinela lim;
                if (!est.EsSellada(cuenta) || !est.Lim.TryGetValue(cuenta, out lim) || lim == null) continue;
                List<string> motivos = new List<string>();
                double tope = TopePerdida(c, cuenta);
                if (MasEstricto(tope, lim.TopeDia))
                    motivos.Add(string.Format(CultureInfo.InvariantCulture, "stop de emergencia -{0:0}$ (sello {1})",
                        tope, lim.TopeDia > 0 ? "-" + lim.TopeDia.ToString("0", CultureInfo.InvariantCulture) + "$" : "sin tope"));
                int micros, minis;
                JRGrupos.TopesContratos(c, cuenta, out micros, out minis);
                string cupoSello = lim.MaxContratosDia > 0 ? lim.MaxContratosDia + " contratos/dia" : "sin cupo";
                if (MasEstricto(micros, lim.MaxContratosDia))
                    motivos.Add("cupo " + micros + " MICRO (sello " + cupoSello + ")");
                if (MasEstricto(minis, lim.MaxContratosDia))
                    motivos.Add("cupo " + minis + " MINI (sello " + cupoSello + ")");
                if (motivos.Count > 0) res.Add(cuenta + ": " + string.Join("; ", motivos));
            }
            return res;
        }

        // Guardian (g) corta antes que el sello (s): g tiene limite y s no, o g es menor.
        static bool MasEstricto(double g, double s)
        {
            return g > 0 && (s <= 0 || g < s);
        }

        // Tope de perdida del dia que Guardian vigila en la cuenta (como VigilarTope): sin
        // grupos el global; con grupos el de su grupo (o el global si el grupo no tiene), y
        // si esta en varios, el mas estricto.
        static double TopePerdida(ReplicatorConfig c, string cuenta)
        {
            if (!JRGrupos.HayGrupos(c)) return c.MaxPerdidaCuenta;
            List<double> topes = JRGrupos.Efectivos(c)
                .Where(g => g.Cuentas().Contains(cuenta, StringComparer.OrdinalIgnoreCase))
                .Select(g => g.MaxPerdidaCuenta > 0 ? g.MaxPerdidaCuenta : c.MaxPerdidaCuenta)
                .Where(t => t > 0).ToList();
            return topes.Count > 0 ? topes.Min() : 0;
        }
    }
}
