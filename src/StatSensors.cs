/*
 * Reads fan, flow, voltage, clock, temperature and power sensors from OpenHardwareMonitor, keeps
 * their samples in memory, saves history and low/high limits to SQLite, and answers XML sample
 * requests. The constructor creates the tables, loads stored samples, opens the hardware and runs
 * one Update. While ready is false, a pass only registers sensors and loads their stored history
 * and limits. Once ready is true, each timer-driven Update advances interval 0, records one value
 * per sensor, rolls longer intervals into database rows and drops sensors that have gone. Update
 * and samples share _items and sampleIndexConfig under _lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Xml;
using OpenHardwareMonitor.GUI;
using OpenHardwareMonitor.Hardware;

namespace iStatServerService
{
    internal class StatSensors : StatBase
    {
        /// <summary>
        /// Only the CPU, GPU, mainboard and disk groups are enabled, in the constructor; Dispose
        /// closes it.
        /// </summary>
        private readonly Computer _computer = new Computer();
        private readonly UpdateVisitor _visitor = new UpdateVisitor();
        /// <summary>
        /// Holds one entry per sensor identifier, matched by itemWithUUID; a ready Update removes
        /// entries whose sensor was not read in that pass.
        /// </summary>
        public readonly List<StatSensorItem> _items = new List<StatSensorItem>();

        /// <summary>
        /// Order matters: tables must exist before stored samples are read, and fillGaps works on
        /// those loaded rows. The closing Update call has no timer to stop, so it relies on ready
        /// still being false at that point.
        /// </summary>
        public StatSensors()
        {
            databasePrefix = "sensors_";
            databaseType = 1;
            Setup();
            loadDatabase();
            loadPreviousSamples(processDatabaseRow);
            fillGaps();
            _computer.CPUEnabled = true;
            _computer.GPUEnabled = true;
            _computer.MainboardEnabled = true;
            _computer.HDDEnabled = true;
            _computer.Open();
            _computer.Accept(_visitor);
            _computer.Traverse(_visitor);
            Update(null, null);
        }

        public void start()
        {
            // After each ready Update, the interval is replaced with a fresh nextInterval() value.
            _timer = new Timer(nextInterval());
            _timer.Elapsed += Update;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }

        public void loadDatabase()
        {
            // Creates the per-interval sample tables that share the "sensors_" prefix. Each row
            // holds a sensor uuid, sample id, time, empty flag and value.
            Database.Instance.createMultipleTablesWithPrefix(databasePrefix,
                                                             "(uuid varchar(255) NOT NULL, sample INTEGER NOT NULL, time double NOT NULL, empty integer NOT NULL DEFAULT 0, value double NOT NULL DEFAULT 0)");
            // Created only when absent, so stored limits survive restarts.
            if (!Database.Instance.tableExists("sensor_limits"))
            {
                Database.Instance.createTable(
                    "create table sensor_limits (uuid varchar(255) NOT NULL, low double NOT NULL DEFAULT 0, high double NOT NULL DEFAULT 0)");
            }
        }

        /// <summary>
        /// Row callback for loadPreviousSamples. Each row adds an index entry for interval `index`
        /// and moves that interval's config to the row's id and time, so the last row read sets
        /// NextTime. Example: time 1000 with Interval 300 gives NextTime 1300.
        /// </summary>
        public int processDatabaseRow(SQLiteDataReader reader, int index)
        {
            var stat = new MultipleSampleIndex
            {
                SampleID = Database.Instance.convertToLong(reader["sample"]),
                Time = Database.Instance.convertToDouble(reader["time"]),
                Empty = Database.Instance.convertToInt(reader["empty"])
            };
            sampleIndex[index].AddSample(stat);
            sampleIndexConfig[index].SampleID = stat.SampleID;
            sampleIndexConfig[index].Time = stat.Time;
            sampleIndexConfig[index].NextTime = sampleIndexConfig[index].Time + sampleIndexConfig[index].Interval;
            return 0;
        }

        /// <summary>
        /// Refreshes the component, then recurses into each sub-hardware. A failure in one branch
        /// is caught so the other branches and this component's own sensors are still processed;
        /// errors are logged only while not ready.
        /// </summary>
        public void ProcessComponent(IHardware component)
        {
            component.Update();


            foreach (IHardware c in component.SubHardware)
            {
                c.Update();
                try
                {
                    ProcessComponent(c);
                }
                catch (Exception e)
                {
                    if (!ready)
                    {
                        Logger.Instance.WriteEntry(e.ToString(), EventLogEntryType.Error);
                    }
                }


            }

            // Only these six sensor types are recorded; every other type is ignored.
            foreach (ISensor n in from s in component.Sensors
                                  where s.SensorType == SensorType.Fan || s.SensorType == SensorType.Flow
                                  || s.SensorType == SensorType.Voltage || s.SensorType == SensorType.Clock
                                  || s.SensorType == SensorType.Temperature || s.SensorType == SensorType.Power
                                  select s)
            {
                // Value is nullable, and ProcessSensor reads Value.Value, so sensors with no
                // current reading are skipped.
                if (n.Value != null && n.Name != null)
                {
                    try
                    {
                        ProcessSensor(n, component);
                    }
                    catch (Exception e)
                    {
                        if (!ready)
                        {
                            Logger.Instance.WriteEntry(e.ToString(), EventLogEntryType.Error);
                        }
                    }
                }
            }
        }

        public void Update(object source, ElapsedEventArgs e)
        {

            // Every item is marked absent first; ProcessSensor sets exists again for each sensor
            // it reads, so the RemoveAll below drops sensors that vanished.
            foreach (StatSensorItem item in _items)
            {
                item.exists = false;
            }

            lock (_lock)
            {
                // Time takes the previously scheduled NextTime rather than the clock, and SampleID
                // goes up by one. Stopping the timer keeps Elapsed from firing again during this
                // pass; it restarts with a new interval at the end.
                if (ready)
                {
                    _timer.Stop();

                    sampleIndexConfig[0].Time = sampleIndexConfig[0].NextTime;
                    sampleIndexConfig[0].SampleID++;
                }

                _computer.Accept(_visitor);

                foreach (IHardware component in _computer.Hardware)
                {
                    ProcessComponent(component);
                }

                // Before ready, the pass only registers sensors. The return skips history,
                // removal, the timer restart and the limit writes below.
                if (!ready)
                {
                    return;
                }

                // Runs after every sensor has added its interval-0 sample for this pass.
                UpdateHistory();


                var index = new MultipleSampleIndex
                {
                    SampleID = sampleIndexConfig[0].SampleID,
                    Time = sampleIndexConfig[0].Time,
                    Empty = 0
                };
                sampleIndex[0].AddSample(index);
                _items.RemoveAll(item => !item.exists);

                _timer.Interval = nextInterval();
                _timer.Start();
            }

            // Runs outside the lock and writes low and high directly, not through the queue, for
            // items whose limits moved in this pass.
            foreach (StatSensorItem item in _items)
            {
                if (item.limitsChanged)
                {
                    var command = new SQLiteCommand(
                        "update sensor_limits set low = @low, high = @high where uuid = @uuid", Database.Instance.connection);
                    command.Parameters.AddWithValue("@uuid", item.uuid);
                    command.Parameters.AddWithValue("@low", item.lowestValue);
                    command.Parameters.AddWithValue("@high", item.highestValue);
                    command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Linear search by identifier. Null means the sensor is new, and ProcessSensor then
        /// creates it.
        /// </summary>
        public StatSensorItem itemWithUUID(string uuid)
        {
            foreach (StatSensorItem item in _items)
            {
                if (item.uuid == uuid)
                {
                    return item;
                }
            }

            return null;
        }



        /// <summary>
        /// For an unknown identifier, creates the item, loads its stored history through the item's
        /// row callback and reads its limits row, inserting one if none exists. When ready, it then
        /// adds one sample at the current interval-0 id and time and widens the limits.
        /// </summary>
        public void ProcessSensor(ISensor sensor, IHardware component)
        {


            StatSensorItem item = itemWithUUID(sensor.Identifier.ToString());

            if (item == null)
            {
                if (!ready)
                {
                    Logger.Instance.WriteEntry("need to create a new sensor", EventLogEntryType.Information);
                }
                item = new StatSensorItem(sensor, component);

                _items.Add(item);

                // sessionID changes whenever a new sensor appears; samples reports it on every
                // stat element.
                sessionID = DateTime.Now.Ticks;
                if (!ready)
                {
                    Logger.Instance.WriteEntry("loading history for sensor", EventLogEntryType.Information);
                }
                loadPreviousSamples(sensor.Identifier.ToString(), item.processItemDatabaseRow);

                if (!ready)
                {
                    Logger.Instance.WriteEntry("loading limits for sensor", EventLogEntryType.Information);
                }
                var commandLimits = new SQLiteCommand("select * from sensor_limits where uuid = @uuid",
                                                       Database.Instance.connection);
                commandLimits.Parameters.AddWithValue("@uuid", item.uuid);
                SQLiteDataReader limitReader = commandLimits.ExecuteReader();
                bool found = false;
                // If several rows share the uuid, the last one read wins.
                while (limitReader.Read())
                {
                    found = true;
                    item.lowestValue = Database.Instance.convertToDouble(limitReader["low"]);
                    item.highestValue = Database.Instance.convertToDouble(limitReader["high"]);
                }
                limitReader.Close();
                commandLimits.Dispose();
                if (!found)
                {
                    // The new row takes the schema defaults of 0 for low and high.
                    var command = new SQLiteCommand("insert into sensor_limits (uuid) values(@uuid)",
                                                     Database.Instance.connection);
                    command.Parameters.AddWithValue("@uuid", item.uuid);
                    command.ExecuteNonQuery();
                }
                if (!ready)
                {
                    Logger.Instance.WriteEntry("finished loading sensor", EventLogEntryType.Information);
                }
            }
            // Not ready: registration only. No sample is stored and exists is not set.
            if (!ready)
            {
                return;
            }
            var stat = new SensorStat
            {
                SampleID = sampleIndexConfig[0].SampleID,
                Time = sampleIndexConfig[0].Time,
                Value = sensor.Value.Value
            };
            item.exists = true;
            item.storage[0].AddSample(stat);

            // highest only rises and lowest only falls. A lowestValue of -1 counts as unset, so
            // the first reading replaces it: low -1 with reading 45 gives 45. limitsChanged is
            // cleared every pass, so Update writes only when this pass moved a limit.
            bool changedLimits = false;
            item.limitsChanged = false;
            if (sensor.Value.Value > item.highestValue)
            {
                item.highestValue = sensor.Value.Value;
                changedLimits = true;
            }

            if (sensor.Value.Value < item.lowestValue || item.lowestValue == -1)
            {
                item.lowestValue = sensor.Value.Value;
                changedLimits = true;
            }
            item.limitsChanged = changedLimits;
        }

        /// <summary>
        /// For intervals 1 to 7, once the interval-0 time reaches an interval's NextTime, steps
        /// that interval forward one Interval at a time until NextTime passes the current UTC epoch
        /// seconds. Each step raises the sample id and queues an index row plus one value row per
        /// item.
        /// </summary>
        public void UpdateHistory()
        {
            for (int i = 1; i < 8; i++)
            {
                if (sampleIndexConfig[0].Time >= sampleIndexConfig[i].NextTime)
                {
                    var currentTimeDouble = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;

                    // Steps older than 602 intervals before now only advance the counters and
                    // write nothing, so a long outage does not queue a row for every missed step.
                    // Example: Interval 300 and now 1,000,000 give a cutoff of 819,400.
                    var lastAllowableIntervalTime = currentTimeDouble - 602 * sampleIndexConfig[i].Interval;

                    while (sampleIndexConfig[i].NextTime < currentTimeDouble)
                    {
                        sampleIndexConfig[i].SampleID++;
                        sampleIndexConfig[i].Time = sampleIndexConfig[i].NextTime;
                        sampleIndexConfig[i].NextTime += sampleIndexConfig[i].Interval;

                        if (sampleIndexConfig[i].Time < lastAllowableIntervalTime)
                        {
                            continue;
                        }

                        // Index rows go to the same table name plus "_id".
                        string table = databasePrefix + Database.Instance.tableAtIndex(i);

                        var commandBase = new SQLiteCommand(
                            "insert into " + table +
                            "_id (sample, time, empty) values(@sample, @time, @empty)", Database.Instance.connection);
                        commandBase.Parameters.AddWithValue("@sample", sampleIndexConfig[i].SampleID);
                        commandBase.Parameters.AddWithValue("@time", sampleIndexConfig[i].Time);
                        commandBase.Parameters.AddWithValue("@empty", 0);
                        Database.Instance.AddToQueue(commandBase);

                        foreach (StatSensorItem item in _items)
                        {
                            SensorStat newItem = item.HistoryItemAtIndex(i, sampleIndexConfig);
                            // An item whose aggregate comes back marked empty gets no stored
                            // sample or row for this step.
                            if (newItem.Empty == 1)
                            {
                                continue;
                            }
                            item.storage[i].AddSample(newItem);

                            var command = new SQLiteCommand(
                                "insert into " + table +
                                " (sample, time, value, uuid, empty) values(@sample, @time, @value, @uuid, 0)",
                                Database.Instance.connection);
                            command.Parameters.AddWithValue("@sample", newItem.SampleID);
                            command.Parameters.AddWithValue("@time", newItem.Time);
                            command.Parameters.AddWithValue("@value", newItem.Value);
                            command.Parameters.AddWithValue("@uuid", item.uuid);
                            Database.Instance.AddToQueue(command);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each child of the request carries a '|'-separated list of the client's last sample ids,
        /// one per interval in order. idx walks the intervals and stops at the number of configured
        /// intervals. For each interval, emits a stat element with the current id and session, then
        /// the items chosen by shouldAddItem. The added list is shared across all children of the
        /// request. Example: "10|3" returns interval-0 samples above id 10 and interval-1 samples
        /// above id 3.
        /// </summary>
        public void samples(XmlNode request, XmlDocument document, XmlElement parent)
        {

            var added = new List<string>();
            NumberFormatInfo format = CultureInfo.InvariantCulture.NumberFormat;

            foreach (XmlNode req in request.ChildNodes)
            {
                string[] sampleslist = req.Attributes["samples"].Value.Split('|');
                string[] keys = null;
                if (req.Attributes["key"] != null)
                {
                    keys = req.Attributes["key"].Value.Split(',');
                }

                int idx = 0;

                foreach (string sampleIDString in sampleslist)
                {
                    if (idx >= sampleIndexConfig.Count())
                    {
                        break;
                    }

                    long sampleID = long.Parse(sampleIDString, format);

                    XmlElement samplesNode = document.CreateElement("stat");
                    samplesNode.SetAttribute("type", "sensors");
                    samplesNode.SetAttribute("interval", idx.ToString(format));
                    samplesNode.SetAttribute("id", sampleIndexConfig[idx].SampleID.ToString(format));
                    samplesNode.SetAttribute("session", sessionID.ToString(format));
                    // The partial flag is read from the outer request element, not from each
                    // child.
                    if (request.Attributes["partial"] != null)
                    {
                        samplesNode.SetAttribute("partial", "1");
                    }
                    samplesNode.IsEmpty = false;
                    parent.AppendChild(samplesNode);
                    lock (_lock)
                    {
                        foreach (StatSensorItem item in _items)
                        {
                            if (shouldAddItem(item.uuid, idx, added, keys))
                            {
                                FixedSizedList<SensorStat> queue = item.storage[idx];


                                XmlElement itemNode = document.CreateElement("item");
                                // Only interval-0 entries carry limits, name and type; the other
                                // intervals carry just uuid and samples.
                                if (idx == 0)
                                {
                                    itemNode.SetAttribute("low", item.lowestValue.ToString(format));
                                    itemNode.SetAttribute("high", item.highestValue.ToString(format));
                                    itemNode.SetAttribute("n", item.name);
                                    itemNode.SetAttribute("type", item.type.ToString(format));
                                }

                                itemNode.SetAttribute("uuid", item.uuid);
                                itemNode.IsEmpty = false;

                                samplesNode.AppendChild(itemNode);

                                int samples = 0;

                                foreach (SensorStat sample in queue.Where(c => c.SampleID > sampleID))
                                {
                                    XmlElement s = document.CreateElement("s");
                                    s.SetAttribute("id", sample.SampleID.ToString(format));
                                    s.SetAttribute("v", sample.Value.ToString(format));
                                    s.SetAttribute("time", sample.Time.ToString(format));
                                    s.IsEmpty = false;
                                    // Each new element is inserted before the first child, so the
                                    // output reverses the storage order.
                                    itemNode.InsertBefore(s, itemNode.FirstChild);
                                    samples++;
                                }
                                itemNode.SetAttribute("samples", samples.ToString(format));
                            }
                        }
                    }
                    idx++;
                }
            }
        }

        public override void Dispose()
        {
            // The hardware is closed before the base class disposes.
            _computer.Close();
            base.Dispose();
        }
    }
}
