// Stand-in for the NinjaTrader 8 platform's globals that the add-on reads. It is not NinjaTrader's
// code.
using System;
using System.Collections.Generic;
using System.Windows;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static readonly string ProductVersion = "8.0.0.0";
		public static readonly GeneralOptions GeneralOptions = new GeneralOptions();

		public static List<Window> AllWindows { get { return OpenWindows.All; } }

		// A class of its own, because under Mono, which has no WPF, a field of a WPF type would
		// keep all of Globals from loading.
		private static class OpenWindows
		{
			public static readonly List<Window> All = new List<Window>();
		}
	}

	public class GeneralOptions
	{
		// The platform's default is the machine's own time zone.
		public TimeZoneInfo TimeZoneInfo = TimeZoneInfo.Local;
	}
}

// Named by the add-on's usings, with nothing in them that it uses.
namespace NinjaTrader.Core.FloatingPoint { }
namespace NinjaTrader.Data { }
