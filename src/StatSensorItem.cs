using System.Data.SQLite;
using OpenHardwareMonitor.Hardware;

namespace iStatServerService
{
    internal class SensorStat
    {
        public long SampleID { get; set; }
        public double Time { get; set; }
        public double Value { get; set; }
        public int Empty { get; set; }
    }

    /// <summary>
    /// One sensor and its history, one list per resolution; index 0 holds the per-second samples.
    /// </summary>
    internal class StatSensorItem
    {
        public readonly string uuid;
        public readonly string name;
        public readonly int type;
        public bool exists = false;
        public bool limitsChanged = false;
        public double lowestValue = -1;
        public double highestValue = 0;
        public FixedSizedList<SensorStat>[] storage = new FixedSizedList<SensorStat>[8];

        public StatSensorItem(ISensor sensor, IHardware hardware)
        {
            uuid = sensor.Identifier.ToString();
            name = hardware.Name + " " + sensor.Name;
            type = (int)sensor.SensorType;

            for (int i = 0; i < 8; i++)
            {
                storage[i] = new FixedSizedList<SensorStat>();
            }
        }

        /// <summary>
        /// Averages the source samples stamped from Time minus Interval up to Time; with the
        /// per-second source the end is widened by 0.99 as in the other stats.
        /// </summary>
        public SensorStat HistoryItemAtIndex(int index, SampleIndexConfig[] sampleIndexConfig)
        {
            FixedSizedList<SensorStat> list = storage[sampleIndexConfig[index].StorageIndex];
            double startAt = sampleIndexConfig[index].Time - sampleIndexConfig[index].Interval;
            double endAt = sampleIndexConfig[index].Time;
            if (sampleIndexConfig[index].StorageIndex == 0)
            {
                endAt += 0.99;
            }

            double total = 0;
            int count = 0;
            foreach (SensorStat sample in list)
            {
                if (sample.Time > endAt)
                {
                    continue;
                }

                // The list runs newest first, so the first sample older than the window ends it.
                if (sample.Time < startAt)
                {
                    break;
                }

                total += sample.Value;
                count++;
            }

            return new SensorStat
            {
                SampleID = sampleIndexConfig[index].SampleID,
                Time = sampleIndexConfig[index].Time,
                Value = count > 0 ? total / count : 0,
                Empty = count == 0 ? 1 : 0
            };
        }

        public int processItemDatabaseRow(SQLiteDataReader reader, int index)
        {
            var stat = new SensorStat
            {
                SampleID = Database.Instance.convertToLong(reader["sample"]),
                Time = Database.Instance.convertToDouble(reader["time"]),
                Value = Database.Instance.convertToDouble(reader["value"])
            };
            storage[index].AddSample(stat);
            return 0;
        }
    }
}
