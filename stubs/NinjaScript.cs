// Stand-in for the NinjaTrader 8 platform, which loads the add-on: only the add-on base class and
// its states, written from what the add-on uses. It is not NinjaTrader's code.
namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Active, Terminated }

	public abstract class AddOnBase
	{
		public State State { get; private set; }
		public string Name { get; set; }
		public string Description { get; set; }

		protected virtual void OnStateChange() { }

		/// <summary>How the platform moves an add-on on to its next state.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}
	}
}
