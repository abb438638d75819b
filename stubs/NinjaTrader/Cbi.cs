// Stand-in for the NinjaTrader 8 platform (NinjaTrader.Cbi): a plain in-memory host, written from
// the add-ons' calls. It is not the platform: orders fill in memory, nothing reaches a broker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Cbi
{
    public enum OrderState { Initialized, Submitted, Accepted, TriggerPending, Working, ChangePending, ChangeSubmitted, CancelPending, CancelSubmitted, Cancelled, PartFilled, Filled, Rejected, Unknown }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Limit, Market, MIT, StopLimit, StopMarket }
    public enum OrderEntry { Automated, Manual }
    public enum TimeInForce { Day, Gtc }
    public enum MarketPosition { Flat, Long, Short }
    public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected, Disconnecting }
    public enum AccountItem { CashValue, RealizedProfitLoss, UnrealizedProfitLoss }
    public enum Currency { UsDollar }
    public enum ErrorCode { NoError, OrderRejected }

    public class CustomOrder { }

    public class MasterInstrument
    {
        public string Name { get; set; }
        public double TickSize { get; set; } = 0.25;
        public double PointValue { get; set; } = 1;
        public double RoundToTickSize(double price) { return TickSize > 0 ? Math.Round(price / TickSize) * TickSize : price; }
    }

    public class Instrument
    {
        public MasterInstrument MasterInstrument { get; set; } = new MasterInstrument();
        public string FullName { get; set; }
        public override string ToString() { return FullName; }
    }

    public class Connection
    {
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;
        ConnectionStatus status = ConnectionStatus.Connected;
        public ConnectionStatus Status
        {
            get { return status; }
            set
            {
                var antes = status; status = value;
                ConnectionStatusUpdate?.Invoke(this, new ConnectionStatusEventArgs { Status = value, PreviousStatus = antes });
            }
        }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatus Status { get; set; }
        public ConnectionStatus PreviousStatus { get; set; }
    }

    public class AccountStatusEventArgs : EventArgs
    {
        public Account Account { get; set; }
        public ConnectionStatus Status { get; set; }
    }

    public class OrderEventArgs : EventArgs
    {
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
        public int Filled { get; set; }
        public double AverageFillPrice { get; set; }
        public int Quantity { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public DateTime Time { get; set; }
        public ErrorCode Error { get; set; }
        public string Comment { get; set; }
    }

    public class Order
    {
        static long nextId;
        public long Id { get; } = System.Threading.Interlocked.Increment(ref nextId);
        public string OrderId { get; set; }
        public string Name { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public OrderState OrderState { get; set; }
        public OrderType OrderType { get; set; }
        public OrderAction OrderAction { get; set; }
        public OrderEntry OrderEntry { get; set; }
        public TimeInForce TimeInForce { get; set; }
        public string Oco { get; set; }
        public int Quantity { get; set; }
        public int Filled { get; set; }
        public double AverageFillPrice { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public DateTime Time { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }
        public int QuantityChanged { get; set; }
        // The host sets the strategy that placed the order; null for a manual one.
        public StrategyBase Owner { get; set; }
        public StrategyBase GetOwnerStrategy() { return Owner; }
        public override string ToString() { return Name + " " + OrderAction + " " + Quantity + " " + Instrument + " " + OrderState; }
    }

    public class Execution
    {
        public Account Account { get; set; }
        public Order Order { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
        public string Name { get; set; }
    }

    public class Position
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    public class Account
    {
        public static readonly List<Account> All = new List<Account>();
        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

        public event EventHandler<OrderEventArgs> OrderUpdate;

        public string Name { get; set; }
        public Connection Connection { get; set; } = new Connection();
        public Collection<Order> Orders { get; } = new Collection<Order>();
        public Collection<Position> Positions { get; } = new Collection<Position>();
        public Collection<Execution> Executions { get; } = new Collection<Execution>();
        public Collection<StrategyBase> Strategies { get; } = new Collection<StrategyBase>();
        // The figures Get returns, set by the host.
        public Dictionary<AccountItem, double> Items { get; } = new Dictionary<AccountItem, double>();

        public double Get(AccountItem item, Currency currency)
        {
            double v;
            // Returns only what the host stored in Items, and 0 for any other item, and ignores
            // the currency; the platform reports the account's own figures.
            return Items.TryGetValue(item, out v) ? v : 0;
        }

        // Raises AccountStatusUpdate for this account, as the host does when its status changes.
        public void RaiseStatus(ConnectionStatus status)
        {
            AccountStatusUpdate?.Invoke(this, new AccountStatusEventArgs { Account = this, Status = status });
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry,
            TimeInForce tif, int quantity, double limitPrice, double stopPrice, string oco, string name,
            DateTime gtd, CustomOrder customOrder)
        {
            return new Order
            {
                Account = this, Instrument = instrument, OrderAction = action, OrderType = type, OrderEntry = entry,
                TimeInForce = tif, Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice,
                Oco = oco ?? "", Name = name, OrderState = OrderState.Initialized, Time = DateTime.Now
            };
        }

        public void Submit(IEnumerable<Order> orders)
        {
            foreach (var o in orders.ToList())
            {
                lock (Orders) if (!Orders.Contains(o)) Orders.Add(o);
                o.OrderId = o.OrderId ?? o.Id.ToString();
                Raise(o, OrderState.Submitted);
                Raise(o, OrderState.Accepted);
                // Market orders fill in full here, synchronously inside Submit, at the limit price
                // or else the stop price (0 for a plain market order); on the platform, fills come
                // later from the connection at market prices.
                if (o.OrderType == OrderType.Market) Fill(o, o.Quantity - o.Filled, o.LimitPrice > 0 ? o.LimitPrice : o.StopPrice);
                else Raise(o, OrderState.Working);
            }
        }

        public void Change(IEnumerable<Order> orders)
        {
            foreach (var o in orders.ToList())
            {
                if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
                if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
                if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
                // Changes go straight from ChangePending to Working with nothing in between, and
                // cancels below go straight from CancelPending to Cancelled; the platform reports
                // the broker's steps in between.
                Raise(o, OrderState.ChangePending);
                Raise(o, OrderState.Working);
            }
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            foreach (var o in orders.ToList())
                if (o.OrderState != OrderState.Filled && o.OrderState != OrderState.Cancelled && o.OrderState != OrderState.Rejected)
                {
                    Raise(o, OrderState.CancelPending);
                    Raise(o, OrderState.Cancelled);
                }
        }

        // Cancels the working orders of each instrument and closes its position at market with an
        // order named "Close", as the platform's Flatten does.
        public void Flatten(ICollection<Instrument> instruments)
        {
            foreach (var i in instruments.ToList())
            {
                List<Order> vivas;
                lock (Orders) vivas = Orders.Where(o => o.Instrument == i && o.OrderState != OrderState.Filled
                    && o.OrderState != OrderState.Cancelled && o.OrderState != OrderState.Rejected).ToList();
                Cancel(vivas);
                Position p;
                lock (Positions) p = Positions.FirstOrDefault(x => x.Instrument == i && x.MarketPosition != MarketPosition.Flat);
                if (p == null || p.Quantity == 0) continue;
                Submit(new[] { CreateOrder(i, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
                    OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", "Close", DateTime.MaxValue, null) });
            }
        }

        // Fills qty of a working order at price (the host's market does this for resting orders).
        public void Fill(Order o, int qty, double price)
        {
            if (qty <= 0) return;
            o.AverageFillPrice = o.Filled + qty > 0 ? (o.AverageFillPrice * o.Filled + price * qty) / (o.Filled + qty) : price;
            o.Filled += qty;
            bool compra = o.OrderAction == OrderAction.Buy || o.OrderAction == OrderAction.BuyToCover;
            var ex = new Execution
            {
                Account = this, Order = o, Instrument = o.Instrument, Quantity = qty, Price = price, Time = DateTime.Now,
                Name = o.Name, MarketPosition = compra ? MarketPosition.Long : MarketPosition.Short
            };
            lock (Executions) Executions.Add(ex);
            lock (Positions)
            {
                var p = Positions.FirstOrDefault(x => x.Instrument == o.Instrument);
                int neto = p == null ? 0 : (p.MarketPosition == MarketPosition.Long ? p.Quantity : -p.Quantity);
                int nuevo = neto + (compra ? qty : -qty);
                if (p == null) { p = new Position { Account = this, Instrument = o.Instrument, AveragePrice = price }; Positions.Add(p); }
                else if (Math.Sign(nuevo) != Math.Sign(neto) || Math.Abs(nuevo) > Math.Abs(neto))
                    p.AveragePrice = Math.Sign(nuevo) != Math.Sign(neto) ? price
                        : (p.AveragePrice * Math.Abs(neto) + price * qty) / Math.Abs(nuevo);
                p.Quantity = Math.Abs(nuevo);
                p.MarketPosition = nuevo > 0 ? MarketPosition.Long : nuevo < 0 ? MarketPosition.Short : MarketPosition.Flat;
                if (nuevo == 0) Positions.Remove(p);
            }
            Raise(o, o.Filled >= o.Quantity ? OrderState.Filled : OrderState.PartFilled);
        }

        void Raise(Order o, OrderState state)
        {
            o.OrderState = state;
            OrderUpdate?.Invoke(this, new OrderEventArgs
            {
                Order = o, OrderState = state, Filled = o.Filled, AverageFillPrice = o.AverageFillPrice, Quantity = o.Quantity,
                LimitPrice = o.LimitPrice, StopPrice = o.StopPrice, Time = DateTime.Now
            });
        }

        public override string ToString() { return Name; }
    }
}
