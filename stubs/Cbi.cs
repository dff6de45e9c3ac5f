// Stand-in for the NinjaTrader 8 platform: the accounts, fills, positions and orders the add-on
// reads, and the two events the platform raises on them. It is not NinjaTrader's code.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Cbi
{
	public enum ConnectionStatus { Connected, Disconnected }
	public enum Operation { Add, Remove }
	public enum MarketPosition { Long, Short }
	// Filled is the one state here that isn't working.
	public enum OrderState { Initialized, Accepted, Working, PartFilled, TriggerPending, ChangePending, Filled }
	public enum OrderType { Limit, MIT, StopLimit, StopMarket }
	public enum OrderAction { Buy, BuyToCover, Sell }
	// Live stands for any broker connection that trades real money.
	public enum Provider { Live, Simulator, Playback }

	public class Account
	{
		/// <summary>Every account the platform has, locked while it changes.</summary>
		public static readonly List<Account> All = new List<Account>();
		public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;
		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public string Name;
		public Provider Provider;
		public readonly List<Execution> Executions = new List<Execution>();
		public readonly List<Position> Positions = new List<Position>();
		public readonly List<Order> Orders = new List<Order>();

		/// <summary>How the platform tells its subscribers that an account connected or disconnected.</summary>
		public static void RaiseAccountStatusUpdate(Account account, ConnectionStatus status)
		{
			var handler = AccountStatusUpdate;
			if (handler != null) handler(null, new AccountStatusEventArgs { Account = account, Status = status });
		}

		/// <summary>How the platform tells its subscribers of a fill on this account.</summary>
		public void RaiseExecutionUpdate(Execution execution, Operation operation)
		{
			var handler = ExecutionUpdate;
			if (handler != null) handler(this, new ExecutionEventArgs { Execution = execution, Operation = operation });
		}
	}

	public class AccountStatusEventArgs : EventArgs
	{
		public Account Account;
		public ConnectionStatus Status;
	}

	public class ExecutionEventArgs : EventArgs
	{
		public Execution Execution;
		public Operation Operation;
	}

	public class Execution
	{
		public Account Account;
		public Instrument Instrument;
		public string ExecutionId, OrderId;
		/// <summary>In the platform's time zone.</summary>
		public DateTime Time;
		public MarketPosition MarketPosition;
		public int Quantity;
		public double Price, Commission, Fee;
	}

	public class Position
	{
		public Instrument Instrument;
		public MarketPosition MarketPosition;
		public int Quantity;
	}

	public class Order
	{
		public Instrument Instrument;
		public OrderAction OrderAction;
		public OrderType OrderType;
		public OrderState OrderState;
		public double StopPrice, LimitPrice;
	}

	/// <summary>The platform holds one object per full name, such as "ES 03-27".</summary>
	public class Instrument
	{
		public string FullName;
		public MasterInstrument MasterInstrument;
	}

	public class MasterInstrument
	{
		public string Name;
	}
}
