/*
 * Exercises JRCentinela against a real centinela.json and against seal states built in memory.
 * CentinelaTests points the static JRCentinela.Dir at a fresh temp folder for each test, writes
 * the file there and checks what Estado returns, including a reread after the file is replaced.
 * Dispose puts the old folder back and deletes the temp one. DesalineosTests builds a sealed state
 * and a config by hand and checks which accounts Desalineos reports against the seal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    /// <summary>
    /// Sharing the "Global" collection keeps this class from running in parallel with other tests
    /// that set static values such as JRCentinela.Dir.
    /// </summary>
    [Collection("Global")]
    public class CentinelaTests : IDisposable
    {
        readonly string carpeta = Path.Combine(Path.GetTempPath(), "cent-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the previous Dir
        /// before it is overwritten, and Dispose can restore it.
        /// </summary>
        readonly string dirAntes = JRCentinela.Dir;

        public CentinelaTests()
        {
            Directory.CreateDirectory(carpeta);
            JRCentinela.Dir = carpeta;
        }

        public void Dispose()
        {
            JRCentinela.Dir = dirAntes;
            Directory.Delete(carpeta, true);
        }

        void Escribir(string json)
        {
            File.WriteAllText(Path.Combine(carpeta, "centinela.json"), json);
        }

        [Fact]
        public void EstadoReadsTheSealAndRereadsItWhenItChanges()
        {
            string hasta = DateTime.Now.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ss");
            Escribir("{\"Sellado\":true,\"Pro\":true,\"Selladas\":[\"A1\"],\"Fuera\":[\"F1\"],"
                + "\"Lim\":{\"A1\":{\"TopeDia\":1000,\"MaxOps\":5,\"MaxContratosDia\":20,\"Grupo\":\"Evals\"}},"
                + "\"Cerradas\":{\"C1\":{\"Desde\":\"2020-01-01T09:30:00\",\"Hasta\":\"" + hasta + "\"},"
                + "\"C2\":{\"Desde\":\"2020-01-01T09:30:00\",\"Hasta\":\"2020-01-02T00:00:00\"}}}");

            JRCentinelaEstado e = JRCentinela.Estado();
            Assert.Null(e.Error);
            Assert.True(e.HayFicheros && e.Cargado && e.Sellado && e.Pro);
            // The lookup uses lower-case "a1" against the stored "A1", so matching sealed accounts
            // ignores case.
            Assert.True(e.EsSellada("a1"));
            Assert.Contains("F1", e.Fuera);
            Assert.Equal(1000, e.Lim["A1"].TopeDia);
            Assert.Equal(20, e.Lim["A1"].MaxContratosDia);
            Assert.Equal("Evals", e.Lim["A1"].Grupo);
            // C1 stays closed until two hours from now, so it is closed and CerradasHoy shows its
            // 09:30 start. C2's end has already passed, so it counts as open.
            Assert.True(e.EstaCerrada("C1"));
            Assert.Contains("09:30", e.CerradasHoy["C1"]);
            Assert.False(e.EstaCerrada("C2"));   // su reset ya paso

            Escribir("{\"Sellado\":false,\"Selladas\":[\"A1\"]}");
            // Moving the write time a minute ahead makes the file clearly newer than the one read
            // above. The asserts that follow show that Estado then returns the rewritten content
            // instead of the earlier state.
            File.SetLastWriteTimeUtc(Path.Combine(carpeta, "centinela.json"), DateTime.UtcNow.AddMinutes(1));
            e = JRCentinela.Estado();
            Assert.True(e.Cargado);
            Assert.False(e.Sellado);
            Assert.False(e.EsSellada("A1"));
        }

        [Fact]
        public void EstadoWithoutFileIsEmptyAndABrokenFileGivesError()
        {
            // The constructor left the folder empty, so Estado reports no file, nothing loaded and
            // no error.
            JRCentinelaEstado e = JRCentinela.Estado();
            Assert.False(e.HayFicheros || e.Cargado || e.Sellado);
            Assert.Null(e.Error);

            // A truncated JSON still counts as a file present, but it is reported through Error
            // rather than thrown, and Cargado and Sellado stay false.
            Escribir("{\"Sellado\":tru");
            e = JRCentinela.Estado();
            Assert.True(e.HayFicheros);
            Assert.False(e.Cargado || e.Sellado);
            Assert.NotNull(e.Error);
        }
    }

    public class DesalineosTests
    {
        /// <summary>
        /// Both the master M and the slave S get the same daily loss cap and daily contract cap, so
        /// the config alone decides whether they differ from the seal.
        /// </summary>
        static JRCentinelaEstado Sello(double topeDia, int maxContratos)
        {
            JRCentinelaEstado e = new JRCentinelaEstado { Sellado = true };
            e.Selladas.Add("M");
            e.Selladas.Add("S");
            e.Lim["M"] = new JRLimCentinela { TopeDia = topeDia, MaxContratosDia = maxContratos };
            e.Lim["S"] = new JRLimCentinela { TopeDia = topeDia, MaxContratosDia = maxContratos };
            return e;
        }

        static ReplicatorConfig Cfg(double perdida, int micros)
        {
            return new ReplicatorConfig { Master = "M", Slaves = { new SlaveCfg { Name = "S" } }, MaxPerdidaCuenta = perdida, TopeMicros = micros };
        }

        [Fact]
        public void AlignedOrUnsealedGivesNothing()
        {
            Assert.Empty(JRCentinela.Desalineos(Cfg(1000, 20), Sello(1000, 20), new[] { "M", "S" }));
            // A looser loss cap of 2000 with a micro cap of 0 gives no line. An unsealed state
            // gives nothing even with stricter limits.
            Assert.Empty(JRCentinela.Desalineos(Cfg(2000, 0), Sello(1000, 20), new[] { "M", "S" }));
            JRCentinelaEstado sinSello = Sello(1000, 20);
            sinSello.Sellado = false;
            Assert.Empty(JRCentinela.Desalineos(Cfg(500, 5), sinSello, new[] { "M", "S" }));
        }

        [Fact]
        public void StricterLimitsGiveOneLinePerAccount()
        {
            // A 500 loss cap against the seal's 1000, and 5 micros against 20, make both M and S
            // stricter. X is not in the config, so two lines come back, M's first, naming -500$
            // and 5 MICRO.
            List<string> l = JRCentinela.Desalineos(Cfg(500, 5), Sello(1000, 20), new[] { "M", "S", "X" });
            Assert.Equal(2, l.Count);
            Assert.StartsWith("M:", l[0]);
            Assert.Contains("-500$", l[0]);
            Assert.Contains("5 MICRO", l[0]);

            // Con grupos, el tope del grupo de la esclava; el sello sin tope cuenta como mas laxo.
            ReplicatorConfig g = new ReplicatorConfig
            {
                MaxPerdidaCuenta = 0,
                Grupos = new List<GrupoCfg> { new GrupoCfg { Nombre = "g", Master = "M", Slaves = { new SlaveCfg { Name = "S" } }, MaxPerdidaCuenta = 300 } }
            };
            // Only S is passed, and its group cap of 300 is set against a seal with TopeDia 0, so
            // exactly one line comes back.
            l = JRCentinela.Desalineos(g, Sello(0, 0), new[] { "S" });
            Assert.Single(l);
            Assert.Contains("sin tope", l[0]);
        }
    }
}
