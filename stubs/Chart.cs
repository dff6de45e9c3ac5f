// Stand-in for the NinjaTrader 8 platform's chart window, only what the add-on reads of it. It is
// not NinjaTrader's code.
using System.Windows;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui.Chart
{
	public class Chart : Window
	{
		public ChartControl ActiveChartControl;
	}

	public class ChartControl
	{
		public Instrument Instrument;
	}
}

// Named by the add-on's usings, with nothing in it that the add-on uses.
namespace NinjaTrader.Gui { }
