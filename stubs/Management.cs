// Stand-in for WMI (System.Management), whose queries Mono does not implement. It answers
// Win32_Battery from the batteries under $SYSFS_ROOT/class/power_supply (SYSFS_ROOT defaults to /sys).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Stubs;

namespace System.Management
{
	public class ObjectQuery
	{
		public readonly string QueryString;

		public ObjectQuery(string query)
		{
			QueryString = query;
		}
	}

	public class PropertyData
	{
		public string Name { get; set; }
		public object Value { get; set; }
	}

	public class ManagementObject
	{
		public readonly List<PropertyData> Properties = new List<PropertyData>();

		/// <summary>
		/// An unknown property gives null in this stub, unlike WMI, which throws a
		/// ManagementException.
		/// </summary>
		public object this[string name]
		{
			get { return Properties.Where(p => p.Name == name).Select(p => p.Value).FirstOrDefault(); }
		}

		internal void Add(string name, object value)
		{
			Properties.Add(new PropertyData { Name = name, Value = value });
		}
	}

	public class ManagementObjectSearcher
	{
		// What WMI answers for a time it cannot estimate.
		const uint Unknown = 71582788;

		private readonly ObjectQuery _query;

		public ManagementObjectSearcher(ObjectQuery query)
		{
			_query = query;
		}

		public List<ManagementObject> Get()
		{
			var result = new List<ManagementObject>();
			var folder = Sysfs.Folder("power_supply");

			// Any query not ending in Win32_Battery gives an empty list in this stub, unlike WMI,
			// which also answers other classes.
			if (!_query.QueryString.EndsWith("Win32_Battery", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder))
			{
				return result;
			}

			foreach (var supply in Directory.GetDirectories(folder).OrderBy(d => d))
			{
				if (Read(supply, "type") != "Battery")
				{
					continue;
				}

				var battery = new ManagementObject();
				battery.Add("DeviceID", Path.GetFileName(supply));
				battery.Add("Description", Read(supply, "model_name") ?? Path.GetFileName(supply));
				battery.Add("BatteryStatus", Status(Read(supply, "status")));
				battery.Add("EstimatedChargeRemaining", (UInt16)(Number(supply, "capacity") ?? 0));

				var now = Number(supply, "energy_now") ?? Number(supply, "charge_now");
				var full = Number(supply, "energy_full") ?? Number(supply, "charge_full");
				var power = Number(supply, "power_now") ?? Number(supply, "current_now");
				var known = now != null && full != null && power != null && power != 0;
				battery.Add("EstimatedRunTime", known ? (UInt32)(now.Value / power.Value * 60) : Unknown);
				battery.Add("TimeToFullCharge", known ? (UInt32)(Math.Max(0, full.Value - now.Value) / power.Value * 60) : Unknown);
				result.Add(battery);
			}

			return result;
		}

		static UInt16 Status(string status)
		{
			switch (status)
			{
				case "Discharging": return 1;
				case "Not charging": return 2;
				case "Full": return 3;
				case "Charging": return 6;
				default: return 10;
			}
		}

		static string Read(string folder, string name)
		{
			return Sysfs.Read(Path.Combine(folder, name));
		}

		static double? Number(string folder, string name)
		{
			double value;
			return double.TryParse(Read(folder, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? Math.Abs(value) : (double?)null;
		}
	}
}
