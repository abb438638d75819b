using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
    // Configuracion guardada del replicador.
    public class ReplicatorConfig
    {
        public bool Enabled { get; set; } = true;
        public string Master { get; set; } = "";
        public List<SlaveCfg> Slaves { get; set; } = new List<SlaveCfg>();
        // Portero (v2.7.0). SL de emergencia en TICKS sobre el precio de entrada.
        public bool PorteroSinAtm { get; set; } = true;
        // Centinela v3.3.0: el limite de contratos es por CUENTA (TopeMicros/TopeMinis),
        // AMPLIABLE por grupo.
        public double MaxPerdidaCuenta { get; set; } // 0 = sin limite diario (todos los grupos)
        public int SlEmergenciaTicks { get; set; }   // 0 = usar ajustes (100 por defecto)
        public int TopeMicros { get; set; }          // contratos MICROS permitidos en la cuenta
        public int TopeMinis { get; set; }           // contratos MINIS permitidos en la cuenta
        // Whitelist de activos (v2.7.3): coma-separado (ej. "NQ,ES,GC"). Vacio = TODOS.
        public string Instrumentos { get; set; } = "";
        // MINIS y MICROS son independientes: el interruptor de cada cuenta ahora es del
        // indicador (Configuracion de cuentas). Aqui quedan para lectura heredada.
        public bool UsarMinis { get; set; } = true;
        public bool UsarMicros { get; set; } = true;
        // Idioma/acento de la interfaz del replicador (v3.1.0).
        public string Idioma { get; set; } = "ES"; // ES | CA | EN
        // Licencia (v3.2.0): clave (vacia = FREE).
        public string Licencia { get; set; } = "";
        // v3.3.0: grupos. Vacio = como v3.2.x (todo como un solo grupo). Con Grupos,
        // cada maestra gobierna a sus esclavas y CADA GRUPO tiene su propio interruptor.
        public List<GrupoCfg> Grupos { get; set; } = null;
        // Replicador de bots: aduana general de estrategias (nombre -> aprobada) y avisos
        // de aperturas/cierres de los bots al servidor central.
        public Dictionary<string, bool> Estrategias { get; set; } = null;
        public bool AvisarEntradas { get; set; } = false;

        public static ReplicatorConfig Default()
        {
            // Unlike a plain new instance, the default starts disabled.
            return new ReplicatorConfig { Enabled = false, Master = "", Slaves = new List<SlaveCfg>() };
        }
    }

    // v3.3.0: clasificacion de contratos MICRO / MINI para aplicar el tope de cada tipo.
    public static class JRContratos
    {
        // Raices MICRO por iniciales (sin "M") a traves de toda la lista de NinjaTrader.
        static readonly System.Collections.Generic.HashSet<string> Micros =
            new System.Collections.Generic.HashSet<string>(new[] {
                "MNQ","MES","MYM","M2K","MGC","SIL","MHG","MCL","MNG",
                "MRB","MHO","MAL","MPL","M6A","M6B","M6C","M6E","M6J","M6S",
                "MIR","MSF","MJY","MBT","MET","MBC","MRE",
                "10Y","2YY","5YY","30Y","MZC","MZS","MZW","XC","XK","XW"
            }, System.StringComparer.OrdinalIgnoreCase);

        // Los mini "de letra sola" no empiezan por N/M minuscula. Se listan como
        // respaldo por si una version de NinjaTrader no expone el raiz para pasar
        // por la regla "micro = mini con M delante" (NG/HO/RB -> MNG/MHO/MRB).
        static readonly System.Collections.Generic.HashSet<string> RaicesGrandes =
            new System.Collections.Generic.HashSet<string>(new[] {
                "NQ","ES","YM","RTY","2K","GC","SI","HG","CL","NG","RB","HO","PL","PA","AL",
                "6A","6B","6C","6E","6J","6S","6M","6N","6L","6Z",
                "ZC","ZS","ZW","ZL","ZM","ZN","ZB","ZF","ZT","GE",
                "BTC","ETH"
            }, System.StringComparer.OrdinalIgnoreCase);

        // Micro si: esta en la lista directa, o es un mini con M delante,
        // o una M seguida de un mini de letra sola (respaldo).
        public static bool EsMicro(string raiz)
        {
            // Null or blank roots are treated as MINI by TopeDe and Etiqueta, so they get the
            // minis cap.
            if (string.IsNullOrWhiteSpace(raiz)) return false;
            string r = raiz.Trim();
            if (Micros.Contains(r)) return true;
            // A leading M on a listed large root also counts as micro, e.g. "MNQ" via "NQ" or
            // "MRTY" via "RTY"; length must exceed 1 so "M" alone is never micro.
            if (r.Length > 1 && (r[0] == 'M' || r[0] == 'm')
                && RaicesGrandes.Contains(r.Substring(1))) return true;
            return false;
        }

        public static int TopeDe(string raiz, int topeMicros, int topeMinis)
        {
            // Any root that is not recognised as micro, including unknown ones, gets the minis
            // cap.
            return EsMicro(raiz) ? topeMicros : topeMinis;
        }

        public static string Etiqueta(string raiz)
        {
            return EsMicro(raiz) ? "MICRO" : "MINI";
        }
    }

    public class SlaveCfg
    {
        public string Name { get; set; }
        public double Ratio { get; set; } = 1.0;
        public bool Active { get; set; } = true;
        // Replicador de bots: bots (estrategias) que copia esta esclava; null o vacia = todos.
        public List<string> Bots { get; set; } = null;
    }

    // v3.3.0: un grupo = una maestra + sus esclavas + su propia configuracion
    // (interruptor, interruptores por estrategia, topes opcionales y pico opcional). En el
    // JSON solo se guardan las claves presentes, asi un grupo nuevo hereda los topes globales.
    public class GrupoCfg
    {
        public string Nombre { get; set; } = "";
        public string Master { get; set; } = "";
        public List<SlaveCfg> Slaves { get; set; } = new List<SlaveCfg>();
        public bool Activo { get; set; } = true;
        // nombre de estrategia -> activa (false = NO replica las de esa estrategia)
        public System.Collections.Generic.Dictionary<string, bool> Estrategias { get; set; } = null;
        // estos dos quedan a null (sin clave) cuando el grupo hereda el global
        public int? TopeMicros { get; set; } = null;
        public int? TopeMinis { get; set; } = null;
        public double MaxPerdidaCuenta { get; set; } = 0;
        // v3.3.1: si true, el tope del grupo NO bloquea (solo lo VE y lo registra con un aviso,
        // una vez por cuenta y sesion). Si es false sigue siendo infranqueable.
        public bool TopeSoloRegistro { get; set; } = false;
    }

    // Vista EFECTIVA de un grupo: lo guardado, ya depurado. El replicador solo trabaja
    // con esta vista.
    public class JRGrupoEf
    {
        public string Nombre;
        public bool Implicito; // grupo sintetizado desde Master/Slaves de la raiz (sin Grupos)
        public string Master;
        public List<SlaveCfg> Slaves;
        public bool Activo;
        public System.Collections.Generic.Dictionary<string, bool> Estrategias; // null = todo activo
        public int? TopeMicros;
        public int? TopeMinis;
        public double MaxPerdidaCuenta;
        public bool TopeSoloRegistro;
        public string Etiqueta { get { return Implicito ? "(clasico)" : Nombre; } }

        // Todas las cuentas de un grupo (maestra + esclavas).
        public System.Collections.Generic.IEnumerable<string> Cuentas()
        {
            if (!string.IsNullOrWhiteSpace(Master)) yield return Master;
            if (Slaves != null)
                foreach (var s in Slaves)
                    if (s != null && !string.IsNullOrWhiteSpace(s.Name)) yield return s.Name;
        }
    }

    public static class JRGrupos
    {
        public static bool HayGrupos(ReplicatorConfig c)
        {
            return c != null && c.Grupos != null && c.Grupos.Any(g => g != null);
        }

        // Grupos efectivos (siempre al menos uno). Sin la lista Grupos, el grupo
        // implicito es la maestra y las esclavas de la raiz (modo v3.2.x).
        public static System.Collections.Generic.List<JRGrupoEf> Efectivos(ReplicatorConfig c)
        {
            var l = new System.Collections.Generic.List<JRGrupoEf>();
            // A null config gives an empty list, not one group; callers that iterate get nothing
            // rather than a failure.
            if (c == null) return l;
            if (HayGrupos(c))
            {
                // Null entries in Grupos are dropped here, so a list that holds only nulls behaves
                // as no groups at all (HayGrupos is false) and the implicit root group is used
                // instead.
                foreach (var g in c.Grupos.Where(x => x != null))
                {
                    l.Add(new JRGrupoEf
                    {
                        Nombre = (g.Nombre ?? "").Trim(),
                        Implicito = false,
                        Master = (g.Master ?? "").Trim(),
                        Slaves = (g.Slaves ?? new System.Collections.Generic.List<SlaveCfg>())
                            .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToList(),
                        Activo = g.Activo,
                        Estrategias = g.Estrategias,
                        TopeMicros = g.TopeMicros,
                        TopeMinis = g.TopeMinis,
                        MaxPerdidaCuenta = g.MaxPerdidaCuenta,
                        TopeSoloRegistro = g.TopeSoloRegistro
                    });
                }
            }
            else
            {
                // Without Grupos the root Master and Slaves form one implicit group that is always
                // active, has every strategy on and no group caps, so TopesContratos falls back to
                // the global caps.
                l.Add(new JRGrupoEf
                {
                    Nombre = "",
                    Implicito = true,
                    Master = c.Master ?? "",
                    Slaves = (c.Slaves ?? new System.Collections.Generic.List<SlaveCfg>())
                        .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name)).ToList(),
                    Activo = true,
                    Estrategias = null,
                    TopeMicros = null,
                    TopeMinis = null,
                    MaxPerdidaCuenta = 0,
                    TopeSoloRegistro = false
                });
            }
            return l;
        }

        // Reglas de grupos. Devuelve null = OK; si no, el motivo.
        public static string Validar(ReplicatorConfig c)
        {
            if (!HayGrupos(c)) return null;
            var nombres = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            var esclavaDe = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase); // cuenta -> grupo donde es esclava
            var maestras = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var g in Efectivos(c))
            {
                // Names are trimmed in Efectivos, so a name of only spaces counts as missing and "
                // A" and "a" collide as duplicates (comparison ignores case).
                if (string.IsNullOrWhiteSpace(g.Nombre)) return "hay un grupo sin nombre";
                if (!nombres.Add(g.Nombre)) return "el nombre de grupo '" + g.Nombre + "' esta repetido";
                if (string.IsNullOrWhiteSpace(g.Master)) return "el grupo '" + g.Nombre + "' no tiene maestra";
                maestras.Add(g.Master);
                // An account may be the master of several groups, but a slave in only one;
                // GrupoDeEsclava and TopesContratos depend on that single match.
                foreach (var s in g.Slaves)
                {
                    if (string.Equals(s.Name, g.Master, System.StringComparison.OrdinalIgnoreCase))
                        return "en el grupo '" + g.Nombre + "' la cuenta " + s.Name + " es maestra y esclava a la vez";
                    string otro;
                    if (esclavaDe.TryGetValue(s.Name, out otro))
                        return "la cuenta " + s.Name + " es esclava de dos grupos ('" + otro + "' y '" + g.Nombre + "'); solo puede estar en uno";
                    esclavaDe[s.Name] = g.Nombre;
                }
            }
            // bucle: la que es esclava en un grupo no puede ser maestra de otro
            foreach (var kv in esclavaDe)
                if (maestras.Contains(kv.Key))
                    return "la cuenta " + kv.Key + " es esclava del grupo '" + kv.Value + "' y maestra de otro grupo (bucle de replicas)";
            return null;
        }

        // "Mismo grupo replicador" = misma maestra. Devuelve los grupos efectivos de la
        // familia del grupo dado; lista vacia si no existe.
        public static System.Collections.Generic.List<JRGrupoEf> Familia(ReplicatorConfig c, string nombreGrupo)
        {
            var gs = Efectivos(c);
            // Groups are matched by trimmed name ignoring case; with duplicate names the first one
            // wins, which Validar is meant to prevent.
            var g = gs.FirstOrDefault(x => string.Equals(x.Nombre, nombreGrupo ?? "",
                System.StringComparison.OrdinalIgnoreCase));
            if (g == null) return new System.Collections.Generic.List<JRGrupoEf>();
            // Every group sharing the master counts as the family, including the given group
            // itself and inactive ones.
            return gs.Where(x => string.Equals(x.Master, g.Master, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Grupos efectivos cuya maestra es la cuenta dada.
        public static System.Collections.Generic.List<JRGrupoEf> GruposDeMaestra(
            ReplicatorConfig c, string maestra, bool soloActivos)
        {
            return Efectivos(c).Where(g =>
                (!soloActivos || g.Activo) &&
                string.Equals(g.Master, maestra ?? "", System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Grupo en el que "cuenta" es esclava; null si no esta en ninguno.
        public static JRGrupoEf GrupoDeEsclava(ReplicatorConfig c, string cuenta)
        {
            return Efectivos(c).FirstOrDefault(g =>
                g.Slaves.Any(s => string.Equals(s.Name, cuenta ?? "", System.StringComparison.OrdinalIgnoreCase)));
        }

        // Interruptor de una estrategia en un grupo. Sin entrada en el mapa del grupo = la de
        // la aduana general (c.Estrategias); sin ninguna de las dos = ON.
        // una operacion sin nombre de estrategia siempre se replica.
        public static bool EstrategiaOn(ReplicatorConfig c, JRGrupoEf g, string strat)
        {
            if (strat == null) return true;
            bool on;
            // Only an explicit false entry turns replication off: the group's entry when it has
            // one, else the general one; a null map or unknown strategy name leaves it on. Keys
            // follow the dictionary's own comparer, so matching is case-sensitive unless the map
            // was built otherwise.
            if (g != null && g.Estrategias != null && g.Estrategias.TryGetValue(strat, out on)) return on;
            return c == null || c.Estrategias == null || !c.Estrategias.TryGetValue(strat, out on) || on;
        }

        // Topes en CONTRATOS de una cuenta.
        //  - Esclava de un grupo: SOLO los de SU grupo (no se aplican los de otros grupos).
        //  - Maestra: el mas restrictivo de entre sus grupos.
        // Sin grupos en configuracion, devuelve los globales.
        static int MinPositivo(System.Collections.Generic.IEnumerable<int> v)
        {
            // Zero or negative caps mean no limit and are ignored; if every group is unlimited the
            // result is 0. Example: caps 0, 5 and 3 give 3; caps 0 and 0 give 0.
            var b = v.Where(x => x > 0).ToList();
            return b.Count > 0 ? b.Min() : 0;
        }

        public static void TopesContratos(ReplicatorConfig c, string cuenta, out int micros, out int minis)
        {
            micros = c != null ? c.TopeMicros : 0;
            minis = c != null ? c.TopeMinis : 0;
            if (!HayGrupos(c)) return;
            var g = GrupoDeEsclava(c, cuenta);
            if (g != null)
            {
                // A slave takes only its own group's cap, falling back per field to the global
                // value when the group leaves it null; other groups that share the master are not
                // consulted.
                micros = g.TopeMicros ?? c.TopeMicros;
                minis = g.TopeMinis ?? c.TopeMinis;
                return;
            }
            // Inactive groups are included on purpose here (soloActivos false), so switching a
            // group off does not loosen its master's cap.
            var mios = GruposDeMaestra(c, cuenta, false);
            // An account in no group keeps the global caps set at the top.
            if (mios.Count == 0) return;
            micros = MinPositivo(mios.Select(x => x.TopeMicros ?? c.TopeMicros));
            minis = MinPositivo(mios.Select(x => x.TopeMinis ?? c.TopeMinis));
        }

        // cuenta maestra -> "esclava|ratio|activa,esclava|ratio|activa" de sus grupos
        // activos con maestra; varios grupos de la misma maestra se separan con ";".
        public static System.Collections.Generic.Dictionary<string, string> FirmasPorFamilia(ReplicatorConfig c)
        {
            var d = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (c == null) return d;
            foreach (var g in Efectivos(c).Where(x => x.Activo && !string.IsNullOrWhiteSpace(x.Master)))
            {
                // Ratio and Active are formatted with the current culture, so the same config can
                // yield a different string on a machine with a different decimal separator;
                // compare signatures only within one process.
                string f = string.Join(",", g.Slaves.Select(x => x.Name + "|" + x.Ratio + "|" + x.Active));
                string prev;
                // Several active groups of one master are joined with ";" in list order, so
                // reordering groups changes the signature even with identical contents.
                d[g.Master] = d.TryGetValue(g.Master, out prev) ? prev + ";" + f : f;
            }
            return d;
        }

        // Cuentas que tocan OTROS replicadores (los que estan encendidos): a estas NO se
        // les sincroniza el mapa ni se les paran controles. Devuelve maestras y esclavas
        // aparte (ojo: "esclava" aqui = aparece en el grupo de OTRO, no se toca).
        // cfg = dict devuelto por el lector de configuracion del copiador (crudo de disco).
        public static void CuentasDeOtroReplicador(System.Collections.Generic.Dictionary<string, object> cfg,
            out System.Collections.Generic.HashSet<string> maestras,
            out System.Collections.Generic.HashSet<string> esclavas)
        {
            maestras = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            esclavas = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (cfg == null) return;
            Action<object, System.Collections.Generic.HashSet<string>> anadir = (raw, destino) =>
            {
                var arr = raw as System.Collections.IEnumerable;
                // A string is IEnumerable of chars, so it is excluded explicitly; otherwise a text
                // value would be walked character by character.
                if (arr == null || raw is string) return;
                foreach (var s in arr)
                {
                    var d = s as System.Collections.Generic.IDictionary<string, object>;
                    object o;
                    if (d != null && d.TryGetValue("Name", out o) && o is string && ((string)o).Length > 0)
                        destino.Add((string)o);
                }
            };
            object gr;
            bool tieneGrupos = false;
            if (cfg.TryGetValue("Grupos", out gr) && gr is System.Collections.IEnumerable && !(gr is string))
            {
                foreach (var g in (System.Collections.IEnumerable)gr)
                {
                    var d = g as System.Collections.Generic.IDictionary<string, object>;
                    if (d == null) continue;
                    // Any dictionary entry, even an inactive group, marks the raw config as
                    // grouped, so the root Master/Slaves are then ignored, matching Efectivos.
                    tieneGrupos = true;
                    object act;
                    // Only an explicit boolean false skips the group; a missing or non-boolean
                    // Activo counts as active, as the GrupoCfg default does.
                    if (d.TryGetValue("Activo", out act) && act is bool && !((bool)act)) continue;
                    object m;
                    if (d.TryGetValue("Master", out m) && m is string && ((string)m).Length > 0) maestras.Add((string)m);
                    object s;
                    if (d.TryGetValue("Slaves", out s)) anadir(s, esclavas);
                }
            }
            if (tieneGrupos) return;
            object m2;
            if (cfg.TryGetValue("Master", out m2) && m2 is string && ((string)m2).Length > 0) maestras.Add((string)m2);
            object s2;
            if (cfg.TryGetValue("Slaves", out s2)) anadir(s2, esclavas);
        }

        public static string FamiliaDeCuenta(ReplicatorConfig c, string cuenta)
        {
            foreach (var g in Efectivos(c))
            {
                // Returns the master of the first group that contains the account, either as
                // master or as slave; "" when none. Unlike the other lookups, a null cuenta is not
                // replaced with "".
                if (string.Equals(g.Master, cuenta, StringComparison.OrdinalIgnoreCase)) return g.Master;
                if (g.Slaves.Any(s => string.Equals(s.Name, cuenta, StringComparison.OrdinalIgnoreCase)))
                    return g.Master;
            }
            return "";
        }
    }

    // Topes por cuenta (o por grupo de Mis Cuentas) leidos desde los JSON del Centinela.
    public class JRLimCentinela
    {
        public double TopeDia;           // perdida maxima del dia en USD (0 = sin tope)
        public int MaxOps;               // operaciones/dia (0 sin limite por este eje)
        public int MaxContratosDia;
        public string Grupo = "";
    }

    // Resultado de la lectura de los JSON del Centinela.
    public class JRCentinelaEstado
    {
        public bool HayFicheros;
        public bool Cargado;
        public bool Sellado;
        public bool Pro;
        public HashSet<string> Selladas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, JRLimCentinela> Lim = new Dictionary<string, JRLimCentinela>(StringComparer.OrdinalIgnoreCase);
        // Cuentas cerradas hasta su reset; valor = texto amigable de cuando se cerro.
        public Dictionary<string, string> CerradasHoy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Cuentas que no estan en la licencia activa.
        public HashSet<string> Fuera = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Error;

        public bool EsSellada(string cuenta)
        {
            // Sealed accounts count only while Sellado is set; the Selladas set alone has no
            // effect.
            return Sellado && cuenta != null && Selladas.Contains(cuenta);
        }
        public bool EstaCerrada(string cuenta)
        {
            return cuenta != null && CerradasHoy.ContainsKey(cuenta);
        }
    }
}
