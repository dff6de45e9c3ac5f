using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using Xunit;

// The tests share the stand-in's static accounts and event, and the process's console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parallax.Tests
{
	/// <summary>
	/// Plays the platform's part for a test through the stand-in, in a LocalApplicationData of its
	/// own, and leaves the stand-in's shared state as it found it.
	/// </summary>
	public abstract class AddOnTest : IDisposable
	{
		protected static readonly Instrument ES = new Instrument { FullName = "ES 03-27", MasterInstrument = new MasterInstrument { Name = "ES" } };
		protected static readonly Instrument NQ = new Instrument { FullName = "NQ 03-27", MasterInstrument = new MasterInstrument { Name = "NQ" } };
		protected readonly string Folder;
		/// <summary>What the add-on printed to the platform's Output window.</summary>
		private readonly StringWriter logged = new StringWriter();
		private readonly TextWriter console = Console.Out;
		private readonly List<Account> accounts = new List<Account>();
		private ParallaxTradeSync addOn;
		private int orderCounter;

		protected AddOnTest()
		{
			string home = Path.Combine(Path.GetTempPath(), "parallax-test-" + Guid.NewGuid().ToString("N"));
			// Mono reads LocalApplicationData from XDG_DATA_HOME.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
			Folder = Path.Combine(home, "Parallax", "NinjaTrader");
			Console.SetOut(TextWriter.Synchronized(logged));
		}

		public void Dispose()
		{
			if (addOn != null) Stop();
			lock (Account.All) foreach (var account in accounts) Account.All.Remove(account);
			Console.SetOut(console);
		}

		protected Account AddAccount(string name, Provider provider = Provider.Live)
		{
			var account = new Account { Name = name, Provider = provider };
			accounts.Add(account);
			lock (Account.All) Account.All.Add(account);
			return account;
		}

		protected void Start()
		{
			addOn = new ParallaxTradeSync();
			addOn.SetState(State.SetDefaults);
			addOn.SetState(State.Active);
		}

		protected void Stop()
		{
			addOn.SetState(State.Terminated);
			addOn = null;
		}

		/// <summary>A fill the account holds, at a price of 100; a positive quantity buys.</summary>
		protected Execution Fill(Account account, Instrument instrument, int quantity, string id, DateTime time)
		{
			var execution = new Execution { Account = account, Instrument = instrument, ExecutionId = id,
				OrderId = "O" + (++orderCounter), Time = time, Quantity = Math.Abs(quantity), Price = 100,
				MarketPosition = quantity > 0 ? MarketPosition.Long : MarketPosition.Short };
			lock (account.Executions) account.Executions.Add(execution);
			return execution;
		}

		/// <summary>A fill made now, and raised as the platform raises a new one.</summary>
		protected Execution Live(Account account, Instrument instrument, int quantity)
		{
			Execution execution = Fill(account, instrument, quantity, Guid.NewGuid().ToString("N"), DateTime.Now);
			account.RaiseExecutionUpdate(execution, Operation.Add);
			return execution;
		}

		protected static void AddOrder(Account account, Instrument instrument, OrderAction action, OrderType type,
			double stop, double limit, OrderState state = OrderState.Working)
		{
			lock (account.Orders) account.Orders.Add(new Order { Instrument = instrument, OrderAction = action,
				OrderType = type, StopPrice = stop, LimitPrice = limit, OrderState = state });
		}

		protected void Settings(string text) { File.WriteAllText(Path.Combine(Folder, "screenshot-settings.txt"), text); }

		/// <summary>The lines of a file in the add-on's folder, none when it isn't there.</summary>
		protected string[] Lines(string name)
		{
			string path = Path.Combine(Folder, name);
			return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
		}

		protected string Logged { get { return logged.ToString(); } }

		/// <summary>Screenshots tried: here each one's capture fails, and that is logged.</summary>
		protected int Tries() { return Regex.Matches(Logged, "couldn't take a screenshot").Count; }

		/// <summary>Long enough for the timer, which ticks once a second, to run at least once.</summary>
		protected static void Tick() { Thread.Sleep(2000); }

		protected static void WaitUntil(Func<bool> condition)
		{
			DateTime until = DateTime.UtcNow.AddSeconds(10);
			while (!condition() && DateTime.UtcNow < until) Thread.Sleep(100);
			Assert.True(condition());
		}
	}
}
