/*
 * Checks JRHistorial's per-account history. Anotar writes rows to a file under Globals.UserDataDir
 * and Leer reads them back. LeerConteo counts today's trades and contracts from the executions of
 * an account found in Account.All. Both tests change shared static state and put it back in
 * finally blocks. The Global collection keeps them away from other tests touching that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

namespace ElbenoReplicator.Tests
{
    [Collection("Global")]
    public class HistorialTests
    {
        [Fact]
        public void AnotarThenLeerGivesTheRowsBackInOrder()
        {
            string antes = Globals.UserDataDir;
            string carpeta = Path.Combine(Path.GetTempPath(), "hist-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            try
            {
                Globals.UserDataDir = carpeta;
                // A fresh folder holds no history file, so Leer returns an empty list.
                Assert.Empty(JRHistorial.Leer("Sim101"));
                DateTime t = new DateTime(2026, 12, 13, 10, 0, 0);
                JRHistorial.Anotar("Sim101", t, 75, 120, -45, 50075, 2, 3);
                JRHistorial.Anotar("Sim101", t.AddMinutes(1), -10.5, 0, -10.5, 49990, 2, 3);

                List<JRHistorial.Punto> l = JRHistorial.Leer("Sim101");
                Assert.Equal(2, l.Count);
                Assert.Equal(t, l[0].T);
                Assert.Equal(75, l[0].Total);
                Assert.Equal(-10.5, l[1].Total);
                Assert.StartsWith(carpeta, JRHistorial.Ruta("Sim101"));
                // The last two arguments given to Anotar end up at the end of the stored line.
                Assert.EndsWith(",2,3", File.ReadAllLines(JRHistorial.Ruta("Sim101"))[1]);
            }
            finally
            {
                Globals.UserDataDir = antes;
                Directory.Delete(carpeta, true);
            }
        }

        [Fact]
        public void LeerConteoCountsTodaysTradesAndContracts()
        {
            Account acc = new Account { Name = "HistConteo" };
            DateTime hoy = DateTime.Now.Date.AddHours(1);
            Action<MarketPosition, int, DateTime> ejec = (mp, q, t) =>
                acc.Executions.Add(new Execution { Account = acc, MarketPosition = mp, Quantity = q, Time = t });
            ejec(MarketPosition.Long, 4, hoy.AddDays(-1));     // ayer: no cuenta
            ejec(MarketPosition.Short, 3, hoy.AddMinutes(2));  // fuera de orden en la lista
            ejec(MarketPosition.Long, 2, hoy.AddMinutes(1));
            ejec(MarketPosition.Short, 1, hoy.AddMinutes(3));
            ejec(MarketPosition.Long, 2, hoy.AddMinutes(4));   // plana
            ejec(MarketPosition.Long, 1, hoy.AddMinutes(5));   // segunda operacion
            // The executions are added out of time order. The expected 2 trades and 4 contracts
            // come out only when they are replayed by time and yesterday's 4 are left out. The
            // account goes into the shared list under its lock and is removed in finally.
            lock (Account.All) Account.All.Add(acc);
            try
            {
                // compra 2 (op 1, +2), vende 3 (neto -1), vende 1 (neto -2, +1), compra 2 (plana),
                // compra 1 (op 2, +1)
                Assert.Equal(new[] { 2, 4 }, JRHistorial.LeerConteo("HistConteo"));
                // An account that is not in Account.All counts zero trades and zero contracts.
                Assert.Equal(new[] { 0, 0 }, JRHistorial.LeerConteo("NoExiste"));
            }
            finally { lock (Account.All) Account.All.Remove(acc); }
        }
    }
}
