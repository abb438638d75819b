// Does the host's part for both add-ons, as NinjaTrader does: a master and two slave accounts,
// each add-on through SetDefaults and Configure, a Control Center, one order on the master, Terminated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Puts the add-ons' data folder in a fresh temp directory and ends the path with a
        // separator so it works as a directory prefix; the folder must exist before the config
        // file is written into it.
        Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "elbeno-host") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Globals.UserDataDir);

        // Sim101 is added first, so Account.All[0] further down is Sim101, the same account the
        // config names as master.
        foreach (var nombre in new[] { "Sim101", "Sim102", "Sim103" })
            Account.All.Add(new Account { Name = nombre });
        // Sim103 copies at ratio 2, and Sim102 keeps SlaveCfg's default ratio; the JSON is on disk
        // before either add-on is created or configured.
        var cfg = new ReplicatorConfig
        {
            Master = "Sim101",
            Slaves = new List<SlaveCfg> { new SlaveCfg { Name = "Sim102" }, new SlaveCfg { Name = "Sim103", Ratio = 2 } }
        };
        File.WriteAllText(Path.Combine(Globals.UserDataDir, "elbeno-replicator.json"), new JavaScriptSerializer().Serialize(cfg));

        var addOns = new AddOnBase[] { new ElbenoReplicator(), new ElbenoReplicatorBots() };
        var controlCenter = new ControlCenter();
        // Each add-on goes through SetDefaults, then Configure, then gets the Control Center
        // window, all before any order exists.
        foreach (var addOn in addOns)
        {
            addOn.SetState(State.SetDefaults);
            addOn.SetState(State.Configure);
            addOn.WindowCreated(controlCenter);
        }

        var master = Account.All[0];
        var instrumento = new Instrument { FullName = "MNQ 12-26", MasterInstrument = new MasterInstrument { Name = "MNQ" } };
        // A manual one-lot market buy with no limit or stop price; in the stub Submit fills it at
        // once on this thread, at price 0.
        var orden = master.CreateOrder(instrumento, OrderAction.Buy, OrderType.Market, OrderEntry.Manual, TimeInForce.Day,
            1, 0, 0, "", "Entry", Globals.MaxDate, null);
        master.Submit(new[] { orden });
        // Leaves time for anything the add-ons run off this thread before they are terminated.
        Thread.Sleep(1000);

        foreach (var addOn in addOns)
            addOn.SetState(State.Terminated);
    }
}
