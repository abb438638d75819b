/*
 * Checks that AccountRow raises PropertyChanged once per real change, naming the changed property,
 * and that RegistrarMuestra keeps at most one sample per second. Each test attaches its recorder
 * after the initializer runs, so initial values are not recorded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    public class AccountRowTests
    {
        /// <summary>
        /// Subscribes before returning, so the list fills in raise order as later setters run.
        /// </summary>
        private static List<string> Avisos(AccountRow fila)
        {
            var nombres = new List<string>();
            fila.PropertyChanged += (s, e) => nombres.Add(e.PropertyName);
            return nombres;
        }

        [Fact]
        public void EachChangeRaisesItsOwnNameAndARepeatedValueRaisesNothing()
        {
            var fila = new AccountRow { Name = "SIM1" };
            List<string> nombres = Avisos(fila);
            fila.IsMaster = true;
            fila.IsSlave = true;
            fila.Grupo = "Apex 25K";
            fila.Ratio = 2;
            fila.PnlTotal = -35.5;
            fila.TopeAlLimite = true;
            // These repeat current values, so the six expected names show they raise nothing.
            fila.IsMaster = true;
            fila.Ratio = 2;
            Assert.Equal(new[] { "IsMaster", "IsSlave", "Grupo", "Ratio", "PnlTotal", "TopeAlLimite" }, nombres);
        }

        [Fact]
        public void FijarMasterChangesTheRoleAndRaisesIsMaster()
        {
            var fila = new AccountRow { Name = "SIM1", IsMaster = true };
            List<string> nombres = Avisos(fila);
            fila.FijarMaster(false);
            Assert.False(fila.IsMaster);
            Assert.Equal(new[] { "IsMaster" }, nombres);
        }

        [Fact]
        public void RegistrarMuestraKeepsAtMostOneSampleASecond()
        {
            var fila = new AccountRow { Name = "SIM1" };
            fila.RegistrarMuestra(10);
            fila.RegistrarMuestra(20);
            Assert.Equal(new[] { 10.0 }, fila.Historial.Select(p => p.Value));
            // Waiting just over a second lets 30 through, while 20 was dropped for arriving within
            // the same second as 10.
            Thread.Sleep(1050);
            fila.RegistrarMuestra(30);
            Assert.Equal(new[] { 10.0, 30.0 }, fila.Historial.Select(p => p.Value));
        }
    }
}
