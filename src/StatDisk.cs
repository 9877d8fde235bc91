/*
 * Samples the total, free and used space of every ready fixed drive on a timer and keeps each
 * drive's history at eight resolutions. Update runs on the timer thread: it stores one reading per
 * drive in slot 0 and drops drives that are gone. UpdateHistory then averages each due longer slot
 * and queues its rows for Database.WriteQueue. samples answers a request by turning the stored
 * history into XML, and both it and Update take _lock because the item list and slot lists are
 * shared between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using System.Xml;
using System.Data.SQLite;

namespace iStatServerService
{
  /// <summary>
  /// Disk space of each ready fixed drive, one StatDiskItem a drive keyed by its name.
  /// </summary>
  class StatDisk : StatBase
  {
    /// <summary>
    /// Items are keyed by uuid, which is the drive's name. A drive that disappears is removed, and
    /// one that comes back gets a fresh item with its stored history.
    /// </summary>
    public readonly List<StatDiskItem> _items = new List<StatDiskItem>();
    public StatDisk()
    {
      databasePrefix = "disks_";
      databaseType = 1;
      Setup();
      // The tables are created before anything is read from them. The shared slot history loads
      // before the items, which then each load their own rows by uuid.
      loadDatabase();
      loadPreviousSamples(processDatabaseRow);
      fillGaps();
      foreach (DriveInfo drive in drives())
      {
        itemForDrive(drive);
      }
    }
    public void start ()
    {
      _timer = new System.Timers.Timer(nextInterval());
      _timer.Elapsed += new ElapsedEventHandler(Update);
      // AutoReset stays on, but Update stops the timer on entry and restarts it with a fresh
      // nextInterval on exit, so ticks never overlap.
      _timer.AutoReset = true;
      _timer.Enabled = true;
    }
    public void loadDatabase ()
    {
      Database.Instance.createMultipleTablesWithPrefix("disks_","(uuid varchar(255) NOT NULL, sample INTEGER NOT NULL, time double NOT NULL, empty integer NOT NULL DEFAULT 0, used double NOT NULL DEFAULT 0, free double NOT NULL DEFAULT 0, size double NOT NULL DEFAULT 0)");
    }
    public int processDatabaseRow (SQLiteDataReader reader,int index)
    {
      MultipleSampleIndex _sample = new MultipleSampleIndex
      {
        SampleID = Database.Instance.convertToLong(reader["sample"]),
        Time = Database.Instance.convertToDouble(reader["time"]),
        Empty = Database.Instance.convertToInt(reader["empty"])
      };
      sampleIndex[index].AddSample(_sample);
      // Each row overwrites the config, so after the last row it holds that row's slot. With Time
      // 3600 and Interval 300, the next slot is due at 3900.
      sampleIndexConfig[index].SampleID = _sample.SampleID;
      sampleIndexConfig[index].Time = _sample.Time;
      sampleIndexConfig[index].NextTime = sampleIndexConfig[index].Time + sampleIndexConfig[index].Interval;
      return 0;
    }
    static IEnumerable<DriveInfo> drives()
    {
      // Drives that are not ready are skipped, because reading their sizes would throw.
      return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady);
    }
    /// <summary>
    /// Finds the drive's item, or creates it with its history.
    /// </summary>
    StatDiskItem itemForDrive(DriveInfo drive)
    {
      StatDiskItem item = _items.FirstOrDefault(i => i.uuid == drive.Name);
      if (item == null)
      {
        item = new StatDiskItem(drive) { uuid = drive.Name };
        _items.Add(item);
        // A drive's history is read only when its item is first made.
        loadPreviousSamples(item.uuid, item.processItemDatabaseRow);
      }
      return item;
    }
    public void Update(System.Object source, ElapsedEventArgs e)
    {
      lock (_lock)
      {
        _timer.Stop();
        // Slot 0 takes its scheduled time rather than the clock, and the next sample number.
        sampleIndexConfig[0].Time = sampleIndexConfig[0].NextTime;
        sampleIndexConfig[0].SampleID = sampleIndexConfig[0].SampleID + 1;
        foreach (StatDiskItem item in _items)
        {
          // Every item starts the tick as absent. Only drives still listed are marked again, and
          // the rest are removed below.
          item.exists = false;
        }
        foreach (DriveInfo drive in drives())
        {
          StatDiskItem item = itemForDrive(drive);
          item.exists = true;
          item.UpdateDisk(drive);
          // Each property asks the file system again; read once, so used plus free is size.
          long size = drive.TotalSize;
          long free = drive.TotalFreeSpace;
          item.storage[0].AddSample(new DiskStatQueue
          {
            SampleID = sampleIndexConfig[0].SampleID,
            Time = sampleIndexConfig[0].Time,
            size = size,
            free = free,
            used = size - free
          });
        }
        _items.RemoveAll(item => !item.exists);
        // Runs after this tick's readings are stored, so the averages for due slots include them.
        UpdateHistory();
        sampleIndex[0].AddSample(new MultipleSampleIndex
        {
          SampleID = sampleIndexConfig[0].SampleID,
          Time = sampleIndexConfig[0].Time,
          Empty = 0
        });
        _timer.Interval = nextInterval();
        _timer.Start();
      }
    }
    public void UpdateHistory()
    {
      for (int index = 1; index < 8; index++)
      {
        // With Interval 300, NextTime 1000 and a clock of 2000, the loop fills the slots at 1000,
        // 1300, 1600 and 1900 and leaves NextTime at 2200.
        if (sampleIndexConfig[0].Time >= sampleIndexConfig[index].NextTime)
        {
          double currentTime = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;
          double oldest = currentTime - (602 * sampleIndexConfig[index].Interval);
          while (sampleIndexConfig[index].NextTime < currentTime)
          {
            sampleIndexConfig[index].SampleID = sampleIndexConfig[index].SampleID + 1;
            sampleIndexConfig[index].Time = sampleIndexConfig[index].NextTime;
            sampleIndexConfig[index].NextTime = sampleIndexConfig[index].NextTime + sampleIndexConfig[index].Interval;
            // After a long gap, slots more than 602 intervals old still advance the number and
            // time but get no rows.
            if (sampleIndexConfig[index].Time < oldest)
            {
              continue;
            }
            string table = databasePrefix + Database.Instance.tableAtIndex(index);
            // The slot row is queued even when no item has data for it.
            SQLiteCommand insertSampleIndexCommand = new SQLiteCommand("insert into "+table+"_id (sample, time, empty) values(@sample, @time, @empty)", Database.Instance.connection);
            insertSampleIndexCommand.Parameters.AddWithValue("@sample", sampleIndexConfig[index].SampleID);
            insertSampleIndexCommand.Parameters.AddWithValue("@time", sampleIndexConfig[index].Time);
            insertSampleIndexCommand.Parameters.AddWithValue("@empty", 0);
            Database.Instance.AddToQueue(insertSampleIndexCommand);
            foreach (StatDiskItem item in _items)
            {
              DiskStatQueue value = item.HistoryItemAtIndex(index,sampleIndexConfig);
              // An item whose average is marked empty gets neither a stored sample nor a row for
              // this slot.
              if (value.Empty != 1)
              {
                item.storage[index].AddSample(value);
                SQLiteCommand insertCommand = new SQLiteCommand("insert into "+table+" (sample, time, used, free, size, uuid, empty) values(@sample, @time, @used, @free, @size, @uuid, 0)", Database.Instance.connection);
                insertCommand.Parameters.AddWithValue("@sample", value.SampleID);
                insertCommand.Parameters.AddWithValue("@time", value.Time);
                insertCommand.Parameters.AddWithValue("@used", value.used);
                insertCommand.Parameters.AddWithValue("@free", value.free);
                insertCommand.Parameters.AddWithValue("@size", value.size);
                insertCommand.Parameters.AddWithValue("@uuid", item.uuid);
                Database.Instance.AddToQueue(insertCommand);
              }
            }
          }
        }
      }
    }
    public void samples(XmlNode request, XmlDocument document, XmlElement parent)
    {
      NumberFormatInfo format = CultureInfo.InvariantCulture.NumberFormat;
      List<string> itemsAdded = new List<string>();
      foreach (XmlNode item in request.ChildNodes)
      {
        // The samples attribute lists, one per resolution in order, the last sample ID the client
        // holds. For example, samples="120|40" asks for slot 0 samples above 120 and slot 1
        // samples above 40. A missing attribute or a value that is not a number throws, and Answer
        // then replies with an empty stats element.
        string[] splitSamples = item.Attributes["samples"].Value.Split('|');
        string[] keys = null;
        if (item.Attributes["key"] != null)
        {
          keys = item.Attributes["key"].Value.Split(',');
        }
        int interval = 0;
        foreach (string sample in splitSamples)
        {
          long sampleID = Int64.Parse(sample, format);
          XmlElement stat = document.CreateElement("stat");
          stat.SetAttribute("type","disks");
          stat.SetAttribute("interval",interval.ToString(format));
          // id carries the newest sample number of this resolution, whatever the client asked for.
          stat.SetAttribute("id",sampleIndexConfig[interval].SampleID.ToString(format));
          stat.SetAttribute("session",sessionID.ToString(format));
          stat.IsEmpty = false;
          parent.AppendChild(stat);
          // The lock is taken once per resolution, so a tick can land between two of them.
          lock (_lock)
          {
            foreach (StatDiskItem diskItem in _items)
            {
              if (shouldAddItem(diskItem.uuid,interval,itemsAdded,keys))
              {
                var disk = document.CreateElement("item");
                if (interval == 0)
                {
                  // Name and mount are sent only with slot 0, and the label wins when it is not
                  // empty.
                  disk.SetAttribute("n",string.IsNullOrEmpty(diskItem.label) ? diskItem.name : diskItem.label);
                  disk.SetAttribute("mount",diskItem.mount);
                }
                disk.SetAttribute("uuid",diskItem.uuid);
                disk.IsEmpty = false;
                stat.AppendChild(disk);
                int sampleCount = 0;
                foreach (DiskStatQueue diskSample in diskItem.storage[interval].Where(c => c.SampleID > sampleID))
                {
                  var element = document.CreateElement("s");
                  element.SetAttribute("id",diskSample.SampleID.ToString(format));
                  element.SetAttribute("u",diskSample.used.ToString(format));
                  element.SetAttribute("f",diskSample.free.ToString(format));
                  element.SetAttribute("s",diskSample.size.ToString(format));
                  element.SetAttribute("time",diskSample.Time.ToString(format));
                  element.IsEmpty = false;
                  // Each sample is put in front of the ones before it, so the XML order is the
                  // reverse of the list's order.
                  disk.InsertBefore(element,disk.FirstChild);
                  sampleCount++;
                }
                disk.SetAttribute("samples",sampleCount.ToString(format));
              }
            }
          }
          interval++;
        }
      }
    }
  }
}
