// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Core, NinjaTrader.Code and the namespaces the
// add-ons only import).
using System;
using System.IO;
using System.Threading.Tasks;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Core
{
    public static class Globals
    {
        // The host's user folder; the caller may point it anywhere.
        public static string UserDataDir { get; set; } = Path.Combine(Path.GetTempPath(), "NinjaTrader8") + Path.DirectorySeparatorChar;
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
        public static readonly Dispatcher RandomDispatcher = new Dispatcher();
    }

    // Runs posted work on the thread pool (the platform posts it to one of its UI threads).
    public class Dispatcher
    {
        public Task BeginInvoke(Delegate method, params object[] args)
        {
            return Task.Run(() => method.DynamicInvoke(args));
        }
    }
}

// The add-ons only import these namespaces; a type must stand in each for it to exist.
namespace NinjaTrader.Core.FloatingPoint { internal static class Marca { } }

namespace NinjaTrader.Code
{
    public static class Output
    {
        public static void Process(string message, PrintTo printTo) { Console.WriteLine(message); }
    }
}

namespace NinjaTrader.Data { internal static class Marca { } }
namespace NinjaTrader.NinjaScript.Indicators { internal static class Marca { } }
namespace NinjaTrader.NinjaScript.DrawingTools { internal static class Marca { } }
