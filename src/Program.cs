using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Xml;

namespace iStatServerService
{
	/// <summary>
	/// The start: opens the database, sets each stat going and answers one request a line.
	/// </summary>
	class Program
	{
		private readonly List<StatBase> _stats = new List<StatBase>();
		private readonly Dictionary<string, Action<XmlNode, XmlDocument, XmlElement>> _handlers = new Dictionary<string, Action<XmlNode, XmlDocument, XmlElement>>();
		private readonly Timer _maintenance = new Timer(300000);

		public Program(string path)
		{
			Database.Open(path);

			var cpu = new StatCPU();
			Add("cpu", cpu, cpu.samples);

			var battery = new StatBattery();
			Add("battery", battery, battery.samples);

			// The constructor registers the sensors; only then does a tick record samples.
			var sensors = new StatSensors();
			sensors.ready = true;
			sensors.start();
			Add("sensors", sensors, sensors.samples);

			var diskActivity = new StatDiskActivity();
			diskActivity.start();
			Add("diskactivity", diskActivity, diskActivity.samples);

			var disks = new StatDisk();
			disks.start();
			Add("disks", disks, disks.samples);

			_maintenance.Elapsed += (source, e) => RemoveOldSamples();
			_maintenance.Start();
		}

		private void Add(string type, StatBase stat, Action<XmlNode, XmlDocument, XmlElement> samples)
		{
			_stats.Add(stat);
			_handlers[type] = samples;
		}

		/// <summary>
		/// Each child of the request's root goes to the stat of its name; the reply is the
		/// compressed XML of a stats document.
		/// </summary>
		public string Answer(string request)
		{
			var document = new XmlDocument();
			var root = document.CreateElement("stats");
			document.AppendChild(root);

			try
			{
				var requestDocument = new XmlDocument();
				requestDocument.LoadXml(request);

				foreach (XmlNode child in requestDocument.DocumentElement.ChildNodes)
				{
					Action<XmlNode, XmlDocument, XmlElement> samples;
					if (_handlers.TryGetValue(child.Name, out samples))
					{
						samples(child, document, root);
					}
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				root.IsEmpty = true;
			}

			return StringCompression.CompressString(document.OuterXml);
		}

		public void RemoveOldSamples()
		{
			// The battery stat keeps no history tables.
			foreach (var stat in _stats.Where(stat => !(stat is StatBattery)))
			{
				stat.RemoveOldSamples();
			}

			Database.Instance.WriteQueue();
		}

		public void Stop()
		{
			_maintenance.Stop();

			foreach (var stat in _stats)
			{
				stat.Dispose();
			}

			RemoveOldSamples();
			Database.Instance.connection.Close();
		}

		static void Main(string[] args)
		{
			// Standard output carries replies only; everything else that is printed goes to
			// standard error.
			var replies = Console.Out;
			Console.SetOut(Console.Error);

			string path;
			if (args.Length > 0)
			{
				path = args[0];
			}
			else
			{
				var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StatServer");
				Directory.CreateDirectory(folder);
				path = Path.Combine(folder, "stats.db");
			}

			var program = new Program(path);

			string line;
			while ((line = Console.In.ReadLine()) != null)
			{
				replies.WriteLine(program.Answer(line));
				replies.Flush();
			}

			program.Stop();
		}
	}
}
