/*
 * Writes each entry to standard error as its type, a colon and the message.
 */
using System;
using System.Diagnostics;

namespace iStatServerService
{
	class Logger
	{
		public static readonly Logger Instance = new Logger();

		public void WriteEntry(string message, EventLogEntryType type)
		{
			Console.Error.WriteLine(type + ": " + message);
		}
	}
}
