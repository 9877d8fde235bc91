// Part of the stand-ins: where they read the machine, $SYSFS_ROOT (default /sys), and how they read
// one of its files.
using System;
using System.IO;

namespace Stubs
{
	static class Sysfs
	{
		public static string Folder(string name)
		{
			return Path.Combine(Environment.GetEnvironmentVariable("SYSFS_ROOT") ?? "/sys", "class", name);
		}

		/// <summary>
		/// The file's text without its line end, or null where there is no such file.
		/// </summary>
		public static string Read(string file)
		{
			return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
		}
	}
}
