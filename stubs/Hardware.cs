// Stand-in for the hardware monitoring library that the sensor stat uses, which is not served here.
// It reads the machine's sensors from Linux hwmon: each $SYSFS_ROOT/class/hwmon/hwmon* folder
// (SYSFS_ROOT defaults to /sys) is one hardware, and its temp, fan, in and power inputs are sensors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;

namespace OpenHardwareMonitor.Hardware
{
	public enum SensorType
	{
		Voltage,
		Clock,
		Temperature,
		Fan,
		Flow,
		Power
	}

	public interface ISensor
	{
		SensorType SensorType { get; }
		float? Value { get; }
		string Name { get; }
		string Identifier { get; }
	}

	public interface IHardware
	{
		string Name { get; }
		IHardware[] SubHardware { get; }
		ISensor[] Sensors { get; }
		void Update();
	}

	public interface IVisitor
	{
		void VisitComputer(Computer computer);
		void VisitHardware(IHardware hardware);
	}

	public class Computer
	{
		public bool CPUEnabled { get; set; }
		public bool GPUEnabled { get; set; }
		public bool MainboardEnabled { get; set; }
		public bool HDDEnabled { get; set; }
		public IHardware[] Hardware { get; private set; } = new IHardware[0];

		public void Open()
		{
			var folder = Sysfs.Folder("hwmon");
			if (Directory.Exists(folder))
			{
				Hardware = Directory.GetDirectories(folder, "hwmon*").OrderBy(d => d).Select(d => (IHardware)new Chip(d)).ToArray();
			}
		}

		public void Close()
		{
			Hardware = new IHardware[0];
		}

		public void Accept(IVisitor visitor)
		{
			visitor.VisitComputer(this);
		}

		public void Traverse(IVisitor visitor)
		{
			foreach (var hardware in Hardware)
			{
				visitor.VisitHardware(hardware);
			}
		}
	}

	/// <summary>
	/// One hwmon folder, named by its name file.
	/// </summary>
	class Chip : IHardware
	{
		public string Name { get; }
		public IHardware[] SubHardware { get; } = new IHardware[0];
		public ISensor[] Sensors { get; }

		public Chip(string folder)
		{
			Name = Sysfs.Read(Path.Combine(folder, "name")) ?? Path.GetFileName(folder);
			Sensors = Directory.GetFiles(folder, "*_input").OrderBy(f => f).Select(f => HwmonSensor.FromFile(f)).Where(s => s != null).ToArray();
		}

		public void Update()
		{
			foreach (HwmonSensor sensor in Sensors)
			{
				sensor.Read();
			}
		}
	}

	class HwmonSensor : ISensor
	{
		private static readonly Dictionary<string, SensorType> Types = new Dictionary<string, SensorType>
		{
			{ "temp", SensorType.Temperature }, { "fan", SensorType.Fan }, { "in", SensorType.Voltage }, { "power", SensorType.Power }
		};

		// What one unit of the file is worth in the sensor's unit: millidegrees, RPM, millivolts, microwatts.
		private static readonly Dictionary<SensorType, float> Scales = new Dictionary<SensorType, float>
		{
			{ SensorType.Temperature, 1000 }, { SensorType.Fan, 1 }, { SensorType.Voltage, 1000 }, { SensorType.Power, 1000000 }
		};

		private readonly string _file;

		public SensorType SensorType { get; private set; }
		public float? Value { get; private set; }
		public string Name { get; private set; }
		public string Identifier { get; private set; }

		public static HwmonSensor FromFile(string file)
		{
			var match = Regex.Match(Path.GetFileName(file), @"^(temp|fan|in|power)\d+(?=_input$)");
			if (!match.Success)
			{
				return null;
			}

			var label = Path.Combine(Path.GetDirectoryName(file), match.Value + "_label");
			return new HwmonSensor(file)
			{
				SensorType = Types[match.Groups[1].Value],
				Name = Sysfs.Read(label) ?? match.Value,
				Identifier = "/" + Path.GetFileName(Path.GetDirectoryName(file)) + "/" + match.Value
			};
		}

		private HwmonSensor(string file)
		{
			_file = file;
		}

		/// <summary>
		/// A file that is gone or unreadable leaves the sensor without a value.
		/// </summary>
		public void Read()
		{
			float value;
			try
			{
				Value = float.TryParse(File.ReadAllText(_file).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value / Scales[SensorType] : (float?)null;
			}
			catch (IOException)
			{
				Value = null;
			}
		}
	}
}
