/*
 * Builds a fake /sys tree holding two batteries and one mains supply, then starts the program on a
 * fresh database and checks its battery replies. Each battery item is flattened into one string of
 * six attributes for comparison. A mains entry must not be listed, even when asked for by key. A
 * changed capacity file must show up after the periodic reread.
 */
using System.Linq;
using System.Xml;
using iStatServerService;
using Xunit;

namespace Tests
{
	public class BatteryTests
	{
		[Fact]
		public void StartListsBatteriesButNotMains()
		{
			var sys = Start.NewSysfs();
			Start.Write(sys, "class/power_supply/BAT0/type", "Battery");
			Start.Write(sys, "class/power_supply/BAT0/model_name", "Primary");
			Start.Write(sys, "class/power_supply/BAT0/status", "Discharging");
			Start.Write(sys, "class/power_supply/BAT0/capacity", "80");
			Start.Write(sys, "class/power_supply/BAT0/energy_now", "30000000");
			Start.Write(sys, "class/power_supply/BAT0/energy_full", "50000000");
			Start.Write(sys, "class/power_supply/BAT0/power_now", "15000000");
			Start.Write(sys, "class/power_supply/BAT1/type", "Battery");
			Start.Write(sys, "class/power_supply/BAT1/status", "Charging");
			Start.Write(sys, "class/power_supply/BAT1/capacity", "40");
			Start.Write(sys, "class/power_supply/BAT1/charge_now", "2000000");
			Start.Write(sys, "class/power_supply/BAT1/charge_full", "5000000");
			Start.Write(sys, "class/power_supply/BAT1/current_now", "1500000");
			Start.Write(sys, "class/power_supply/AC/type", "Mains");

			var program = new Program(Start.NewDatabase());
			try
			{
				// Joins uuid, name, state, source, time and percentage into one space-separated
				// string per item.
				var items = Start.Ask(program, "<r><battery><item samples=\"0\"/></battery></r>")
					.SelectNodes("/stats/stat[@type='battery']/item").Cast<XmlElement>()
					.Select(i => string.Join(" ", new[] { "uuid", "name", "state", "source", "time", "percentage" }.Select(i.GetAttribute)));

				// BAT1 has no model_name, so its name is expected to be its uuid. The time of 120
				// fits both batteries' files: 30000000/15000000 is two hours for BAT0, and
				// (5000000-2000000)/1500000 is two hours for BAT1.
				Assert.Equal(new[] { "BAT0 Primary 2 0 120 80", "BAT1 BAT1 1 1 120 40" }, items);

				// Asking for the mains supply by key must give a battery stat with no items.
				var other = Start.Ask(program, "<r><battery><item samples=\"0\" key=\"AC:0\"/></battery></r>").SelectSingleNode("/stats/stat[@type='battery']");
				Assert.Empty(other.ChildNodes);

				// Batteries are read again on every third tick, and a tick comes about every 2 seconds.
				Start.Write(sys, "class/power_supply/BAT0/capacity", "79");
				// Seven seconds covers one full three-tick reread with a second to spare.
				Start.Wait(7);
				var percentage = Start.Ask(program, "<r><battery><item samples=\"0\" key=\"BAT0:0\"/></battery></r>").SelectSingleNode("//item/@percentage");
				Assert.Equal("79", percentage.Value);
			}
			finally
			{
				// Stopped in finally so the program's ticks end even when an assertion throws.
				program.Stop();
			}
		}
	}
}
