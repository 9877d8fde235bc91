/*
 * Builds fake hwmon folders under a temporary /sys, starts the program and checks which sensors it
 * lists, with their limits and latest values. One test changes readings and removes a chip between
 * ticks. It checks that the lowest and highest readings are kept in memory and in the database,
 * and that they survive a restart. The other test keeps adding and removing fifty sensors while
 * requests arrive, and each reply must still hold items.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml;
using iStatServerService;
using Xunit;

namespace Tests
{
	public class SensorTests
	{
		const string Request = "<r><sensors><item samples=\"0\"/></sensors></r>";

		/// <summary>
		/// Flattens each sensor item to its uuid, type, low, high and name, then its last sample's
		/// value. When an item has no sample, the null-conditional leaves the value blank.
		/// </summary>
		static string[] Items(Program program)
		{
			return Start.Ask(program, Request).SelectNodes("/stats/stat[@type='sensors']/item").Cast<XmlElement>()
				.Select(i => string.Join(" ", new[] { "uuid", "type", "low", "high" }.Select(i.GetAttribute)) + " " + i.GetAttribute("n") + " = " + ((XmlElement)i.LastChild)?.GetAttribute("v"))
				.ToArray();
		}

		[Fact]
		public void StartListsSensorsAndKeepsTheirLimits()
		{
			// Raw files are in thousandths for temperature and voltage and millionths for power.
			// So 45000 reads as 45, 1500 as 1.5 and 15000000 as 15, while fan speed is used as is.
			var sys = Start.NewSysfs();
			Start.Write(sys, "class/hwmon/hwmon0/name", "coretemp");
			Start.Write(sys, "class/hwmon/hwmon0/temp1_input", "45000");
			Start.Write(sys, "class/hwmon/hwmon0/temp1_label", "Package");
			Start.Write(sys, "class/hwmon/hwmon1/name", "nct6775");
			Start.Write(sys, "class/hwmon/hwmon1/fan1_input", "1200");
			Start.Write(sys, "class/hwmon/hwmon1/in0_input", "1500");
			Start.Write(sys, "class/hwmon/hwmon1/power1_input", "15000000");
			var path = Start.NewDatabase();

			var program = new Program(path);
			try
			{
				Start.Wait(2.5);
				Assert.Equal(new[]
				{
					"/hwmon0/temp1 2 45 45 coretemp Package = 45",
					"/hwmon1/fan1 3 1200 1200 nct6775 fan1 = 1200",
					"/hwmon1/in0 0 1.5 1.5 nct6775 in0 = 1.5",
					"/hwmon1/power1 5 15 15 nct6775 power1 = 15"
				}, Items(program));

				// The temperature goes to 60 and then 30 over two waits, and the second chip is
				// deleted in between.
				Start.Write(sys, "class/hwmon/hwmon0/temp1_input", "60000");
				Start.Wait(1.5);
				Start.Write(sys, "class/hwmon/hwmon0/temp1_input", "30000");
				Directory.Delete(Path.Combine(sys, "class/hwmon/hwmon1"), true);
				Start.Wait(1.5);

				// Only the remaining sensor is listed, with low 30 and high 60 taken from the
				// readings it has seen.
				Assert.Equal(new[] { "/hwmon0/temp1 2 30 60 coretemp Package = 30" }, Items(program));
				var limits = new SQLiteCommand("select low || ' ' || high from sensor_limits where uuid = '/hwmon0/temp1'", Database.Instance.connection).ExecuteScalar();
				// The same limits must also be saved in the sensor_limits table.
				Assert.Equal("30.0 60.0", limits);
			}
			finally
			{
				program.Stop();
			}

			program = new Program(path);
			try
			{
				// After a restart the sensor is listed at once with its saved limits but no sample
				// yet, so its value is blank.
				Assert.Equal("/hwmon0/temp1 2 30 60 coretemp Package = ", Items(program).Single());
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void RepliesStayWholeWhileTicksChangeTheSensors()
		{
			var sys = Start.NewSysfs();
			var chip = Path.Combine(sys, "class/hwmon/hwmon1");
			// Writes fifty temperature inputs into the second chip's folder, making the folder
			// again if needed.
			Action writeChip = () =>
			{
				for (int i = 1; i <= 50; i++)
				{
					Start.Write(chip, $"temp{i}_input", "45000");
				}
			};
			Start.Write(sys, "class/hwmon/hwmon0/temp1_input", "45000");
			writeChip();

			var program = new Program(Start.NewDatabase());
			try
			{
				// Keeps requesting for four seconds so many requests fall between and across
				// ticks.
				var until = DateTime.UtcNow.AddSeconds(4);
				while (DateTime.UtcNow < until)
				{
					// The second chip's 50 sensors go and come back between ticks, which fall on
					// whole seconds, so every tick changes the item list.
					var present = DateTime.UtcNow.AddSeconds(0.5).Second % 2 == 0;
					if (!present && Directory.Exists(chip))
					{
						Directory.Delete(chip, true);
					}
					else if (present && !Directory.Exists(chip))
					{
						writeChip();
					}

					// The first chip never goes away, so any reply with no items at all would show
					// a reply built while the list was only partly rebuilt.
					Assert.NotEmpty(Start.Ask(program, Request).SelectNodes("/stats/stat/item"));
				}
			}
			finally
			{
				program.Stop();
			}
		}
	}
}
