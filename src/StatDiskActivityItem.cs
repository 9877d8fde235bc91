/*
 * Reads four PhysicalDisk counters for one disk instance. Update stores a reading in slot 0 each
 * tick, and HistoryItemAtIndex averages a source slot into one sample of a longer resolution.
 * processItemDatabaseRow reloads stored rows into a slot, and Dispose closes the counters.
 */
using System;
using System.Diagnostics;
using System.Data.SQLite;

namespace iStatServerService
{
  /// <summary>
  /// One PhysicalDisk instance and its history; slot 0 holds the per-second counter readings.
  /// </summary>
  class StatDiskActivityItem
  {
    public string name;
    public string uuid;
    public bool exists = false;
    public FixedSizedList<DiskActivityStatQueue>[] storage = new FixedSizedList<DiskActivityStatQueue>[8];
    private readonly PerformanceCounter _read;
    private readonly PerformanceCounter _write;
    private readonly PerformanceCounter _readIOPS;
    private readonly PerformanceCounter _writeIOPS;
    public StatDiskActivityItem(string instance)
    {
      name = instance;
      // The uuid is the instance name's hash code, written as a decimal string.
      uuid = instance.GetHashCode().ToString();
      for (int i = 0; i < 8; i++)
      {
        storage[i] = new FixedSizedList<DiskActivityStatQueue>();
      }
      // These are rate counters, so their first NextValue gives 0 and the first stored sample
      // reads zero.
      _read = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", instance);
      _write = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", instance);
      _readIOPS = new PerformanceCounter("PhysicalDisk", "Disk Reads/sec", instance);
      _writeIOPS = new PerformanceCounter("PhysicalDisk", "Disk Writes/sec", instance);
    }
    public void Update(long sampleID, double time)
    {
      storage[0].AddSample(new DiskActivityStatQueue
      {
        SampleID = sampleID,
        Time = time,
        read = _read.NextValue(),
        write = _write.NextValue(),
        readIOPS = _readIOPS.NextValue(),
        writeIOPS = _writeIOPS.NextValue()
      });
    }
    /// <summary>
    /// Averages the source samples stamped from Time minus Interval up to Time, as StatDiskItem does.
    /// </summary>
    public DiskActivityStatQueue HistoryItemAtIndex(int index, SampleIndexConfig[] sampleIndexConfig)
    {
      // The source list is the one StorageIndex names, which need not be the same as index.
      var items = storage[sampleIndexConfig[index].StorageIndex];
      double startAt = sampleIndexConfig[index].Time - sampleIndexConfig[index].Interval;
      double endAt = sampleIndexConfig[index].Time;
      if (sampleIndexConfig[index].StorageIndex == 0)
      {
        // With Time 600, Interval 300 and source 0, the window runs from 300 to 600.99, with both
        // ends included.
        endAt += 0.99;
      }
      // The result starts marked empty with zero totals and stays that way when no sample falls in
      // the window.
      var average = new DiskActivityStatQueue { SampleID = sampleIndexConfig[index].SampleID, Time = sampleIndexConfig[index].Time, Empty = 1 };
      long count = 0;
      foreach (DiskActivityStatQueue item in items)
      {
        if (item.Time > endAt)
        {
          continue;
        }
        // The list runs newest first, so the first sample older than the window ends it.
        if (item.Time < startAt)
        {
          break;
        }
        average.read += item.read;
        average.write += item.write;
        average.readIOPS += item.readIOPS;
        average.writeIOPS += item.writeIOPS;
        count++;
      }
      if (count > 0)
      {
        // Two samples reading 100 and 300 bytes a second give 200.
        average.read /= count;
        average.write /= count;
        average.readIOPS /= count;
        average.writeIOPS /= count;
        average.Empty = 0;
      }
      return average;
    }
    public int processItemDatabaseRow(SQLiteDataReader reader, int index)
    {
      // Any column that is NULL becomes 0.
      storage[index].AddSample(new DiskActivityStatQueue
      {
        SampleID = Database.Instance.convertToLong(reader["sample"]),
        Time = Database.Instance.convertToDouble(reader["time"]),
        read = Database.Instance.convertToDouble(reader["read"]),
        write = Database.Instance.convertToDouble(reader["write"]),
        readIOPS = Database.Instance.convertToDouble(reader["readIOPS"]),
        writeIOPS = Database.Instance.convertToDouble(reader["writeIOPS"])
      });
      return 0;
    }
    public void Dispose()
    {
      _read.Close();
      _write.Close();
      _readIOPS.Close();
      _writeIOPS.Close();
    }
  }
}
