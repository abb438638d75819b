using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Historial de P&L por cuenta: un CSV por cuenta en la carpeta de usuario de NinjaTrader
    // (elbeno-historial-<cuenta>.csv), una fila por muestra (una por minuto como mucho).
    public static class JRHistorial
    {
        public class Punto
        {
            public DateTime T;
            public double Total;
        }

        const string Cabecera = "fecha,total,realizado,flotante,cash,operaciones,contratos";
        const string FormatoFecha = "yyyy-MM-dd HH:mm:ss";
        static readonly object candado = new object();

        public static string Ruta(string cuenta)
        {
            // Caracteres que no valen en un nombre de fichero -> '_'.
            string nombre = new string((cuenta ?? "").Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            return Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "elbeno-historial-" + nombre + ".csv");
        }

        public static void Anotar(string cuenta, DateTime t, double total, double realizado, double flotante,
            double cash, int operaciones, int contratos)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            string fila = string.Join(",", t.ToString(FormatoFecha, ci), total.ToString("0.##", ci), realizado.ToString("0.##", ci),
                flotante.ToString("0.##", ci), cash.ToString("0.##", ci), operaciones.ToString(ci), contratos.ToString(ci));
            string ruta = Ruta(cuenta);
            lock (candado)
            {
                // El fichero nuevo empieza con la cabecera (se exporta tal cual).
                if (!File.Exists(ruta)) File.AppendAllText(ruta, Cabecera + Environment.NewLine);
                File.AppendAllText(ruta, fila + Environment.NewLine);
            }
        }

        // Las filas del fichero en orden; sin fichero, lista vacia. Lineas que no se entienden
        // (la cabecera) se saltan.
        public static List<Punto> Leer(string cuenta)
        {
            List<Punto> res = new List<Punto>();
            string ruta = Ruta(cuenta);
            string[] lineas;
            lock (candado)
            {
                if (!File.Exists(ruta)) return res;
                lineas = File.ReadAllLines(ruta);
            }
            foreach (string l in lineas)
            {
                string[] p = l.Split(',');
                DateTime t;
                double total;
                if (p.Length < 2
                    || !DateTime.TryParseExact(p[0], FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                    || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out total)) continue;
                res.Add(new Punto { T = t, Total = total });
            }
            return res;
        }

        // { operaciones, contratos } del dia en la cuenta, contados como UpdateStats: se
        // recorre la posicion neta en orden de tiempo; una operacion cuando sale de plana,
        // contratos cuando crece el tamano. Cuenta ausente: {0, 0}.
        public static int[] LeerConteo(string cuenta)
        {
            Account acc;
            lock (Account.All) acc = Account.All.FirstOrDefault(a => a.Name == cuenta);
            if (acc == null) return new[] { 0, 0 };
            List<Execution> todas;
            lock (acc.Executions) todas = acc.Executions.ToList();
            DateTime hoy = DateTime.Now.Date;
            int ops = 0, net = 0, contratos = 0;
            foreach (Execution ex in todas.Where(x => x != null && x.Time.Date == hoy).OrderBy(x => x.Time))
            {
                int prev = net;
                net += (ex.MarketPosition == MarketPosition.Long ? ex.Quantity : -ex.Quantity);
                if (prev == 0 && net != 0) ops++;
                if (Math.Abs(net) > Math.Abs(prev)) contratos += Math.Abs(net) - Math.Abs(prev);
            }
            return new[] { ops, contratos };
        }
    }
}
