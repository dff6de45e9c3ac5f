// Plays the NinjaTrader platform's part, through the stand-in in stubs/: it reads the platform's
// events from standard input, one a line, and starts the real add-on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace Example
{
	public static class Program
	{
		private static readonly Dictionary<string, Instrument> instruments = new Dictionary<string, Instrument>();
		/// <summary>Null until the line "start".</summary>
		private static ParallaxTradeSync addOn;
		private static int orderCounter;

		public static void Main()
		{
			Console.WriteLine("The add-on writes to " + Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.LocalApplicationData), "Parallax", "NinjaTrader"));
			string text;
			while ((text = Console.ReadLine()) != null)
			{
				string line = text.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				try { Play(line.Split(',').Select(x => x.Trim()).ToArray()); }
				catch (Exception ex) { Console.WriteLine("Skipped \"" + line + "\": " + ex.Message); }
			}
			if (addOn != null) addOn.SetState(State.Terminated);
		}

		private static void Play(string[] f)
		{
			if (f[0] == "account") Connect(f[1], f.Length > 2 ? Parse<Provider>(f[2]) : Provider.Simulator);
			else if (f[0] == "disconnect") Account.RaiseAccountStatusUpdate(Find(f[1]), ConnectionStatus.Disconnected);
			else if (f[0] == "fill")
				Fill(Find(f[1]), InstrumentOf(f[2]), Side(f[3]), int.Parse(f[4], CultureInfo.InvariantCulture),
					double.Parse(f[5], CultureInfo.InvariantCulture), f.Length > 6 ? f[6] : Guid.NewGuid().ToString("N"));
			else if (f[0] == "order") AddOrder(Find(f[1]), InstrumentOf(f[2]), Parse<OrderAction>(f[3]), Parse<OrderType>(f[4]),
				double.Parse(f[5], CultureInfo.InvariantCulture));
			else if (f[0] == "start")
			{
				addOn = new ParallaxTradeSync();
				addOn.SetState(State.SetDefaults);
				addOn.SetState(State.Active);
			}
			else if (f[0] == "wait") Thread.Sleep(TimeSpan.FromSeconds(double.Parse(f[1], CultureInfo.InvariantCulture)));
			else throw new FormatException("no such event");
		}

		private static void Connect(string name, Provider provider)
		{
			Account account;
			lock (Account.All)
			{
				account = Account.All.FirstOrDefault(x => x.Name == name);
				if (account == null) Account.All.Add(account = new Account { Name = name, Provider = provider });
			}
			// Before start the account is simply there, as a connected account is when the add-on starts.
			if (addOn != null) Account.RaiseAccountStatusUpdate(account, ConnectionStatus.Connected);
		}

		private static void Fill(Account account, Instrument instrument, bool buy, int quantity, double price, string id)
		{
			var execution = new Execution { Account = account, Instrument = instrument, ExecutionId = id,
				OrderId = "order" + (++orderCounter), Time = DateTime.Now, Quantity = quantity, Price = price,
				MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short };
			lock (account.Executions) account.Executions.Add(execution);
			lock (account.Positions)
			{
				Position position = account.Positions.FirstOrDefault(x => x.Instrument == instrument);
				int now = (buy ? quantity : -quantity) + (position == null ? 0
					: position.MarketPosition == MarketPosition.Long ? position.Quantity : -position.Quantity);
				// A flat instrument has no position.
				account.Positions.Remove(position);
				if (now != 0) account.Positions.Add(new Position { Instrument = instrument, Quantity = Math.Abs(now),
					MarketPosition = now > 0 ? MarketPosition.Long : MarketPosition.Short });
			}
			if (addOn != null) account.RaiseExecutionUpdate(execution, Operation.Add);
		}

		private static void AddOrder(Account account, Instrument instrument, OrderAction action, OrderType type, double price)
		{
			var order = new Order { Instrument = instrument, OrderAction = action, OrderType = type, OrderState = OrderState.Working };
			// The add-on reads a limit order's price as its limit, and the other types' as their stop.
			if (type == OrderType.Limit) order.LimitPrice = price;
			else order.StopPrice = price;
			lock (account.Orders) account.Orders.Add(order);
		}

		private static Account Find(string name)
		{
			Account account;
			lock (Account.All) account = Account.All.FirstOrDefault(x => x.Name == name);
			if (account == null) throw new ArgumentException("no account " + name);
			return account;
		}

		private static Instrument InstrumentOf(string fullName)
		{
			Instrument instrument;
			if (!instruments.TryGetValue(fullName, out instrument))
				instruments[fullName] = instrument = new Instrument { FullName = fullName,
					MasterInstrument = new MasterInstrument { Name = fullName.Split(' ')[0] } };
			return instrument;
		}

		private static bool Side(string side)
		{
			if (side != "buy" && side != "sell") throw new FormatException("a side is buy or sell");
			return side == "buy";
		}

		private static T Parse<T>(string name) { return (T)Enum.Parse(typeof(T), name, true); }
	}
}
