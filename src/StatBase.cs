/*
 * Holds the sampling state shared by the stat collectors. There are eight levels, each with a
 * SampleIndexConfig schedule and a bounded list: level 0 is the per-second live level, and levels
 * 1 to 7 are history levels. Setup must run first, because the other methods index into the arrays
 * it fills. fillGapsAtIndex and nextInterval advance the schedules against seconds elapsed since
 * Database.Instance.Time1970. History rows live in tables named by databasePrefix plus
 * Database.Instance.tableAtIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Data.SQLite;

namespace iStatServerService
{
	class SampleIndexConfig
	{
		public long SampleID { get; set; }			// Storage id of the sample
		public double Time { get; set; }			// Sample time
		public double NextTime { get; set; }		// Next sample time
		public double Interval { get; set; }		// Interval time
		public int StorageIndex { get; set; }		// Which storage index to take from
	}
		
	class StatBase
	{
		public long sessionID;
		public long sequence;
		/// <summary>
		/// A value of 1 makes history use companion tables whose names end in "_id".
		/// </summary>
		public int databaseType;
		public bool ready = false;
		public SampleIndexConfig[] sampleIndexConfig = new SampleIndexConfig[8];
		public System.Timers.Timer _timer;
		public Object _lock = new Object();
		public string databasePrefix = "";

		public FixedSizedList<MultipleSampleIndex>[] sampleIndex = new FixedSizedList<MultipleSampleIndex>[8];

		/// <summary>
		/// Queues a deletion keyed by each history level's current SampleID. Level 0 is skipped,
		/// and with databaseType 1 the "_id" table also gets a deletion.
		/// </summary>
		public void RemoveOldSamples()
		{
			for (int i = 1; i < 8; i++)
			{
				if (databaseType == 1)
				{
					var tbl = databasePrefix + Database.Instance.tableAtIndex(i) + "_id";
					Database.Instance.AddDeletion(tbl, this.sampleIndexConfig[i].SampleID);
				}

				var tableName = databasePrefix + Database.Instance.tableAtIndex(i);
				Database.Instance.AddDeletion(tableName, this.sampleIndexConfig[i].SampleID);
			}
		}

		/// <summary>
		/// Builds a "key:index" name, so key "A" at interval 2 gives "A:2". Returns false if that
		/// name was already emitted in this request, or if a non-null keys filter lacks it;
		/// otherwise it records the name in added and returns true.
		/// </summary>
		public bool shouldAddItem(string key, int index, List<string> added, string[] keys)
		{
			var theKey = key + ":" + index.ToString();

			if (added.Contains(theKey))
			{
				return false;
			}

			if (keys != null && !keys.Contains(theKey))
			{
				return false;
			}

			added.Add(theKey);
			return true;
		}

		/// <summary>
		/// Intervals are in seconds, from 1 for level 0 and 6 for level 1 up to 52560. NextTime 0
		/// marks a level with no schedule yet, and fillGapsAtIndex checks for it. StorageIndex
		/// names the level that each history level averages from.
		/// </summary>
		public void Setup()
		{
			this.sessionID = DateTime.Now.Ticks;
			this.sequence = 0;

			this.sampleIndex[0] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[1] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[2] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[3] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[4] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[5] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[6] = new FixedSizedList<MultipleSampleIndex>();
			this.sampleIndex[7] = new FixedSizedList<MultipleSampleIndex>();

			this.sampleIndexConfig[0] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 1, StorageIndex = 0 };
			this.sampleIndexConfig[1] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 6, StorageIndex = 0 };
			this.sampleIndexConfig[2] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 144, StorageIndex = 1 };
			this.sampleIndexConfig[3] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 1008, StorageIndex = 1 };
			this.sampleIndexConfig[4] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 4320, StorageIndex = 2 };
			this.sampleIndexConfig[5] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 12960, StorageIndex = 2 };
			this.sampleIndexConfig[6] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 25920, StorageIndex = 2 };
			this.sampleIndexConfig[7] = new SampleIndexConfig() { SampleID = 1, Time = 0, NextTime = 0, Interval = 52560, StorageIndex = 2 };
		}

		/// <summary>
		/// Writes a row flagged empty directly on the connection, marking where a fresh history
		/// level starts; the result is always 0.
		/// </summary>
		public int InsertInitialSample(int index, double time, long sampleID)
		{
			var tableName = databasePrefix + Database.Instance.tableAtIndex(index);

			if (databaseType == 1)
			{
				tableName += "_id";
			}

			// The table name is concatenated because SQL parameters cannot name tables; only the
			// values are bound.
			SQLiteCommand command = new SQLiteCommand("insert into " + tableName + " (sample, time, empty) values(@sample, @time, 1)", Database.Instance.connection);
			command.Parameters.AddWithValue("@sample", sampleID);
			command.Parameters.AddWithValue("@time", time);
			command.ExecuteNonQuery();

			return 0;
		}

		/// <summary>
		/// The callback is invoked with a reader and a level index, the form StatCPU's
		/// processDatabaseRow consumes.
		/// </summary>
		public void loadPreviousSamples(Func<SQLiteDataReader, int, int> callback)
		{
			if (this.databaseType == 1)
			{
				Database.Instance.fetchSingleTableHistoryWithPrefix(this.databasePrefix, callback, true);
				return;
			}

			Database.Instance.fetchSingleTableHistoryWithPrefix(this.databasePrefix, callback, false);
		}

		public void loadPreviousSamples(string key, Func<SQLiteDataReader, int, int> callback)
		{
			Database.Instance.fetchMultipleTableHistoryWithPrefix(this.databasePrefix, callback, key);
		}

		/// <summary>
		/// Level 0 is left out because nextInterval schedules it.
		/// </summary>
		public void fillGaps()
		{
			this.fillGapsAtIndex(1);
			this.fillGapsAtIndex(2);
			this.fillGapsAtIndex(3);
			this.fillGapsAtIndex(4);
			this.fillGapsAtIndex(5);
			this.fillGapsAtIndex(6);
			this.fillGapsAtIndex(7);
		}

		/// <summary>
		/// With no schedule, this starts one at the next whole second plus Interval: elapsed 1000.3
		/// and Interval 6 give NextTime 1007, Time 1001 and an empty row at 1001. A stale schedule
		/// instead steps forward, using up one SampleID per missed interval: NextTime 1007 at
		/// elapsed 1020 becomes 1025, with SampleID up by 3. Time is left unchanged in that case.
		/// </summary>
		public void fillGapsAtIndex(int index)
		{
			var elapsed = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;

			if (this.sampleIndexConfig[index].NextTime == 0)
			{
				this.sampleIndexConfig[index].NextTime = Math.Ceiling(elapsed) + this.sampleIndexConfig[index].Interval;
				this.sampleIndexConfig[index].Time = this.sampleIndexConfig[index].NextTime - this.sampleIndexConfig[index].Interval;

				this.InsertInitialSample(index, this.sampleIndexConfig[index].Time, this.sampleIndexConfig[index].SampleID);
			}
			else if (this.sampleIndexConfig[index].NextTime < elapsed)
			{
				// skip over the missed samples
				while (this.sampleIndexConfig[index].NextTime < elapsed)
				{
					this.sampleIndexConfig[index].NextTime += this.sampleIndexConfig[index].Interval;
					this.sampleIndexConfig[index].SampleID += 1;
				}
			}
		}

		/// <summary>
		/// Returns the milliseconds until the next level-0 tick and stores that tick in NextTime.
		/// While Time is still 0 it targets the second after next, so elapsed 1000.3 gives 1002 and
		/// 1700 ms.
		/// </summary>
		public int nextInterval()
		{
			var elapsed = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;

			if (this.sampleIndexConfig[0].Time == 0)
			{
				var next = Math.Ceiling(elapsed + 1.0);
				this.sampleIndexConfig[0].NextTime = next;
				
				return (int)((next - elapsed) * 1000.0);
			}

			// The next tick is normally one second after the previous one. A delay outside (0,
			// 2000] ms resyncs to the next whole second, skipping one more second if that is under
			// 200 ms away. For example, a previous NextTime of 1003 at elapsed 1005.9 ends as 1007
			// and 1100 ms.
			this.sampleIndexConfig[0].NextTime = this.sampleIndexConfig[0].NextTime + 1;

			var nextTime = (int)((this.sampleIndexConfig[0].NextTime - elapsed) * 1000.0);

			if (nextTime <= 0 || nextTime > 2000)
			{
				nextTime = (int)((Math.Ceiling(elapsed) - elapsed) * 1000.0);
				this.sampleIndexConfig[0].NextTime = Math.Ceiling(elapsed);

				if (nextTime < 200)
				{
					nextTime = (int)((Math.Ceiling(elapsed) - elapsed + 1.0) * 1000.0);
					this.sampleIndexConfig[0].NextTime = Math.Ceiling(elapsed) + 1;
				}
			}

			return nextTime;
		}

		public virtual void Dispose()
		{
			this._timer.Stop();
			this._timer.Dispose();
		}
	}
}
