using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Linq;
using Ionic.Zlib;
using System.Timers;
using System.Data.SQLite;
using OpenHardwareMonitor.Hardware;
using System.Globalization;

namespace iStatServerService
{
  class DiskActivityStatQueue
  {
    public long SampleID {get;set;}
    public Double Time {get;set;}
    public double read {get;set;}
    public double write {get;set;}
    public double readIOPS{get;set;}
    public double writeIOPS{get;set;}
    public int Empty {get;set;}
    public DiskActivityStatQueue()
    {
    }
  }
  class StatDiskActivity : StatBase
  {
    public readonly List<StatDiskActivityItem> _items = new List<StatDiskActivityItem>();
    public StatDiskActivity()
    {
      databasePrefix = "diskactivity_";
      #if __MonoCS__
        databaseType = 0;
      #else
        databaseType = 1;
      #endif
      Setup();
      loadDatabase();
      loadPreviousSamples(processDatabaseRow);
      fillGaps();
      if (PerformanceCounterCategory.Exists("PhysicalDisk"))
      {
        PerformanceCounterCategory diskCategory = new PerformanceCounterCategory("PhysicalDisk");
        foreach (string instance in diskCategory.GetInstanceNames())
        {
          if(instance != "_Total")
          {
            StatDiskActivityItem item =  itemWithUUID(instance.GetHashCode().ToString());
            if(item == null)
            {
              item = new StatDiskActivityItem(instance);
              _items.Add(item);
              loadPreviousSamples(item.uuid,item.processItemDatabaseRow);
            }
          }
        }
      }
    }
    public void start ()
    {
      _timer = new System.Timers.Timer(nextInterval());
      _timer.Elapsed += new ElapsedEventHandler(Update);
      _timer.AutoReset = true;
      _timer.Enabled = true;
    }
    public void loadDatabase ()
    {
      Database.Instance.createMultipleTablesWithPrefix("diskactivity_","(uuid varchar(255) NOT NULL, sample INTEGER NOT NULL, time double NOT NULL, empty integer NOT NULL DEFAULT 0, read double NOT NULL DEFAULT 0, write double NOT NULL DEFAULT 0, readIOPS double NOT NULL DEFAULT 0, writeIOPS double NOT NULL DEFAULT 0)");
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
      sampleIndexConfig[index].SampleID = _sample.SampleID;
      sampleIndexConfig[index].Time = _sample.Time;
      sampleIndexConfig[index].NextTime = sampleIndexConfig[index].Time + sampleIndexConfig[index].Interval;
      return 0;
    }
    public StatDiskActivityItem itemWithUUID(string uuid)
    {
      foreach (StatDiskActivityItem item in _items)
      {
        if(item.uuid == uuid)
        {
          return item;
        }
      }
      return null;
    }
    public void Update(System.Object source, ElapsedEventArgs e)
    {
      lock (_lock)
      {
        _timer.Stop();
        sampleIndexConfig[0].Time = sampleIndexConfig[0].NextTime;
        sampleIndexConfig[0].SampleID = sampleIndexConfig[0].SampleID + 1;
        foreach(StatDiskActivityItem item in _items)
        {
          item.exists = false;
        }
        foreach (StatDiskActivityItem item in _items)
        {
          item.exists = true;
          item.Update(sampleIndexConfig[0].SampleID,sampleIndexConfig[0].Time);
        }
        UpdateHistory();
        MultipleSampleIndex _sample = new MultipleSampleIndex
        {
          SampleID = sampleIndexConfig[0].SampleID,
          Time = sampleIndexConfig[0].Time,
          Empty = 0
        };
        sampleIndex[0].AddSample(_sample);
        _timer.Interval = nextInterval();
        _timer.Start();
        _items.RemoveAll(item => !item.exists);
      }
    }
    public void UpdateHistory()
    {
      for (int index = 1; index < 8; index++)
      {
        if (sampleIndexConfig[0].Time >= sampleIndexConfig[index].NextTime)
        {
          double currentTime = (DateTime.UtcNow - Database.Instance.Time1970).TotalSeconds;
          double oldest = currentTime - (602 * sampleIndexConfig[index].Interval);
          while (sampleIndexConfig[index].NextTime < currentTime)
          {
            sampleIndexConfig[index].SampleID = sampleIndexConfig[index].SampleID + 1;
            sampleIndexConfig[index].Time = sampleIndexConfig[index].NextTime;
            sampleIndexConfig[index].NextTime = sampleIndexConfig[index].NextTime + sampleIndexConfig[index].Interval;
            if (sampleIndexConfig[index].Time >= oldest)
            {
              string table = databasePrefix + Database.Instance.tableAtIndex(index);
              SQLiteCommand insertSampleIndexCommand = new SQLiteCommand("insert into "+table+"_id (sample, time, empty) values(@sample, @time, @empty)", Database.Instance.connection);
              insertSampleIndexCommand.Parameters.AddWithValue("@sample", sampleIndexConfig[index].SampleID);
              insertSampleIndexCommand.Parameters.AddWithValue("@time", sampleIndexConfig[index].Time);
              insertSampleIndexCommand.Parameters.AddWithValue("@empty", 0);
              Database.Instance.AddToQueue(insertSampleIndexCommand);
              foreach (StatDiskActivityItem item in _items)
              {
                DiskActivityStatQueue value = item.HistoryItemAtIndex(index,sampleIndexConfig);
                if(value.Empty != 1)
                {
                  item.storage[index].AddSample(value);
                  SQLiteCommand insertCommand = new SQLiteCommand("insert into "+table+" (sample, time, read, write, readIOPS, writeIOPS, uuid, empty) values(@sample, @time, @read, @write, @readIOPS, @writeIOPS, @uuid, 0)", Database.Instance.connection);
                  insertCommand.Parameters.AddWithValue("@sample", value.SampleID);
                  insertCommand.Parameters.AddWithValue("@time", value.Time);
                  insertCommand.Parameters.AddWithValue("@read", value.read);
                  insertCommand.Parameters.AddWithValue("@write", value.write);
                  insertCommand.Parameters.AddWithValue("@readIOPS", value.readIOPS);
                  insertCommand.Parameters.AddWithValue("@writeIOPS", value.writeIOPS);
                  insertCommand.Parameters.AddWithValue("@uuid", item.uuid);
                  Database.Instance.AddToQueue(insertCommand);
                }
              }
            }
          }
        }
      }
    }
    public void samples(XmlNode request, XmlDocument document, XmlElement parent)
    {
      List <string> itemsAdded = new List<string> ();
      foreach (XmlNode item in request.ChildNodes)
      {
        string[] splitSamples =  item.Attributes["samples"].Value.Split(new char[] { '|' });
        string[] keys = null;
        if(item.Attributes["key"] != null)
        {
          keys = item.Attributes["key"].Value.Split(new char[] { ',' });
        }
        int interval = 0;
        foreach (string sample in splitSamples)
        {
          long sampleID = Int64.Parse(sample, CultureInfo.InvariantCulture.NumberFormat);
          XmlElement stat = document.CreateElement("stat");
          stat.SetAttribute("type","diskactivity");
          stat.SetAttribute("interval",interval.ToString(CultureInfo.InvariantCulture.NumberFormat));
          stat.SetAttribute("id",sampleIndexConfig[interval].SampleID.ToString(CultureInfo.InvariantCulture.NumberFormat));
          stat.SetAttribute("session",sessionID.ToString(CultureInfo.InvariantCulture.NumberFormat));
          stat.IsEmpty = false;
          parent.AppendChild(stat);
          lock (_lock)
          {
            foreach(StatDiskActivityItem diskItem in _items)
            {
              if(shouldAddItem(diskItem.name,interval,itemsAdded,keys))
              {
                var diskItems = diskItem.storage[interval];
                var disk = document.CreateElement("item");
                if(interval == 0)
                {
                  disk.SetAttribute("n",diskItem.name);
                }
                disk.SetAttribute("uuid",diskItem.name);
                disk.IsEmpty = false;
                stat.AppendChild(disk);
                int sampleCount = 0;
                foreach (DiskActivityStatQueue diskItemItem in diskItems.Where(c => c.SampleID > sampleID))
                {
                  var diskItemElement = document.CreateElement("s");
                  diskItemElement.SetAttribute("id",diskItemItem.SampleID.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.SetAttribute("r",diskItemItem.read.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.SetAttribute("w",diskItemItem.write.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.SetAttribute("rIOPS",diskItemItem.readIOPS.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.SetAttribute("wIOPS",diskItemItem.writeIOPS.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.SetAttribute("time",diskItemItem.Time.ToString(CultureInfo.InvariantCulture.NumberFormat));
                  diskItemElement.IsEmpty = false;
                  disk.InsertBefore(diskItemElement,disk.FirstChild);
                  sampleCount++;
                }
                disk.SetAttribute("samples",sampleCount.ToString(CultureInfo.InvariantCulture.NumberFormat));
              }
            }
          }
          interval++;
        }
      }
    }
    public override void Dispose()
    {
      foreach (StatDiskActivityItem item in _items)
      {
        item.Dispose();
      }
      base.Dispose();
    }
  }
}
