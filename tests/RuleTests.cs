using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NinjaTrader.Cbi;
using Xunit;

namespace Parallax.Tests
{
	/// <summary>The rules and branches that the jobs rest on.</summary>
	public class RuleTests : AddOnTest
	{
		private const string EsFile = "fills__ES_03-27__Live1.jsonl", NqFile = "fills__NQ_03-27__Live1.jsonl";

		[Fact]
		public void NoFillIsWrittenTwice()
		{
			Account account = AddAccount("Live1");
			Start();
			Execution repeated = Fill(account, ES, 1, "E\"1\\", DateTime.Now);
			account.RaiseExecutionUpdate(repeated, Operation.Add);
			account.RaiseExecutionUpdate(repeated, Operation.Add);
			// Without an ID, a fill is known by its order, time and quantity.
			account.RaiseExecutionUpdate(Fill(account, ES, 1, "", DateTime.Now), Operation.Add);
			Execution removed = Fill(account, ES, 1, "E2", DateTime.Now);
			account.Executions.Remove(removed);
			account.RaiseExecutionUpdate(removed, Operation.Remove);
			// A fill that couldn't be appended while the journal held the file isn't counted as
			// written, so the next connect writes it.
			Execution locked = Fill(account, ES, 1, "E3", DateTime.Now);
			using (File.OpenRead(Path.Combine(Folder, EsFile)))
				Assert.ThrowsAny<IOException>(() => account.RaiseExecutionUpdate(locked, Operation.Add));
			Account.RaiseAccountStatusUpdate(account, ConnectionStatus.Disconnected);
			Account.RaiseAccountStatusUpdate(account, ConnectionStatus.Connected);
			Assert.Equal(3, Lines(EsFile).Length);
			Stop();
			// Started again, it has only the file to tell what it wrote before.
			Start();
			Assert.Equal(3, Lines(EsFile).Length);
		}

		[Fact]
		public void FillOlderThanThirtySecondsGetsNeitherBracketNorShot()
		{
			Account account = AddAccount("Live1");
			AddOrder(account, ES, OrderAction.Sell, OrderType.StopMarket, 95, 0);
			Start();
			Settings("trigger=allFills");
			Tick();
			account.RaiseExecutionUpdate(Fill(account, ES, 1, "E1", DateTime.Now.AddSeconds(-31)), Operation.Add);
			Tick();
			Assert.Single(Lines(EsFile));
			Assert.Equal(0, Tries());
		}

		[Fact]
		public void BracketTakesTheNearestWorkingOrderOnTheExitSideOfItsInstrument()
		{
			Account account = AddAccount("Live1");
			// Long ES: selling exits, the stop below and the target above.
			AddOrder(account, ES, OrderAction.Sell, OrderType.StopMarket, 90, 0);
			AddOrder(account, ES, OrderAction.Sell, OrderType.StopLimit, 95, 94);
			AddOrder(account, ES, OrderAction.Sell, OrderType.Limit, 0, 120);
			AddOrder(account, ES, OrderAction.Sell, OrderType.MIT, 110, 105);
			AddOrder(account, ES, OrderAction.Buy, OrderType.StopMarket, 98, 0);
			AddOrder(account, ES, OrderAction.Sell, OrderType.StopMarket, 99, 0, OrderState.Filled);
			// Short NQ: buying or buying to cover exits, the stop above and the target below.
			AddOrder(account, NQ, OrderAction.Sell, OrderType.StopMarket, 97, 0);
			AddOrder(account, NQ, OrderAction.Buy, OrderType.StopMarket, 210, 0);
			AddOrder(account, NQ, OrderAction.BuyToCover, OrderType.StopMarket, 205, 0);
			AddOrder(account, NQ, OrderAction.BuyToCover, OrderType.Limit, 0, 180);
			AddOrder(account, NQ, OrderAction.Buy, OrderType.Limit, 0, 190);
			Start();
			Live(account, ES, 1);
			Live(account, NQ, -1);
			WaitUntil(() => Lines(EsFile).Length == 2 && Lines(NqFile).Length == 2);
			Assert.Contains("\"stop\":95,\"target\":110}", Lines(EsFile)[1]);
			Assert.Contains("\"stop\":205,\"target\":190}", Lines(NqFile)[1]);
		}

