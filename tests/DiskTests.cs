/*
 * Checks the disk and disk-activity replies against the real root drive and a fresh database. It
 * also checks that their history slots are saved and reloaded unchanged. One test drives the whole
 * program, while the other opens the database directly and builds a disk-activity item by hand.
 * The hand-built item lets the averaging of one history slot be traced exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using iStatServerService;
using Xunit;

namespace Tests
{
	public class DiskTests
	{
		/// <summary>
		/// Asks for two disk intervals and three disk-activity intervals, each from sample 0.
		/// </summary>
		const string Request = "<r><disks><item samples=\"0|0\"/></disks><diskactivity><item samples=\"0|0|0\"/></diskactivity></r>";

		[Fact]
		public void StartAnswersDisksAndReloadsTheirHistory()
		{
			var path = Start.NewDatabase();
			var program = new Program(path);
			XmlElement slot;
			try
			{
				Start.Wait(8);
				var reply = Start.Ask(program, Request);
				// Takes the newest live sample of the root item.
				var live = (XmlElement)reply.SelectSingleNode("/stats/stat[@type='disks' and @interval='0']/item[@uuid='/']/s[last()]");
				Func<string, double> number = name => double.Parse(live.GetAttribute(name), System.Globalization.CultureInfo.InvariantCulture);

				Assert.Equal(new DriveInfo("/").TotalSize, number("s"));
				// Size must equal used plus free.
				Assert.Equal(number("s"), number("u") + number("f"));
				Assert.Equal(3, reply.SelectNodes("/stats/stat[@type='diskactivity']").Count);
				// Keeps the first interval-1 slot so the restarted program can be checked against
				// it.
				slot = (XmlElement)reply.SelectSingleNode("/stats/stat[@type='disks' and @interval='1']/item[@uuid='/']/s");
			}
			finally
			{
				program.Stop();
			}

			program = new Program(path);
			try
			{
				var reloaded = Start.Ask(program, Request).SelectSingleNode($"/stats/stat[@type='disks' and @interval='1']/item[@uuid='/']/s[@id='{slot.GetAttribute("id")}']");

				// The reloaded slot must match the saved one attribute for attribute.
				Assert.Equal(slot.OuterXml, reloaded.OuterXml);
			}
			finally
			{
				program.Stop();
			}
		}

		[Fact]
		public void DiskActivityHistorySlotIsAveragedAndReloaded()
		{
			var path = Start.NewDatabase();
			// Opens the database without a Program, so no ticks run and only the steps below touch
			// the data.
			Database.Open(path);
			var activity = new StatDiskActivity();
			var item = new StatDiskActivityItem("sda");
			activity._items.Add(item);
			var now = Math.Floor((DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds);
			for (int second = 1; second <= 6; second++)
			{
				// Six samples, one second apart from now-6 to now-1, with reads 100 to 600 and
				// writes 1 to 6. Their averages are 2100/6 = 350 and 21/6 = 3.5.
				item.storage[0].AddSample(new DiskActivityStatQueue { SampleID = second, Time = now - 7 + second, read = second * 100, write = second, readIOPS = 2, writeIOPS = 4 });
			}

			// Setting the current time and a next-slot time already past makes UpdateHistory form
			// the interval-1 slot now; its expected time is that now-1.
			activity.sampleIndexConfig[0].Time = now;
			activity.sampleIndexConfig[1].NextTime = now - 1;
			activity.UpdateHistory();
			// Flushes the queued writes so the load below finds the new row.
			Database.Instance.WriteQueue();

			var reloaded = new StatDiskActivityItem("sda");
			// Reads the saved rows for the item's uuid back through its row handler into a fresh
			// item.
			new StatDiskActivity().loadPreviousSamples(reloaded.uuid, reloaded.processItemDatabaseRow);
			Database.Instance.connection.Close();

			foreach (var slot in new[] { item.storage[1].Single(), reloaded.storage[1].Single() })
			{
				// The slot made in memory and the slot read back must both hold the same averages,
				// IOPS and time.
				Assert.Equal(new[] { 350, 3.5, 2, 4, now - 1 }, new[] { slot.read, slot.write, slot.readIOPS, slot.writeIOPS, slot.Time });
			}
		}
	}
}
