/*
 * Checks how the JRGrupos helpers read a ReplicatorConfig as replication groups, plus the
 * JRContratos symbol helpers and a JSON round trip of the config. The small builders E, G and
 * ConGrupos assemble slaves, groups and configs. Each test then passes one config to a single
 * helper and asserts the result. When Grupos is absent, the root Master and Slaves act as one
 * implicit group. CuentasDeOtroReplicador works on the raw dictionary that JavaScriptSerializer
 * yields, not on typed objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// By default a slave has ratio 1 and is active, which FirmasPorFamilia later shows as
        /// "|1|True".
        /// </summary>
        static SlaveCfg E(string n, double ratio = 1, bool activa = true)
        {
            return new SlaveCfg { Name = n, Ratio = ratio, Active = activa };
        }

        static GrupoCfg G(string nombre, string master, params string[] esclavas)
        {
            return new GrupoCfg { Nombre = nombre, Master = master, Slaves = esclavas.Select(x => E(x)).ToList() };
        }

        static ReplicatorConfig ConGrupos(params GrupoCfg[] gs)
        {
            return new ReplicatorConfig { Grupos = gs.ToList() };
        }

        [Fact]
        public void ValidarAcceptsSoundGroupsAndRefusesEachBrokenRule()
        {
            // Here the root master repeated as its own slave is accepted. The same pairing inside
            // a group ("M" with "m") is refused below.
            Assert.Null(JRGrupos.Validar(new ReplicatorConfig { Master = "A", Slaves = { E("A") } }));
            // Two groups may share a master as long as no slave is in both.
            Assert.Null(JRGrupos.Validar(ConGrupos(G("g1", "M", "S1"), G("g2", "M", "S2"))));

            // Each refusal is a message string. Names are trimmed and compared ignoring case, so
            // "Uno" and " uno " clash. S, a slave of g1 and the master of g2, forms a loop.
            Assert.Contains("sin nombre", JRGrupos.Validar(ConGrupos(G("  ", "M", "S1"))));
            Assert.Contains("repetido", JRGrupos.Validar(ConGrupos(G("Uno", "M", "S1"), G(" uno ", "N", "S2"))));
            Assert.Contains("no tiene maestra", JRGrupos.Validar(ConGrupos(G("g1", " ", "S1"))));
            Assert.Contains("maestra y esclava a la vez", JRGrupos.Validar(ConGrupos(G("g1", "M", "m"))));
            Assert.Contains("esclava de dos grupos", JRGrupos.Validar(ConGrupos(G("g1", "M", "S"), G("g2", "N", "s"))));
            Assert.Contains("bucle", JRGrupos.Validar(ConGrupos(G("g1", "M", "S"), G("g2", "S", "T"))));
        }

        [Fact]
        public void EfectivosWithoutGruposIsOneImplicitGroupFromTheRoot()
        {
            // Blank slave names and null entries are dropped. A Grupos list holding only null
            // counts as having no groups, so the root forms the implicit group, with M listed
            // before S1.
            var c = new ReplicatorConfig { Master = "M", Slaves = { E("S1"), E(" "), null }, Grupos = new List<GrupoCfg> { null } };
            var g = Assert.Single(JRGrupos.Efectivos(c));
            Assert.True(g.Implicito);
            Assert.True(g.Activo);
            Assert.Equal("(clasico)", g.Etiqueta);
            Assert.Equal(new[] { "M", "S1" }, g.Cuentas());
            // A null config gives an empty list rather than an exception.
            Assert.Empty(JRGrupos.Efectivos(null));
        }

        [Fact]
        public void EfectivosWithGruposTrimsAndDropsNullsAndBlankSlaves()
        {
            // Padded names are trimmed and the empty slave is removed. The TopeMicros set on g1
            // stays 4, while TopeMinis stays null because it was never set.
            var g1 = G(" g1 ", " M ", "S1", "");
            g1.Activo = false;
            g1.TopeMicros = 4;
            // Once real groups exist, the root Master RAIZ and its slave X are ignored. The null
            // group is skipped, while g2, which has no slaves, is kept.
            var c = new ReplicatorConfig { Master = "RAIZ", Slaves = { E("X") }, Grupos = new List<GrupoCfg> { g1, null, G("g2", "N") } };
            var l = JRGrupos.Efectivos(c);
            Assert.Equal(new[] { "g1", "g2" }, l.Select(x => x.Etiqueta));
            Assert.Equal("M", l[0].Master);
            Assert.Equal(new[] { "S1" }, l[0].Slaves.Select(x => x.Name));
            Assert.False(l[0].Activo);
            Assert.Equal(4, l[0].TopeMicros);
            Assert.Null(l[0].TopeMinis);
            Assert.DoesNotContain(l, x => x.Implicito || x.Master == "RAIZ");
        }

        [Fact]
        public void TopesContratosOfASlaveAreOnlyItsOwnGroupsFallingBackPerField()
        {
            var g1 = G("g1", "M", "S1");
            g1.TopeMicros = 2;
            var g2 = G("g2", "M", "S2");
            g2.TopeMicros = 1;
            g2.TopeMinis = 1;
            var c = ConGrupos(g1, g2);
            c.TopeMicros = 10;
            c.TopeMinis = 5;
            int micros, minis;
            // "s1" finds S1 in g1 ignoring case. Micros come from g1 (2). g1 leaves TopeMinis
            // null, so minis fall back to the config's 5. g2's caps do not apply, because S1 is
            // not in g2.
            JRGrupos.TopesContratos(c, "s1", out micros, out minis);
            Assert.Equal(2, micros);
            Assert.Equal(5, minis);
        }

        [Fact]
        public void TopesContratosOfAMasterIsTheStrictestPositiveCapOfAllItsGroups()
        {
            var libre = G("libre", "M", "S1");
            libre.TopeMicros = 0;
            var pausado = G("pausado", "M", "S2");
            pausado.Activo = false;
            pausado.TopeMicros = 3;
            var otro = G("otro", "M", "S3");
            otro.TopeMinis = 0;
            var c = ConGrupos(libre, pausado, otro);
            c.TopeMicros = 5;
            c.TopeMinis = 0;
            int micros, minis;
            // M is the master of all three groups. For micros, libre's 0 means no cap, paused
            // pausado's 3 still counts, and otro inherits 5, so the strictest positive value is 3.
            // For minis, no group and not the config have a positive value, so the result is 0.
            JRGrupos.TopesContratos(c, "M", out micros, out minis);
            Assert.Equal(3, micros);
            Assert.Equal(0, minis);

            c.TopeMinis = 7;
            // An account that is in no group gets the config-level caps: 5 micros and 7 minis.
            JRGrupos.TopesContratos(c, "AJENA", out micros, out minis);
            Assert.Equal(5, micros);
            Assert.Equal(7, minis);
        }

        [Fact]
        public void FirmasPorFamiliaJoinsTheActiveGroupsOfEachMaster()
        {
            var pausado = G("p", "M", "Z");
            pausado.Activo = false;
            var c = ConGrupos(
                new GrupoCfg { Nombre = "a", Master = "M", Slaves = { E("S1", 2), E("S2", 1, false) } },
                pausado,
                G("b", "m", "S3"),
                G("c", "N", "S4"));
            // Groups a and b share master M, with "m" matched ignoring case. Their slave lists
            // join with ";" as name|ratio|active, and inactive slaves are included. The paused
            // group p is left out, and N forms the second family.
            var f = JRGrupos.FirmasPorFamilia(c);
            Assert.Equal(2, f.Count);
            Assert.Equal("S1|2|True,S2|1|False;S3|1|True", f["M"]);
            Assert.Equal("S4|1|True", f["N"]);
        }

        [Fact]
        public void CuentasDeOtroReplicadorReadsTheRawConfig()
        {
            var ser = new JavaScriptSerializer();
            // S1 is the only named slave of an active group, and a missing Activo counts as
            // active. Activo false drops M2 and S2. M3's Slaves is a string rather than a list, so
            // only M3 itself is kept.
            var conGrupos = (Dictionary<string, object>)ser.DeserializeObject(
                "{\"Master\":\"RAIZ\",\"Slaves\":[{\"Name\":\"R1\"}],\"Grupos\":["
                + "{\"Master\":\"M1\",\"Slaves\":[{\"Name\":\"S1\"},{\"Name\":\"\"},{\"Ratio\":2}]},"
                + "{\"Master\":\"M2\",\"Activo\":false,\"Slaves\":[{\"Name\":\"S2\"}]},"
                + "{\"Master\":\"M3\",\"Activo\":true,\"Slaves\":\"S3\"}]}");
            HashSet<string> maestras, esclavas;
            JRGrupos.CuentasDeOtroReplicador(conGrupos, out maestras, out esclavas);
            Assert.Equal(new[] { "M1", "M3" }, maestras.OrderBy(x => x));
            Assert.Equal(new[] { "S1" }, esclavas);
            // The returned sets compare names ignoring case.
            Assert.Contains("m1", maestras);

            var sinGrupos = (Dictionary<string, object>)ser.DeserializeObject(
                "{\"Master\":\"RAIZ\",\"Slaves\":[{\"Name\":\"R1\"},{\"Name\":\"R2\"}],\"Grupos\":null}");
            // With Grupos null, the root master and its slaves are used.
            JRGrupos.CuentasDeOtroReplicador(sinGrupos, out maestras, out esclavas);
            Assert.Equal(new[] { "RAIZ" }, maestras);
            Assert.Equal(new[] { "R1", "R2" }, esclavas.OrderBy(x => x));

            // A null config gives an empty masters set instead of throwing.
            JRGrupos.CuentasDeOtroReplicador(null, out maestras, out esclavas);
            Assert.Empty(maestras);
        }

        [Fact]
        public void FamiliaDeCuentaIsTheMasterOfTheGroupHoldingTheAccount()
        {
            var c = ConGrupos(G("g1", "M", "S1"), G("g2", "N", "S2"));
            // A slave maps to its group's master ignoring case, and a master maps to itself. An
            // unknown account gives an empty string. Without groups, the root slave x maps to
            // RAIZ.
            Assert.Equal("N", JRGrupos.FamiliaDeCuenta(c, "s2"));
            Assert.Equal("N", JRGrupos.FamiliaDeCuenta(c, "N"));
            Assert.Equal("", JRGrupos.FamiliaDeCuenta(c, "OTRA"));
            Assert.Equal("RAIZ", JRGrupos.FamiliaDeCuenta(new ReplicatorConfig { Master = "RAIZ", Slaves = { E("X") } }, "x"));
        }

        [Fact]
        public void EstrategiaOnIsOffOnlyForAnExplicitFalse()
        {
            // With no config, only the explicit false for Scalper turns a strategy off. Unknown
            // names, a null name and a group without entries are all on.
            var g = new JRGrupoEf { Estrategias = new Dictionary<string, bool> { { "Scalper", false }, { "Swing", true } } };
            Assert.False(JRGrupos.EstrategiaOn(null, g, "Scalper"));
            Assert.True(JRGrupos.EstrategiaOn(null, g, "Swing"));
            Assert.True(JRGrupos.EstrategiaOn(null, g, "Otra"));
            Assert.True(JRGrupos.EstrategiaOn(null, g, null));
            Assert.True(JRGrupos.EstrategiaOn(null, new JRGrupoEf(), "Scalper"));
            // A group without its own entry follows the general filter.
            var c = new ReplicatorConfig { Estrategias = new Dictionary<string, bool> { { "Otra", false }, { "Scalper", true } } };
            // Scalper's group-level false overrides the general true. Otra is off both with g and
            // with an empty group.
            Assert.False(JRGrupos.EstrategiaOn(c, g, "Otra"));
            Assert.False(JRGrupos.EstrategiaOn(c, new JRGrupoEf(), "Otra"));
            Assert.False(JRGrupos.EstrategiaOn(c, g, "Scalper"));
        }

        [Fact]
        public void JRContratosTellsMicroFromMiniAndPicksItsCap()
        {
            // Detection trims and ignores case, but a symbol starting with M is not enough, so
            // MXYZ is not a micro. TopeDe returns the first cap for micros and the second for
            // minis.
            Assert.True(JRContratos.EsMicro("MNQ"));
            Assert.True(JRContratos.EsMicro(" mrty "));
            Assert.False(JRContratos.EsMicro("NQ"));
            Assert.False(JRContratos.EsMicro("MXYZ"));
            Assert.False(JRContratos.EsMicro(null));
            Assert.Equal(2, JRContratos.TopeDe("MES", 2, 9));
            Assert.Equal(9, JRContratos.TopeDe("ES", 2, 9));
            Assert.Equal("MICRO", JRContratos.Etiqueta("M6E"));
            Assert.Equal("MINI", JRContratos.Etiqueta("6E"));
        }

        [Fact]
        public void ReplicatorConfigSurvivesJavaScriptSerializerAsSaveAndLoadUseIt()
        {
            var g = G("g1", "M", "S1");
            g.Slaves[0].Ratio = 0.5;
            g.TopeMicros = 3;
            g.TopeSoloRegistro = true;
            g.Estrategias = new Dictionary<string, bool> { { "Scalper", false } };
            var c = ReplicatorConfig.Default();
            c.Idioma = "EN";
            c.TopeMinis = 4;
            c.Grupos = new List<GrupoCfg> { g };
            var ser = new JavaScriptSerializer();
            // The round trip keeps ratios, caps, flags and the strategy map. The unset group
            // TopeMinis comes back null, and Default's Enabled false survives.
            var r = ser.Deserialize<ReplicatorConfig>(ser.Serialize(c));
            Assert.False(r.Enabled);
            Assert.Equal("EN", r.Idioma);
            Assert.Equal(4, r.TopeMinis);
            var rg = Assert.Single(r.Grupos);
            Assert.Equal("S1", rg.Slaves[0].Name);
            Assert.Equal(0.5, rg.Slaves[0].Ratio);
            Assert.Equal(3, rg.TopeMicros);
            Assert.Null(rg.TopeMinis);
            Assert.True(rg.TopeSoloRegistro);
            Assert.False(rg.Estrategias["Scalper"]);
            Assert.Null(JRGrupos.Validar(r));

            // A minimal JSON with only Master and Slaves takes Enabled true, Idioma "ES" and ratio
            // 1.0 from the defaults. Its Grupos stays null, which Efectivos reads as the implicit
            // group.
            var viejo = ser.Deserialize<ReplicatorConfig>("{\"Master\":\"M\",\"Slaves\":[{\"Name\":\"S\"}]}");
            Assert.True(viejo.Enabled);
            Assert.Equal("ES", viejo.Idioma);
            Assert.Null(viejo.Grupos);
            Assert.Equal(1.0, viejo.Slaves[0].Ratio);
        }
    }
}