		[Fact]
		public void WithoutAStopTheBracketWaitsFifteenSecondsAndNothingOnTheExitSideWritesNothing()
		{
			Account account = AddAccount("Live1");
			AddOrder(account, ES, OrderAction.Sell, OrderType.Limit, 0, 110);
			AddOrder(account, NQ, OrderAction.Buy, OrderType.StopMarket, 90, 0);
			Start();
			Live(account, ES, 1);
			Live(account, NQ, 1);
			System.Threading.Thread.Sleep(12000);
			Assert.Single(Lines(EsFile));
			WaitUntil(() => Lines(EsFile).Length == 2);
			Assert.Contains("\"stop\":null,\"target\":110}", Lines(EsFile)[1]);
			Tick();
			Assert.Single(Lines(NqFile));
		}

		[Fact]
		public void ScaleInAndReversalAddNoBracket()
		{
			Account account = AddAccount("Live1");
			AddOrder(account, ES, OrderAction.Sell, OrderType.StopMarket, 95, 0);
			AddOrder(account, ES, OrderAction.Buy, OrderType.StopMarket, 105, 0);
			Start();
			Live(account, ES, 1);
			WaitUntil(() => Lines(EsFile).Length == 2);
			Live(account, ES, 1);
			Live(account, ES, -3);
			Tick();
			Assert.Equal(1, Lines(EsFile).Count(x => x.Contains("\"kind\":\"bracket\"")));
		}

		[Fact]
		public void FirstLastShootsEntryAndExitAndAllFillsAddsTheScale()
		{
			Account account = AddAccount("Live1");
			Start();
			Settings("trigger=firstLast");
			Tick();
			// An entry, a scale-in, then a reversal, which is an exit and an entry.
			Live(account, ES, 1);
			Live(account, ES, 1);
			Live(account, ES, -3);
			WaitUntil(() => Tries() == 3);
			// The settings file is read again once it changes.
			Settings("trigger=allFills");
			Tick();
			// A scale-in, then the close, which is an exit alone.
			Live(account, ES, -1);
			Live(account, ES, 2);
			WaitUntil(() => Tries() == 5);
			Tick();
			Assert.Equal(5, Tries());
		}

		[Fact]
		public void TriggerOffOrADeletedSettingsFileTakesNoShot()
		{
			Account account = AddAccount("Live1");
			Start();
			Settings("trigger=off");
			Tick();
			Live(account, ES, 1);
			Settings("trigger=allFills");
			Tick();
			File.Delete(Path.Combine(Folder, "screenshot-settings.txt"));
			Tick();
			Live(account, ES, 1);
			Tick();
			Assert.Equal(0, Tries());
		}

		[Fact]
		public void MonitorLinesThatArentFourWholeNumbersWithAPositiveSizeAreLeftOut()
		{
			Account account = AddAccount("Live1");
			Start();
			// With no monitor in the settings, every monitor Windows reports is asked for, which
			// here is the call that fails.
			Settings("trigger=allFills\nmonitor=0,0,1920\nmonitor=0,0,0,1080\nmonitor=0,0,1920,-1\nmonitor=x,0,1920,1080\nmonitor=0,0,1920,1080.5");
			Tick();
			Live(account, ES, 1);
			WaitUntil(() => Tries() == 1);
			Settings("trigger=allFills\nmonitor=-1920,0,1920,1080");
			Tick();
			Live(account, ES, 1);
			WaitUntil(() => Tries() == 2);
			Assert.Single(Regex.Matches(Logged, "EnumDisplayMonitors"));
		}

		[Fact]
		public void SimIsTakenFromTheProviderOrTheAccountName()
		{
			var expected = new Dictionary<Account, string> {
				{ AddAccount("Live1", Provider.Simulator), "true" }, { AddAccount("Live2", Provider.Playback), "true" },
				{ AddAccount("Sim101"), "true" }, { AddAccount("DEMO2"), "true" }, { AddAccount("Live3"), "false" } };
			Start();
			foreach (var pair in expected)
			{
				Live(pair.Key, ES, 1);
				Assert.Contains("\"sim\":" + pair.Value, Assert.Single(Lines("fills__ES_03-27__" + pair.Key.Name + ".jsonl")));
			}
		}

		[Fact]
		public void NamesAreEscapedInJsonAndMadeSafeInFileNames()
		{
			Account account = AddAccount("a\"b\\c\td/é");
			Start();
			Live(account, ES, 1);
			Assert.Contains("\"account\":\"a\\\"b\\\\c\\u0009d/é\"", Assert.Single(Lines("fills__ES_03-27__a_b_c_d__.jsonl")));
		}
	}
}
