// Stand-in for the NinjaTrader 8 platform (NinjaTrader.NinjaScript and NinjaTrader.Gui): the base
// classes the host runs add-ons and strategies through. It holds WPF types, as the platform does.
using System.Collections.Generic;
using System.Windows;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, DataLoaded, Historical, Transition, Realtime, Terminated, Finalized }
    public enum PrintTo { OutputTab1, OutputTab2 }

    public abstract class NinjaScriptBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }

        // The host moves a script to a new state and lets it react.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        protected virtual void OnStateChange() { }
    }

    public class StrategyBase : NinjaScriptBase
    {
        public List<Order> Orders { get; } = new List<Order>();
    }

    public abstract class AddOnBase : NinjaScriptBase
    {
        protected virtual void OnWindowCreated(Window window) { }
        protected virtual void OnWindowDestroyed(Window window) { }

        // The host calls these for each window it opens and closes.
        public void WindowCreated(Window window) { OnWindowCreated(window); }
        public void WindowDestroyed(Window window) { OnWindowDestroyed(window); }
    }
}

namespace NinjaTrader.Gui
{
    public class NTWindow : Window { }
    public class ControlCenter : NTWindow { }
}

// The add-ons only import these namespaces; a type must stand in each for it to exist.
namespace NinjaTrader.Gui.Tools { internal static class Marca { } }
namespace NinjaTrader.Gui.Chart { internal static class Marca { } }
namespace NinjaTrader.Gui.SuperDom { internal static class Marca { } }
namespace NinjaTrader.Gui.NinjaScript { internal static class Marca { } }
