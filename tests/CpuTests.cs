/*
 * Runs the program against fresh or prepared SQLite files and checks its CPU replies. It covers
 * live samples and the averaging of history slots, plus their reload after a restart. It also
 * checks that malformed requests get an empty answer, that old rows are pruned, and how many items
 * the fixed-size sample list keeps.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Xml;
using iStatServerService;
using Xunit;

namespace Tests
{
	public class CpuTests
	{
		const string AllIntervals = "<r><cpu samples=\"0|0|0|0|0|0|0|0\"/></r>";

		/// <summary>
		/// Parses with the invariant culture so decimal points read the same whatever the machine's
		/// locale.
		/// </summary>
		static double Number(XmlNode node, string attribute)
		{
			return double.Parse(((XmlElement)node).GetAttribute(attribute), CultureInfo.InvariantCulture);
		}

		[Fact]
		public void StartAnswersCpuRequest()
		{
			var program = new Program(Start.NewDatabase());
			try
			{
				// Three seconds gives at least the two live samples asserted below.
				Start.Wait(3);
				var stats = Start.Ask(program, AllIntervals).SelectNodes("/stats/stat[@type='cpu']");

				Assert.Equal(8, stats.Count);
				Assert.True(stats[0].SelectNodes("s[@u and @p]").Count >= 2);
				Assert.True(Number(stats[0], "tasks") > 0);
				Assert.True(Number(stats[0], "threads") > 0);
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void HistorySlotIsAveragedAndReloadedAfterRestart()
		{
			var path = Start.NewDatabase();
			var program = new Program(path);
			XmlNode slot;
			try
			{
				// Eight seconds lets at least one interval-1 history slot fill, which is taken as
				// the first non-empty slot.
				Start.Wait(8);
				var reply = Start.Ask(program, AllIntervals);
				slot = reply.SelectSingleNode("/stats/stat[@interval='1']/s[not(@empty)]");
				var time = Number(slot, "time");
				// Picks the live samples timed from six seconds before the slot's time up to that
				// time, the window the slot is expected to average.
				var window = reply.SelectNodes($"/stats/stat[@interval='0']/s[@time >= {time - 6} and @time <= {time}]").Cast<XmlNode>();

				Assert.Equal(window.Average(s => Number(s, "u")), Number(slot, "u"), 6);
				Assert.Equal(window.Average(s => Number(s, "p")), Number(slot, "p"), 6);
			}
			finally
			{
				program.Stop();
			}

			// A second program on the same file must read the saved slot back with the same id and
			// user value.
			program = new Program(path);
			try
			{
				var stat = Start.Ask(program, AllIntervals).SelectSingleNode("/stats/stat[@interval='1']");
				var reloaded = (XmlElement)stat.SelectSingleNode($"s[@id='{((XmlElement)slot).GetAttribute("id")}']");

				Assert.Equal(((XmlElement)slot).GetAttribute("u"), reloaded.GetAttribute("u"));
				Assert.True(Number(stat, "id") >= Number(slot, "id"));
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void MalformedRequestIsAnsweredEmptyAndTheNextInFull()
		{
			var program = new Program(Start.NewDatabase());
			try
			{
				// A truncated request must come back as an empty stats element, not an exception.
				Assert.Equal("<stats />", StringCompression.DecompressString(program.Answer("<r><cpu")));
				Assert.Equal("<stats />", StringCompression.DecompressString(program.Answer("<r><cpu samples=\"0|x\"/></r>")));
				// The program must still answer a well-formed request in full after the two bad
				// ones.
				Assert.Equal(8, Start.Ask(program, AllIntervals).SelectNodes("/stats/stat").Count);
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void RemoveOldSamplesDeletesRowsBeyondTheKeptHistory()
		{
			var path = Start.NewDatabase();
			// Starting and stopping once leaves a database file with its tables made.
			new Program(path).Stop();

			// Current time in whole seconds since 1970 in UTC.
			var now = Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
			using (var connection = new SQLiteConnection("Data Source=" + path))
			{
				connection.Open();
				new SQLiteCommand("delete from cpu_hour", connection).ExecuteNonQuery();
				// Inserts samples 1 to 700, six seconds apart, so sample 700 is at now and sample
				// 1 is 4194 seconds earlier.
				for (int sample = 1; sample <= 700; sample++)
				{
					var insert = new SQLiteCommand("insert into cpu_hour (sample, time, user, priv) values(@sample, @time, 1, 1)", connection);
					insert.Parameters.AddWithValue("@sample", sample);
					insert.Parameters.AddWithValue("@time", now - (700 - sample) * 6);
					insert.ExecuteNonQuery();
				}
			}

			var program = new Program(path);
			try
			{
				program.RemoveOldSamples();
				var remaining = new SQLiteCommand("select min(sample) from cpu_hour", Database.Instance.connection).ExecuteScalar();

				// Min sample 98 means rows 98 to 700 remain; sample 98 lies 602 × 6 = 3612 seconds
				// before now.
				Assert.Equal(98L, remaining);
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void FixedSizedListKeepsTheNewest602()
		{
			// Adding 0 to 699 keeps the newest 602 values, newest first: index 0 holds 699, and
			// index 601 holds 98, so 0 to 97 are dropped.
			var list = new FixedSizedList<int>();
			for (int i = 0; i < 700; i++)
			{
				list.AddSample(i);
			}

			Assert.Equal(602, list.Count);
			Assert.Equal(699, list[0]);
			Assert.Equal(98, list[601]);
		}
	}
}
