/*
 * Samples total processor user and privileged time on each level-0 tick and builds seven coarser
 * levels by averaging, storing them in memory and in SQLite tables prefixed "cpu_". The
 * constructor allocates the lists, runs Setup, creates the tables and reloads history through
 * processDatabaseRow. It then runs fillGaps, creates the counters and finally starts the timer.
 * Each Update records a level-0 sample and calls UpdateHistory, which averages a source level
 * through HistoryItemAtIndex for each history level that is due. samples returns every sample
 * newer than the client's id for each level.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Timers;
using System.Xml;
using System.Data.SQLite;

namespace iStatServerService
{
	/// <summary>
	/// One sample; Empty 1 marks an interval that had no source data.
	/// </summary>
	class CpuStat
	{
		public long SampleID { get; set; }
		public double User { get; set; }
		public double Priv { get; set; }
		public double Time { get; set; }
		public int Empty { get; set; }
	}

	class StatCPU : StatBase
	{
		public int processCount = 0;
		public int threadCount = 0;

		/// <summary>
		/// A counter stays null when the machine lacks it, and reads then give 0.
		/// </summary>
		private PerformanceCounter _cpuPrivCounter;
		private PerformanceCounter _cpuUserCounter;

		public FixedSizedList<CpuStat>[] storage = new FixedSizedList<CpuStat>[8];
		
		public StatCPU()
		{
			// The lists must exist before history loads, because processDatabaseRow adds to them.
			this.storage[0] = new FixedSizedList<CpuStat>();
			this.storage[1] = new FixedSizedList<CpuStat>();
			this.storage[2] = new FixedSizedList<CpuStat>();
			this.storage[3] = new FixedSizedList<CpuStat>();
			this.storage[4] = new FixedSizedList<CpuStat>();
			this.storage[5] = new FixedSizedList<CpuStat>();
			this.storage[6] = new FixedSizedList<CpuStat>();
			this.storage[7] = new FixedSizedList<CpuStat>();

			this.databasePrefix = "cpu_";
			Setup();
			// load database and all history
			this.loadDatabase();
			this.loadPreviousSamples(this.processDatabaseRow);
			// fill gaps in storage table
			this.fillGaps();

			// setup performance counters
			if (PerformanceCounterCategory.CounterExists("% Privileged Time", "Processor"))
			{
				this._cpuPrivCounter = new PerformanceCounter()
					{
						CategoryName = "Processor",
						CounterName = "% Privileged Time",
						InstanceName = "_Total"
					};
			}

			if (PerformanceCounterCategory.CounterExists("% User Time", "Processor"))
			{
				this._cpuUserCounter = new PerformanceCounter()
					{
						CategoryName = "Processor",
						CounterName = "% User Time",
						InstanceName = "_Total"
					};
			}

			// use the first value
			this._cpuPrivCounter?.NextValue();
			// Rate counters return 0 on their first read, so reading once here makes the first
			// Update's values meaningful.
			this._cpuUserCounter?.NextValue();

			// create new timer
			this._timer = new System.Timers.Timer(nextInterval());
			this._timer.Elapsed += new ElapsedEventHandler(Update);
			this._timer.AutoReset = true;
			this._timer.Enabled = true;
		}

		public void loadDatabase()
		{
			Database.Instance.createSingleTablesWithPrefix("cpu_", "(sample INTEGER PRIMARY KEY NOT NULL, time double NOT NULL, empty integer NOT NULL DEFAULT 0, user double NOT NULL DEFAULT 0, priv double NOT NULL DEFAULT 0)");
		}

		/// <summary>
		/// Each row is inserted at the front and overwrites its level's schedule. Rows must
		/// therefore arrive oldest first, so that the list ends newest-first and the schedule
		/// continues from the latest row.
		/// </summary>
		public int processDatabaseRow(SQLiteDataReader reader, int index)
		{
			var sample = new CpuStat()
			{
				SampleID = Database.Instance.convertToLong(reader["sample"]),
				Priv = Database.Instance.convertToDouble(reader["priv"]),
				User = Database.Instance.convertToDouble(reader["user"]),
				Time = Database.Instance.convertToDouble(reader["time"]),
				Empty = Database.Instance.convertToInt(reader["empty"])
			};

			this.storage[index].AddSample(sample);
			this.sampleIndexConfig[index].SampleID = sample.SampleID;
			this.sampleIndexConfig[index].Time = sample.Time;
			this.sampleIndexConfig[index].NextTime = this.sampleIndexConfig[index].Time + this.sampleIndexConfig[index].Interval;

			return 0;
		}

		/// <summary>
		/// For each history level whose NextTime the latest tick reached, steps forward one
		/// interval at a time until NextTime passes now, using one SampleID per step. Steps more
		/// than 602 intervals old are skipped without averaging. For example, level 1 with NextTime
		/// 1006 at now 1006.2 averages level-0 samples from 1000 to 1006.99, and NextTime becomes
		/// 1012.
		/// </summary>
		public void UpdateHistory()
		{
			for (int i = 1; i < 8; i++)
			{
				if (sampleIndexConfig[0].Time >= sampleIndexConfig[i].NextTime)
				{
					var now = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;
					var fetchCutoff = now - 602 * this.sampleIndexConfig[i].Interval;

					while (this.sampleIndexConfig[i].NextTime < now)
					{
						this.sampleIndexConfig[i].SampleID += 1;
						this.sampleIndexConfig[i].Time = this.sampleIndexConfig[i].NextTime;
						this.sampleIndexConfig[i].NextTime += this.sampleIndexConfig[i].Interval;

						if (this.sampleIndexConfig[i].Time < fetchCutoff)
						{
							continue;
						}

						var item = this.HistoryItemAtIndex(i);

						// Empty averages are neither stored nor written, but their SampleID is
						// still used up.
						if (item.Empty != 1)
						{
							// insert into storage
							storage[i].AddSample(item);

							// insert into database
							var tableName = databasePrefix + Database.Instance.tableAtIndex(i);

							SQLiteCommand command = new SQLiteCommand("insert into " + tableName + " (empty, sample, time, user, priv) values(@empty, @sample, @time, @user, @priv)", Database.Instance.connection);
							command.Parameters.AddWithValue("@empty", item.Empty);
							command.Parameters.AddWithValue("@sample", item.SampleID);
							command.Parameters.AddWithValue("@time", item.Time);
							command.Parameters.AddWithValue("@user", item.User);
							command.Parameters.AddWithValue("@priv", item.Priv);
							// The insert is queued on Database instead of running here.
							Database.Instance.AddToQueue(command);
						}
					}
				}
			}
		}

		public void Update(Object source, ElapsedEventArgs e)
		{
			this._timer.Stop();

			lock (this._lock)
			{
				// The sample takes the whole-second tick scheduled by nextInterval, not the wall
				// clock.
				this.sampleIndexConfig[0].Time = this.sampleIndexConfig[0].NextTime;
				this.sampleIndexConfig[0].SampleID += 1;

				var processes = Process.GetProcesses();
				this.processCount = processes.Length;
				this.threadCount = processes.Sum(p => p.Threads.Count);

				float user = this._cpuUserCounter?.NextValue() ?? 0;
				float priv = this._cpuPrivCounter?.NextValue() ?? 0;

				var sample = new CpuStat()
				{
					SampleID = this.sampleIndexConfig[0].SampleID,
					Priv = priv,
					User = user,
					Time = this.sampleIndexConfig[0].Time,
					Empty = 0
				};

				this.storage[0].AddSample(sample);

				// sample stored in 0, see if it's time to update any of the higher res history
				this.UpdateHistory();
			}

			this._timer.Interval = nextInterval();
			this._timer.Start();
		}

		/// <summary>
		/// Averages the source level's samples within [Time - Interval, Time], raising the upper
		/// bound by 0.99 when the source is level 0. The lists are newest-first, so newer samples
		/// are skipped and the loop stops at the first sample older than the window. With no match
		/// the values are 0 and Empty is 1.
		/// </summary>
		CpuStat HistoryItemAtIndex(int index)
		{
			// average the samples of the interval ending at the sample time
			FixedSizedList<CpuStat> list = storage[sampleIndexConfig[index].StorageIndex];
			double time = sampleIndexConfig[index].Time - sampleIndexConfig[index].Interval;
			double timeMax = sampleIndexConfig[index].Time;

			if (sampleIndexConfig[index].StorageIndex == 0)
			{
				timeMax += 0.99;
			}

			var rUser = 0.0;
			var rPriv = 0.0;
			var count = 0;

			foreach (var item in list)
			{
				if (item.Time > timeMax)
				{
					continue;
				}

				if (item.Time >= time)
				{
					rUser += item.User;
					rPriv += item.Priv;
					count++;
				}

				if (item.Time < time)
				{
					break;
				}
			}

			if (count > 0)
			{
				rUser = rUser / count;
				rPriv = rPriv / count;
			}

			var empty = 0;
			if (count == 0)
			{
				empty = 1;
			}

			return new CpuStat
			{
				SampleID = sampleIndexConfig[index].SampleID,
				Priv = rPriv,
				User = rUser,
				Empty = empty,
				Time = sampleIndexConfig[index].Time
			};
		}

		/// <summary>
		/// The samples attribute holds one last-known id per level, '|'-separated, and at most
		/// eight are used. Each stat carries the level's current id and session, plus task and
		/// thread counts at level 0, and every stored sample with a greater id. Inserting each
		/// sample before the first child reverses the newest-first list, so ids 13, 12, 11 after
		/// client id 10 come out as 11, 12, 13 with samples="3".
		/// </summary>
		public void samples(XmlNode request, XmlDocument document, XmlElement parent)
		{
			string[] sampleIDs = request.Attributes["samples"].Value.Split('|');

			var i = 0;
			foreach (string sampleIDString in sampleIDs)
			{
				if (i >= this.storage.Length || i >= this.sampleIndexConfig.Length)
				{
					break;
				}

				long sampleID = Int64.Parse(sampleIDString, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

				XmlElement stat = document.CreateElement("stat");
				stat.SetAttribute("type", "cpu");
				stat.SetAttribute("interval", i.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				stat.SetAttribute("id", this.sampleIndexConfig[i].SampleID.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				stat.SetAttribute("session", this.sessionID.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

				if (i == 0)
				{
					stat.SetAttribute("tasks", this.processCount.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
					stat.SetAttribute("threads", this.threadCount.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				}

				stat.IsEmpty = false;
				parent.AppendChild(stat);

				lock (this._lock)
				{
					var added = 0;

					foreach (CpuStat sample in this.storage[i].Where(c => c.SampleID > sampleID))
					{
						XmlElement item = document.CreateElement("s");
						item.SetAttribute("id", sample.SampleID.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
						item.SetAttribute("u", sample.User.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
						item.SetAttribute("p", sample.Priv.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
						item.SetAttribute("time", sample.Time.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

						if (sample.Empty == 1)
						{
							item.SetAttribute("empty", "1");
						}

						item.IsEmpty = false;
						stat.InsertBefore(item, stat.FirstChild);
						added++;
					}

					stat.SetAttribute("samples", added.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
				}

				i++;
			}
		}

		public override void Dispose()
		{
			// The counters are closed and disposed before the base stops the timer; the null
			// checks cover counters that were never created.
			this._cpuPrivCounter?.Close();
			this._cpuPrivCounter?.Dispose();
			this._cpuUserCounter?.Close();
			this._cpuUserCounter?.Dispose();

			base.Dispose();
		}
	}
}
