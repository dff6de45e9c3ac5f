// Stand-in for the NinjaTrader 8 platform's Output window, which here is the console. It is not
// NinjaTrader's code.
using System;

namespace NinjaTrader.Code
{
	public enum PrintTo { OutputTab1 }

	public static class Output
	{
		public static void Process(string message, PrintTo printTo) { Console.WriteLine(message); }
	}
}
