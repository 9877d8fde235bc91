using System;
using System.IO;
using System.Threading;
using System.Xml;
using iStatServerService;

namespace Tests
{
	/// <summary>
	/// Starts the program on a temporary database, as Main does, and reads its replies back.
	/// </summary>
	static class Start
	{
		public static string NewDatabase()
		{
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
		}

		public static XmlDocument Ask(Program program, string request)
		{
			var reply = new XmlDocument();
			reply.LoadXml(StringCompression.DecompressString(program.Answer(request)));
			return reply;
		}

		/// <summary>
		/// Writes a file below a folder that stands for /sys, creating its folders.
		/// </summary>
		public static void Write(string root, string file, string text)
		{
			var path = Path.Combine(root, file);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text + "\n");
		}

		public static string NewSysfs()
		{
			var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("SYSFS_ROOT", root);
			return root;
		}

		public static void Wait(double seconds)
		{
			Thread.Sleep(TimeSpan.FromSeconds(seconds));
		}
	}
}
