/*
 * Polls WMI Win32_Battery on every third level-0 tick and keeps one StatBatteryItem per DeviceID,
 * dropping batteries that are no longer reported. The constructor creates the timer from
 * nextInterval and runs Update once directly. Each Update stops the timer, refreshes under _lock
 * when due, increments sequence and restarts the timer with a fresh interval. samples renders the
 * current items as XML for each requested interval, filtered through shouldAddItem.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Management;
using System.Xml;

namespace iStatServerService
{
	/// <summary>
	/// A snapshot of one battery. exists is cleared and set again on every refresh, so batteries
	/// that are no longer reported can be removed.
	/// </summary>
	class StatBatteryItem
	{
		public readonly string name;
		public readonly string uuid;
		public int batteryTime;
		public int batteryState;
		public UInt16 batteryPercentage;
		public int batterySource;
		public bool exists = false;

		public StatBatteryItem(ManagementObject battery)
		{
			Console.WriteLine("Creating new battery");
			if (battery != null)
			{
				this.uuid = (string)battery["DeviceID"];
				this.name = (string)battery["Description"];
			}
		}
	}

	class StatBattery : StatBase
	{
		public readonly List<StatBatteryItem> _items = new List<StatBatteryItem>();

		/// <summary>
		/// Setup must come before nextInterval, which reads level 0's schedule. The timer must
		/// exist before the direct Update call, which stops and restarts it; that call runs the
		/// first refresh immediately.
		/// </summary>
		public StatBattery()
		{
			this.sessionID = DateTime.Now.Ticks;
			this.databasePrefix = "battery_";
			Setup();
			this._timer = new System.Timers.Timer(nextInterval());
			this._timer.Elapsed += new ElapsedEventHandler(Update);
			this._timer.AutoReset = true;
			this._timer.Enabled = true;
			this.Update(null, null);
		}

		public StatBatteryItem itemWithUUID(String uuid)
		{
			foreach (var item in this._items)
			{
				if (item.uuid == uuid)
				{
					return item;
				}
			}

			return null;
		}

		public void Update(Object source, ElapsedEventArgs e)
		{
			this._timer.Stop();

			// Only every third tick refreshes: sequence 0, 3, 6 and so on query WMI, while the
			// other ticks just advance sequence and reschedule.
			if (this.sequence % 3 != 0)
			{
				this.sequence++;
				this._timer.Interval = nextInterval();
				this._timer.Start();
				return;
			}

			lock (this._lock)
			{
				// reset existing
				foreach (var item in this._items)
				{
					item.exists = false;
				}

				ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("Select * FROM Win32_Battery"));
				foreach (ManagementObject battery in searcher.Get())
				{
					foreach (PropertyData property in battery.Properties)
					{
					}

					// Batteries without a DeviceID are never marked, so the sweep below removes
					// them.
					if (battery["DeviceID"] != null)
					{
						var uuid = (string)battery["DeviceID"];
						var found = this.itemWithUUID(uuid);

						if (found == null)
						{
							found = new StatBatteryItem(battery);
							this._items.Add(found);
							// A newly seen battery gives later responses a new session value.
							this.sessionID = DateTime.Now.Ticks;
						}

						found.exists = true;

						// BatteryStatus is mapped to state and source codes. batteryTime carries
						// the WMI estimate while discharging or charging, and negative markers
						// otherwise: -1 for AC, -2 for full, -3 for other.
						switch ((UInt16)battery["BatteryStatus"])
						{
							case 1:
							case 4:
							case 5:
							case 11:
								// Battery
								found.batteryState = 2;
								found.batterySource = 0;
								found.batteryTime = System.Convert.ToInt32((UInt32)battery["EstimatedRunTime"]);
								break;
							case 2:
								// AC
								found.batteryState = 3;
								found.batterySource = 1;
								found.batteryTime = -1;
								break;
							case 3:
								// Fully charged
								found.batteryState = 0;
								found.batterySource = 1;
								found.batteryTime = -2;
								break;
							case 6:
							case 7:
							case 8:
							case 9:
								// Charging
								found.batteryState = 1;
								found.batterySource = 1;
								found.batteryTime = System.Convert.ToInt32((UInt32)battery["TimeToFullCharge"]);
								break;
							default:
								// Other
								found.batteryState = 4;
								found.batterySource = 0;
								found.batteryTime = -3;
								break;
						}

						found.batteryPercentage = (UInt16)battery["EstimatedChargeRemaining"];
					}
				}

				// clean up removed items
				this._items.RemoveAll(item => item.exists == false);
			}

			this.sequence++;
			this._timer.Interval = nextInterval();
			this._timer.Start();
		}

		/// <summary>
		/// Each request child lists '|'-separated sample ids, and their positions become interval
		/// indexes. added spans all children, so each uuid and interval pair appears once. Full
		/// values are written only for interval 0, and a key attribute limits output to its
		/// comma-separated "uuid:interval" entries.
		/// </summary>
		public void samples(XmlNode request, XmlDocument document, XmlElement parent)
		{
			var added = new List<string>();
			foreach (XmlNode child in request.ChildNodes)
			{
				string[] sampleIDs = child.Attributes["samples"].Value.Split('|');

				// key is optional
				string[] keys = null;
				if (child.Attributes["key"] != null)
				{
					keys = child.Attributes["key"].Value.Split(',');
				}

				int i = 0;
				foreach (string sampleIDString in sampleIDs)
				{
					long sampleID = Int64.Parse(sampleIDString, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

					XmlElement stat = document.CreateElement("stat");
					stat.SetAttribute("type", "battery");
					stat.SetAttribute("interval", i.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
					stat.SetAttribute("session", this.sessionID.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
					// With IsEmpty false the element is written with a closing tag even when it
					// has no children.
					stat.IsEmpty = false;
					parent.AppendChild(stat);

					// The lock stops Update from changing _items during the loop.
					lock (this._lock)
					{
						foreach (var item in this._items)
						{
							if (this.shouldAddItem(item.uuid, i, added, keys))
							{
								XmlElement itm = document.CreateElement("item");

								if (i == 0)
								{
									if (item.name != null)
									{
										itm.SetAttribute("name", item.name);
									}

									itm.SetAttribute("time", item.batteryTime.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
									itm.SetAttribute("source", item.batterySource.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
									itm.SetAttribute("state", item.batteryState.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
									itm.SetAttribute("percentage", item.batteryPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture.NumberFormat));
								}

								itm.SetAttribute("uuid", item.uuid);

								itm.IsEmpty = false;
								stat.AppendChild(itm);
							}
						}
					}

					i++;
				}
			}
		}
	}
}
