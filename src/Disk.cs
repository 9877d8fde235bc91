/*
 * Keeps disk space history for one drive in eight fixed-size sample lists, one per history tier,
 * and averages stored samples into coarser tier entries. A StatDiskItem takes its name, mount and
 * label from a DriveInfo. Rows loaded from SQLite are appended to the tier the caller's index
 * selects. HistoryItemAtIndex reads the tier named by a config entry's StorageIndex and averages
 * the samples that fall in that entry's time window.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using Ionic.Zlib;
using System.Timers;
using System.Data.SQLite;
using OpenHardwareMonitor.Hardware;

namespace iStatServerService
{
  class StatDiskItem
  {
    public string name;
    public string label;
    public string uuid;
    public string mount;
    public bool exists = false;
    public bool uuidMapped = false;
    /// <summary>
    /// One list per tier. The constructor creates all eight before any sample is added.
    /// </summary>
    public FixedSizedList<DiskStatQueue>[] storage = new FixedSizedList<DiskStatQueue>[8];
    public StatDiskItem(DriveInfo disk)
    {
      Console.WriteLine("creating new disk");

      storage[0] = new FixedSizedList<DiskStatQueue>();
      storage[1] = new FixedSizedList<DiskStatQueue>();
      storage[2] = new FixedSizedList<DiskStatQueue>();
      storage[3] = new FixedSizedList<DiskStatQueue>();
      storage[4] = new FixedSizedList<DiskStatQueue>();
      storage[5] = new FixedSizedList<DiskStatQueue>();
      storage[6] = new FixedSizedList<DiskStatQueue>();
      storage[7] = new FixedSizedList<DiskStatQueue>();
      UpdateDisk(disk);
    }
    public void UpdateDisk(DriveInfo disk)
    {
      name = disk.Name;
      mount = disk.Name;
      label = disk.VolumeLabel;
    }
    /// <summary>
    /// The window runs from Time minus Interval to Time. For example, Interval 300 and Time 1200
    /// give 900 to 1200. For storage tier 0 the end grows to 1200.99, so samples stamped within
    /// that last second still count. The break at the first sample older than the window means the
    /// list must yield its newest samples first.
    /// </summary>
    public DiskStatQueue HistoryItemAtIndex(int index, SampleIndexConfig[] sampleIndexConfig)
    {
      var diskItems = storage[sampleIndexConfig[index].StorageIndex];
      double startAt = sampleIndexConfig[index].Time - sampleIndexConfig[index].Interval;
      double endAt = sampleIndexConfig[index].Time;
      if (sampleIndexConfig[index].StorageIndex == 0)
      {
        endAt += 0.99;
      }
      double total = 0;
      double free = 0;
      double used = 0;
      long count = 0;
      foreach (DiskStatQueue diskItem in diskItems)
      {
        if (diskItem.Time <= endAt)
        {
          if (diskItem.Time >= startAt)
          {
            total += diskItem.size;
            used += diskItem.used;
            free += diskItem.free;
            count++;
          }
          if (diskItem.Time < startAt)
          {
            break;
          }
        }
      }
      if(count > 0)
      {
        used = used / count;
        free = free / count;
        total = total / count;
      }
      // With no samples in the window, the sums stay 0 and the result is flagged Empty = 1.
      int isEmpty = 0;
      if(count == 0)
      {
        isEmpty = 1;
      }
      return new DiskStatQueue{SampleID = sampleIndexConfig[index].SampleID,used = used,free = free,size = total,Empty = isEmpty,Time=sampleIndexConfig[index].Time};
    }
    /// <summary>
    /// The index picks which tier list receives the row, and the method returns 0 in every case.
    /// </summary>
    public int processItemDatabaseRow(SQLiteDataReader reader, int index)
    {
      DiskStatQueue _sample = new DiskStatQueue
      {
        SampleID = Database.Instance.convertToLong(reader["sample"]),
        Time = Database.Instance.convertToDouble(reader["time"]),
        used = Database.Instance.convertToDouble(reader["used"]),
        free = Database.Instance.convertToDouble(reader["free"]),
        size = Database.Instance.convertToDouble(reader["size"])
      };
      storage[index].AddSample(_sample);
      return 0;
    }
  }
  class DiskStatQueue{
    public long SampleID {get;set;}
    public double size{get;set;}
    public double used{get;set;}
    public double free{get;set;}
    public float percentage{get;set;}
    public Double Time {get;set;}
    public int Empty {get;set;}
    public DiskStatQueue()
    {
    }
  }
}
