#region Usings
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
	/// <summary>
	/// Writes the fills, the stop and target, and on request screenshots of your
	/// orders out of NinjaTrader into the folder Parallax Trading Journal reads.
	/// Besides the files it writes itself, it reads only its screenshot settings,
	/// which Parallax writes.
	/// </summary>
	public class ParallaxTradeSync : AddOnBase
	{
		/// <summary>
		/// Written into every status line as "addon", so the journal can tell which add-on build
		/// wrote the files it reads.
		/// </summary>
		private const string Version = "1.1.0";
		private const string NT = "ninjatrader";
		/// <summary>
		/// The status file is written every StatusMs / 1000 timer ticks, so this has to stay a
		/// whole number of seconds; at 5000 it is every fifth tick.
		/// </summary>
		private const int StatusMs = 5000;
		/// <summary>
		/// How long after an opening fill the stop is looked for before the bracket is written with
		/// whatever was found, or with nothing.
		/// </summary>
		private const int BracketMs = 15000;
		/// <summary>
		/// A fill older than this when it arrives is treated as replayed history, so it gets
		/// neither screenshots nor a bracket.
		/// </summary>
		private const int LiveMs = 30000;

		/// <summary>
		/// Guards watched, positions, written, pending, shots and shotCounter, which both the timer
		/// thread and NinjaTrader's event threads touch.
		/// </summary>
		private readonly object gate = new object();
		private readonly List<Account> watched = new List<Account>();
		/// <summary>
		/// Signed position per "account|instrument" key, positive long and negative short, as it
		/// stood after the last fill this add-on wrote.
		/// </summary>
		private readonly Dictionary<string, int> positions = new Dictionary<string, int>();
		/// <summary>
		/// Fill IDs already in each fills file, keyed by file path and filled on first use, so a
		/// file is read once rather than on every fill.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> written = new Dictionary<string, HashSet<string>>();
		private readonly List<PendingBracket> pending = new List<PendingBracket>();
		private readonly List<PendingShot> shots = new List<PendingShot>();
		private int shotCounter;
		private ShotSettings shotSettings = new ShotSettings();
		private DateTime shotSettingsRead = DateTime.MinValue;
		private string folder;
		private System.Threading.Timer timer;
		private int ticks;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name = "Parallax Trade Sync";
				Description = "Sends your NinjaTrader trades to Parallax Trading Journal.";
			}
			else if (State == State.Active)
			{
				folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"Parallax", "NinjaTrader");
				Directory.CreateDirectory(folder);
				Account.AccountStatusUpdate += OnAccountStatusUpdate;

				List<Account> all;
				// Copied under the lock so Watch, which can take a while, doesn't hold
				// NinjaTrader's account list.
				lock (Account.All) all = Account.All.ToList();
				foreach (var account in all) Watch(account);
				// Started only after every account is watched; from then on OnTimer runs about
				// once a second for as long as the add-on is active.
				timer = new System.Threading.Timer(OnTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
			}
			else if (State == State.Terminated)
			{
				Account.AccountStatusUpdate -= OnAccountStatusUpdate;
				if (timer != null) timer.Dispose();
				timer = null;
				// The timer is disposed first so no tick takes the lock while the handlers are
				// being removed.
				lock (gate)
				{
					foreach (var account in watched) account.ExecutionUpdate -= OnExecutionUpdate;
					watched.Clear();
				}
			}
		}

		#region Accounts

		private void OnAccountStatusUpdate(object sender, AccountStatusEventArgs e)
		{
			// Watch ignores an account it already has, so a second Connected costs nothing.
			if (e.Status == ConnectionStatus.Connected) Watch(e.Account);
			else if (e.Status == ConnectionStatus.Disconnected) lock (gate)
			{
				// Unsubscribed only when it was in the list, so a Disconnected for an account
				// never watched doesn't remove a handler it never added.
				if (watched.Remove(e.Account)) e.Account.ExecutionUpdate -= OnExecutionUpdate;
			}
		}

		private void Watch(Account account)
		{
			// folder is null until State.Active, so an account that connects before then is picked
			// up by the Account.All loop instead.
			if (account == null || folder == null || account.Name == "Backtest") return;
			lock (gate)
			{
				// Keeps a reconnect from subscribing the handler twice, which would deliver every
				// fill twice.
				if (watched.Contains(account)) return;
				watched.Add(account);
				try
				{
					// A restart isn't an empty account, and the fills NinjaTrader still holds
					// are exactly what Parallax needs to see, so read them before the first new one.
					foreach (var key in positions.Keys.Where(x => x.StartsWith(account.Name + "|")).ToList())
						positions.Remove(key);
					List<Position> openPositions;
					// Copied under the lock NinjaTrader adds to the list under.
					lock (account.Positions) openPositions = account.Positions.ToList();
					foreach (var position in openPositions)
						if (position.Instrument != null)
							positions[Key(account, position.Instrument)] = CurrentPosition(account, position.Instrument);
					// The history is written before the handler is subscribed, so a live fill
					// can't arrive in the middle of it; one that does arrive later is caught by
					// its ID.
					WriteHistory(account);
				}
				catch (Exception ex) { Log("Parallax Trade Sync couldn't read the fills of " + account.Name + ": " + ex.Message); }
				// Subscribed even when reading the history failed, so new fills still come
				// through.
				account.ExecutionUpdate += OnExecutionUpdate;
			}
		}

		/// <summary>
		/// NinjaTrader keeps yesterday's fills, and today's too for as long as the
		/// platform stays open. Each file keeps what it already has and appends what
		/// it doesn't, judged by the fill itself, so a fill is never written twice
		/// and a restart is exactly as harmless as this was on the first run.
		/// </summary>
		private void WriteHistory(Account account)
		{
			List<Execution> executions;
			lock (account.Executions) executions = account.Executions.ToList();
			// Grouped by FullName, since each instrument and account pair has a file of its own.
			foreach (var group in executions.Where(x => x.Instrument != null).GroupBy(x => x.Instrument.FullName))
			{
				var instrument = group.First().Instrument;
				// Order of the fills doesn't exist in here, only the time each was filled,
				// and two fills can share a time.
				var fills = group.OrderBy(x => x.Time).ToList();
				// Position is walked backwards from where this instrument stands now, which
				// is the only shape that survives a fill this add-in was never told about.
				int before = CurrentPosition(account, instrument);
				// Worked back from the position now: at long 2 with fills +1 and +1, the first
				// fill is written with position 1 and the second with 2.
				var positionAfter = new int[fills.Count];
				for (int i = fills.Count - 1; i >= 0; i--)
				{
					positionAfter[i] = before;
					before -= Signed(fills[i]);
				}
				for (int i = 0; i < fills.Count; i++) WriteFill(account, fills[i], positionAfter[i]);
				// From here on, live fills build on where the instrument stands now, not on the
				// walk above.
				positions[Key(account, instrument)] = CurrentPosition(account, instrument);
			}
		}
		#endregion

		#region Fills

		private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
		{
			Execution execution = e.Execution;
			// A removed execution isn't a new fill and is never written.
			if (execution == null || execution.Instrument == null || e.Operation == Operation.Remove) return;
			Account account = execution.Account;
			lock (gate)
			{
				string key = Key(account, execution.Instrument);
				int before;
				// An instrument with no key yet is counted as flat, so its first fill opens a
				// position.
				if (!positions.TryGetValue(key, out before)) before = 0;
				int after = before + Signed(execution);
				// A fill that was already written changes nothing.
				if (!WriteFill(account, execution, after)) return;
				positions[key] = after;
				// Execution time is in the platform's time zone, so it is turned into UTC before
				// comparing it with UtcNow.
				bool live = (DateTime.UtcNow - ToUtc(execution.Time)).TotalMilliseconds < LiveMs;
				// Also on the fill that turned a position around, since that's two events in one.
				if (live) ScheduleShots(account, execution, before, after);
				// The bracket is looked for only on a fill that opens from flat; a reversal or a
				// scale-in doesn't add one.
				if (live && before == 0 && after != 0)
					pending.Add(new PendingBracket { Account = account, Instrument = execution.Instrument,
						OrderId = execution.OrderId, Long = after > 0, Until = DateTime.UtcNow.AddMilliseconds(BracketMs) });
			}
		}

		private void OnTimer(object state)
		{
			try
			{
				lock (gate)
				{
					ReadShotSettings();
					TakeDueShots();
					CheckBrackets();
					// The first tick writes status at once, because ticks starts at 0.
					if (ticks++ % (StatusMs / 1000) == 0) WriteStatus();
				}
			}
			catch (Exception ex) { Log("Parallax Trade Sync: " + ex.Message); }
		}

		/// <summary>
		/// The stop and the target are working orders on the exit side. A position
		/// is watched until its stop shows up or the wait runs out, and when nothing
		/// was found on the other side it writes nothing, which is the truth.
		/// </summary>
		private void CheckBrackets()
		{
			var now = DateTime.UtcNow;
			foreach (var bracket in pending.ToList())
			{
				List<Order> orders;
				// Copied under the account's order lock, so an order added meanwhile can't break
				// the query.
				lock (bracket.Account.Orders)
					orders = bracket.Account.Orders.Where(x => x.Instrument == bracket.Instrument
						&& IsWorking(x.OrderState) && IsExitSide(x, bracket.Long)).ToList();
				double? stop = Nearest(orders.Where(x => x.OrderType == OrderType.StopMarket
					|| x.OrderType == OrderType.StopLimit).Select(x => x.StopPrice), bracket.Long, false);
				double? target = Nearest(orders.Where(x => x.OrderType == OrderType.Limit
					|| x.OrderType == OrderType.MIT).Select(x => x.OrderType == OrderType.MIT ? x.StopPrice : x.LimitPrice), bracket.Long, true);
				// The wait goes on only while there's no stop; a target on its own is written once
				// the time runs out.
				if (stop == null && now < bracket.Until) continue;
				pending.Remove(bracket);
				// Nothing on the exit side before the time ran out means nothing is written.
				if (stop == null && target == null) continue;
				var line = Start("bracket", bracket.Account, bracket.Instrument, bracket.OrderId);
				Field(line, "time", Iso(now));
				Field(line, "stop", stop);
				Field(line, "target", target);
				Append(FillsPath(bracket.Account, bracket.Instrument), line.Append('}').ToString());
			}
		}
		#endregion

		#region Screenshots

		private class ShotSettings
		{
			public string Trigger = "off";
			public string Mode = "desktop";
			public double EntryDelay, ExitDelay, ScaleDelay;
			// Read as X, Y, width, height in physical pixels.
			public List<Rect32> Monitors = new List<Rect32>();
		}

		private class PendingShot
		{
			public DateTime Due;
			public string Event;
			public Instrument Instrument;
			public string Account;
			public DateTime FillUtc;
		}

		/// <summary>
		/// One file for all of them, written by Parallax the moment you change a
		/// screenshot setting, and picked up up to a second later. KEY=VALUE, and a
		/// key it doesn't know is simply not read, so a newer Parallax never breaks
		/// an older add-in.
		/// </summary>
		private void ReadShotSettings()
		{
			string path = Path.Combine(folder, "screenshot-settings.txt");
			// A deleted file turns screenshots back off, since Trigger's default is "off".
			if (!File.Exists(path)) { shotSettings = new ShotSettings(); return; }
			DateTime writeTime = File.GetLastWriteTimeUtc(path);
			// Compared with the write time of the last read, so an unchanged file isn't parsed
			// again every second.
			if (writeTime == shotSettingsRead) return;
			var next = new ShotSettings();
			foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
			{
				string line = raw.Trim();
				int equal = line.IndexOf('=');
				// equal <= 0 also drops a line with no key before its "=".
				if (line.StartsWith("#") || equal <= 0) continue;
				string key = line.Substring(0, equal).Trim();
				string value = line.Substring(equal + 1).Trim();
				double number;
				// Read with the invariant culture, so "1.5" means one and a half whatever the
				// Windows region.
				bool isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
				if (key == "trigger") next.Trigger = value;
				else if (key == "mode") next.Mode = value;
				else if (key == "entryDelay" && isNumber) next.EntryDelay = number;
				else if (key == "exitDelay" && isNumber) next.ExitDelay = number;
				else if (key == "scaleDelay" && isNumber) next.ScaleDelay = number;
				else if (key == "monitor")
				{
					// A part that isn't a whole number becomes null, which leaves the line out
					// wherever it lands.
					int?[] parts = value.Split(',').Select(x => { int n; return int.TryParse(x.Trim(), out n) ? n : (int?)null; }).ToArray();
					// "100,0,1920,1080" becomes the rectangle from 100,0 to 2020,1080.
					if (parts.Length == 4 && !parts.Contains(null) && parts[2] > 0 && parts[3] > 0)
						next.Monitors.Add(new Rect32 { Left = parts[0].Value, Top = parts[1].Value, Right = parts[0].Value + parts[2].Value, Bottom = parts[1].Value + parts[3].Value });
				}
			}
			shotSettings = next;
			shotSettingsRead = writeTime;
		}

		private void ScheduleShots(Account account, Execution execution, int before, int after)
		{
			// Copied once so the timer swapping in new settings can't change them halfway through.
			ShotSettings s = shotSettings;
			if (s.Trigger != "firstLast" && s.Trigger != "allFills") return;
			// A fill that opens and a fill that closes can be the same fill, and
			// NinjaTrader doesn't say which leg an execution is from — the signed
			// position before and after is the only reading of it that holds.
			var wanted = new List<KeyValuePair<string, double>>();
			// Long 2 to short 1 adds both an exit and an entry, one shot for each.
			if (before != 0 && (after == 0 || (before > 0) != (after > 0))) wanted.Add(new KeyValuePair<string, double>("exit", s.ExitDelay));
			if (after != 0 && (before == 0 || (before > 0) != (after > 0))) wanted.Add(new KeyValuePair<string, double>("entry", s.EntryDelay));
			// A fill that neither opens nor closes gets a shot only under "allFills".
			if (wanted.Count == 0 && s.Trigger == "allFills") wanted.Add(new KeyValuePair<string, double>("scale", s.ScaleDelay));
			foreach (var shot in wanted)
				shots.Add(new PendingShot { Due = DateTime.UtcNow.AddSeconds(Math.Max(0, shot.Value)), Event = shot.Key,
					Instrument = execution.Instrument, Account = account.Name, FillUtc = ToUtc(execution.Time) });
		}

		/// <summary>
		/// Captured on a thread of its own so the fill keeps being read while it
		/// happens, and because DPI awareness is a per-thread setting here — without
		/// it the coordinates are scaled and the picture is the wrong part of the desktop.
		/// </summary>
		private void TakeDueShots()
		{
			DateTime now = DateTime.UtcNow;
			foreach (var shot in shots.Where(x => x.Due <= now).ToList())
			{
				shots.Remove(shot);
				string name = shot.Event + "__" + Iso(shot.FillUtc).Replace("-", "").Replace(":", "").Replace(".", "")
					+ "__" + Safe(shot.Account) + "__" + (++shotCounter);
				string shotFolder = Path.Combine(folder, "shots");
				string mode = shotSettings.Mode;
				// Copied here, because the capture thread runs outside the lock while the settings
				// can be replaced.
				List<Rect32> monitors = shotSettings.Monitors.ToList();
				var thread = new Thread(() =>
				{
					try
					{
						IntPtr chart = mode == "chart" ? ChartWindow(shot.Instrument) : IntPtr.Zero;
						if (mode == "chart" && chart == IntPtr.Zero)
						{
							Log("Parallax Trade Sync: no open chart of " + shot.Instrument.FullName + " to take the " + shot.Event + " screenshot from (Chart only).");
							return;
						}
						Directory.CreateDirectory(shotFolder);
						Capture(shot, mode, monitors, chart, shotFolder, name);
					}
					catch (Exception ex) { Log("Parallax Trade Sync couldn't take a screenshot: " + ex.Message); }
				});
				// STA because the capture thread creates WPF imaging objects.
				thread.SetApartmentState(ApartmentState.STA);
				// A background thread doesn't keep NinjaTrader from closing.
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// The chart that's showing the instrument, or failing that one showing the
		/// same master instrument. Each window is read on its own dispatcher, because
		/// a WPF window can't be read from off it.
		/// </summary>
		private static IntPtr ChartWindow(Instrument instrument)
		{
			List<Window> windows;
			// Copied under the lock so no dispatcher call is made while it is held.
			lock (Globals.AllWindows) windows = Globals.AllWindows.ToList();
			IntPtr sameBase = IntPtr.Zero;
			foreach (Window window in windows)
			{
				if (!(window is Chart)) continue;
				int match = 0;
				IntPtr handle = IntPtr.Zero;
				try
				{
					window.Dispatcher.Invoke(new Action(() =>
					{
						var chart = (Chart)window;
						if (chart.ActiveChartControl == null || chart.ActiveChartControl.Instrument == null) return;
						// A minimized or hidden chart would capture whatever is in front of where
						// it was, so it doesn't count.
						if (window.WindowState == WindowState.Minimized || !window.IsVisible) return;
						Instrument onChart = chart.ActiveChartControl.Instrument;
						handle = new WindowInteropHelper(window).Handle;
						if (onChart.FullName == instrument.FullName) match = 2;
						else if (onChart.MasterInstrument != null && instrument.MasterInstrument != null
							&& onChart.MasterInstrument.Name == instrument.MasterInstrument.Name) match = 1;
					}), TimeSpan.FromSeconds(2));
				}
				catch (Exception) { continue; }
				// A chart of the exact instrument wins straight away; otherwise the first one on
				// the same master instrument is used.
				if (match == 2) return handle;
				if (match == 1 && sameBase == IntPtr.Zero) sameBase = handle;
			}
			return sameBase;
		}

		[DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
		[DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnumProc callback, IntPtr data);
		[DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect32 rect);
		[DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out Rect32 value, int size);
		[DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
		[DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
		[DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
		[DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
		[DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
		[DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
		[DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
		[DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
		private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, ref Rect32 rect, IntPtr data);
		private struct Rect32 { public int Left, Top, Right, Bottom; }

		private void Capture(PendingShot shot, string mode, List<Rect32> monitors, IntPtr chart, string shotFolder, string name)
		{
			// Per-monitor DPI awareness for this thread, so the coordinates are physical
			// pixels above 100% scaling. An old Windows 10 doesn't have it, and the
			// default there is the behaviour this already had.
			IntPtr previous = IntPtr.Zero;
			// -4 asks for per-monitor DPI awareness, version 2; the old context is put back in the
			// finally block.
			try { previous = SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
			try
			{
				if (mode == "chart")
				{
					Rect32 bounds;
					// The extended frame bounds leave out the invisible resize border;
					// GetWindowRect is used only when DWM fails.
					if (DwmGetWindowAttribute(chart, 9 /* DWMWA_EXTENDED_FRAME_BOUNDS */, out bounds, Marshal.SizeOf(typeof(Rect32))) != 0)
						GetWindowRect(chart, out bounds);
					SaveShot(shot, "chart", bounds, null, shotFolder, name);
					return;
				}
				// With no monitors in the settings, every monitor Windows reports is taken.
				List<Rect32> areas = monitors.Count > 0 ? monitors : AllMonitors();
				for (int i = 0; i < areas.Count; i++)
					SaveShot(shot, "desktop", areas[i], areas[i], shotFolder,
						name + "__" + (i + 1));
			}
			finally
			{
				if (previous != IntPtr.Zero) SetThreadDpiAwarenessContext(previous);
			}
		}

		private static List<Rect32> AllMonitors()
		{
			var found = new List<Rect32>();
			EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate(IntPtr monitor, IntPtr dc, ref Rect32 rect, IntPtr data)
			{
				found.Add(rect);
				return true;
			}, IntPtr.Zero);
			return found;
		}

		private static void SaveShot(PendingShot shot, string mode, Rect32 bounds, Rect32? monitor, string shotFolder, string name)
		{
			int width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top;
			// An empty or inverted rectangle is skipped without writing a file.
			if (width <= 0 || height <= 0) return;
			IntPtr screen = GetDC(IntPtr.Zero);
			IntPtr memory = CreateCompatibleDC(screen);
			IntPtr bitmap = CreateCompatibleBitmap(screen, width, height);
			IntPtr previous = SelectObject(memory, bitmap);
			try
			{
				// CAPTUREBLT, because a layered window on top is part of what's on
				// screen and plain SRCCOPY doesn't take it.
				BitBlt(memory, 0, 0, width, height, screen, bounds.Left, bounds.Top, 0x00CC0020 | 0x40000000);
				// The bitmap is selected out of the memory DC before it is turned into an image.
				SelectObject(memory, previous);
				BitmapSource image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero,
					Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				var encoder = new PngBitmapEncoder();
				encoder.Frames.Add(BitmapFrame.Create(image));
				string path = Path.Combine(shotFolder, name + ".png");
				// Saved under .tmp and then moved, so the journal never sees half a PNG.
				using (var stream = new FileStream(path + ".tmp", FileMode.Create))
					encoder.Save(stream);
				// File.Move throws when the name is already taken; the counter keeps names from
				// repeating.
				File.Move(path + ".tmp", path);
			}
			finally
			{
				DeleteObject(bitmap); DeleteDC(memory); ReleaseDC(IntPtr.Zero, screen);
			}
			var line = new StringBuilder("{\"v\":1");
			Field(line, "kind", "shot"); Field(line, "platform", NT);
			Field(line, "event", shot.Event); Field(line, "symbol", shot.Instrument.FullName);
			Field(line, "account", shot.Account); Field(line, "fillTime", Iso(shot.FillUtc));
			Field(line, "mode", mode);
			// The JSON is written after the PNG, so an image is already there whenever its JSON
			// is.
			Field(line, "image", name + ".png"); Field(line, "taken", Iso(DateTime.UtcNow));
			if (monitor != null)
			{
				Rect32 r = monitor.Value;
				line.Append(",\"monitor\":{\"x\":").Append(r.Left).Append(",\"y\":").Append(r.Top)
					.Append(",\"width\":").Append(r.Right - r.Left).Append(",\"height\":").Append(r.Bottom - r.Top).Append('}');
			}
			string meta = Path.Combine(shotFolder, name + ".json");
			File.WriteAllText(meta + ".tmp", line.Append("}\n").ToString(), new UTF8Encoding(false));
			File.Move(meta + ".tmp", meta);
		}
		#endregion

		#region Files

		/// <summary>
		/// True if the fill was written, false if it already was — judged by its
		/// execution ID or, where it has none, by its order, time and quantity.
		/// </summary>
		private bool WriteFill(Account account, Execution execution, int positionAfter)
		{
			string path = FillsPath(account, execution.Instrument);
			var identifiers = WrittenIds(path);
			string id = string.IsNullOrEmpty(execution.ExecutionId)
				? execution.OrderId + "|" + execution.Time.Ticks + "|" + execution.Quantity
				: execution.ExecutionId;
			if (identifiers.Contains(id)) return false;
			var line = Start("fill", account, execution.Instrument, execution.OrderId);
			Field(line, "time", Iso(ToUtc(execution.Time)));
			Field(line, "side", Signed(execution) > 0 ? "buy" : "sell");
			Field(line, "qty", execution.Quantity);
			Field(line, "price", execution.Price);
			Field(line, "position", positionAfter);
			line.Append(",\"sim\":").Append(IsSim(account) ? "true" : "false");
			Field(line, "exec", id);
			Field(line, "commission", execution.Commission + execution.Fee);
			Field(line, "note", "");
			Append(path, line.Append('}').ToString());
			// Added only once the line is written, so a fill whose write failed is written when the
			// history is next read.
			identifiers.Add(id);
			return true;
		}

		/// <summary>
		/// Read once per file rather than per fill — the file keeps every fill ever
		/// written, so reading it again on each fill would grow with the file.
		/// </summary>
		private HashSet<string> WrittenIds(string path)
		{
			HashSet<string> ids;
			if (written.TryGetValue(path, out ids)) return ids;
			ids = new HashSet<string>();
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					// Only lines of kind "fill" count, and escaped characters are undone, so an ID
					// comes back the same as it was written.
					Match id = Regex.Match(line, "\"kind\":\"fill\".*\"exec\":\"((?:[^\"\\\\]|\\\\.)*)\"");
					if (id.Success) ids.Add(Regex.Unescape(id.Groups[1].Value));
				}
			written[path] = ids;
			return ids;
		}

		private void WriteStatus()
		{
			var line = new StringBuilder("{\"v\":1,\"kind\":\"status\",\"platform\":\"" + NT + "\"");
			Field(line, "time", Iso(DateTime.UtcNow));
			Field(line, "addon", Version);
			Field(line, "ninjatrader", Globals.ProductVersion);
			line.Append(",\"accounts\":[");
			// Called under the gate lock from OnTimer, so watched can't change while it is read.
			line.Append(string.Join(",", watched.Select(x => Quote(x.Name)).ToArray()));
			line.Append("]}");
			// Written to a file and then moved, so a half-written file is never read.
			string path = Path.Combine(folder, "status.json");
			File.WriteAllText(path + ".tmp", line.ToString(), new UTF8Encoding(false));
			// File.Move won't replace a file, so the old one is deleted first; between the two
			// steps there is no status.json at all.
			if (File.Exists(path)) File.Delete(path);
			File.Move(path + ".tmp", path);
		}
		#endregion

		#region Helpers

		private class PendingBracket
		{
			public Account Account;
			public Instrument Instrument;
			public string OrderId;
			public bool Long;
			public DateTime Until;
		}

		/// <summary>The working order nearest the trade on one side.</summary>
		private static double? Nearest(IEnumerable<double> prices, bool isLong, bool target)
		{
			// Prices of zero or below are taken as unset and left out.
			var values = prices.Where(x => x > 0).ToList();
			if (values.Count == 0) return null;
			// A long stop is below the fill and a long target above it; a short the other way round.
			return isLong != target ? values.Max() : values.Min();
		}

		private static bool IsWorking(OrderState state)
		{
			return state == OrderState.Working || state == OrderState.Accepted || state == OrderState.PartFilled
				|| state == OrderState.TriggerPending || state == OrderState.ChangePending || state == OrderState.Initialized;
		}

		/// <summary>Selling closes a long, buying or buying to cover closes a short.</summary>
		private static bool IsExitSide(Order order, bool isLong)
		{
			return isLong ? order.OrderAction == OrderAction.Sell : order.OrderAction == OrderAction.Buy
				|| order.OrderAction == OrderAction.BuyToCover;
		}

		/// <summary>Positive is long, negative short. Adding signed numbers keeps reading right through a straight reversal, which is one fill.</summary>
		private static int Signed(Execution execution)
		{
			// Only Long counts as a buy; any other MarketPosition gives a negative quantity.
			return execution.MarketPosition != MarketPosition.Long ? -execution.Quantity : execution.Quantity;
		}

		private static int CurrentPosition(Account account, Instrument instrument)
		{
			lock (account.Positions)
			{
				Position position = account.Positions.FirstOrDefault(x => x.Instrument == instrument);
				if (position == null) return 0;
				if (position.MarketPosition == MarketPosition.Long) return position.Quantity;
				if (position.MarketPosition == MarketPosition.Short) return -position.Quantity;
				// Flat reads as 0, the same as having no position.
				return 0;
			}
		}

		/// <summary>Simulated by its provider, or else by a sim or demo account name.</summary>
		private static bool IsSim(Account account)
		{
			return account.Provider == Provider.Simulator || account.Provider == Provider.Playback
				|| Regex.IsMatch(account.Name ?? "", "^(sim\\d*|demo)", RegexOptions.IgnoreCase);
		}

		private static DateTime ToUtc(DateTime time)
		{
			if (time.Kind == DateTimeKind.Utc) return time;
			// An Unspecified or Local time is taken as being in the platform's configured time
			// zone.
			return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), Globals.GeneralOptions.TimeZoneInfo);
		}

		/// <summary>
		/// Two accounts can hold the same instrument, so both names go into the key.
		/// </summary>
		private static string Key(Account account, Instrument instrument) { return account.Name + "|" + instrument.FullName; }

		private string FillsPath(Account account, Instrument instrument)
		{
			// Instrument first, then account.
			return Path.Combine(folder, "fills__" + Safe(instrument.FullName) + "__" + Safe(account.Name) + ".jsonl");
		}

		/// <summary>
		/// Anything other than letters, digits, dot, underscore and dash becomes "_", so two
		/// different names can give the same file.
		/// </summary>
		private static string Safe(string name) { return Regex.Replace(name ?? "", "[^A-Za-z0-9._-]", "_"); }

		private static StringBuilder Start(string kind, Account account, Instrument instrument, string orderId)
		{
			var line = new StringBuilder("{\"v\":1");
			Field(line, "kind", kind); Field(line, "platform", NT);
			Field(line, "symbol", instrument.FullName);
			Field(line, "account", account.Name);
			Field(line, "order", orderId ?? "");
			return line;
		}

		private static void Field(StringBuilder line, string name, string value)
		{
			line.Append(',').Append(Quote(name)).Append(':').Append(Quote(value));
		}

		private static void Field(StringBuilder line, string name, double? value)
		{
			line.Append(',').Append(Quote(name)).Append(':');
			if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) { line.Append("null"); return; }
			// "R" writes a double so that it reads back as exactly the same number.
			line.Append(value.Value.ToString("R", CultureInfo.InvariantCulture));
		}

		private static string Quote(string text)
		{
			var q = new StringBuilder("\"");
			string s = text ?? "";
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '"' || c == '\\') q.Append('\\').Append(c);
				else if (c < 0x20) q.Append("\\u").Append(((int)c).ToString("x4"));
				else q.Append(c);
			}
			return q.Append('"').ToString();
		}

		/// <summary>UTC to the millisecond, marked with a Z.</summary>
		private static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture); }

		private static void Append(string path, string line) { File.AppendAllText(path, line + "\n", new UTF8Encoding(false)); }

		private static void Log(string message) { Output.Process(message, PrintTo.OutputTab1); }
		#endregion
	}
}
