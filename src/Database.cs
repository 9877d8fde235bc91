/*
 * Keeps the one SQLite connection behind a static Instance that Open sets, creates the seven
 * resolution tables for each stat prefix, and reads each table's newest 602 rows back through a
 * per-row callback. Writes do not run at once: any thread can queue commands under a lock, and
 * WriteQueue runs them together in one transaction. Open must run before any other member, because
 * everything goes through connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace iStatServerService
{
	/// <summary>
	/// The one SQLite file that holds every stat's history. Resolutions 1 to 7 each have a table
	/// named for the span that 602 samples of their interval cover; index 0 has no table.
	/// </summary>
	class Database
	{
		public static Database Instance;

		public SQLiteConnection connection;
		public DateTime Time1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Index i maps to a table suffix: with prefix disks_, index 1 gives disks_hour and index 7
		/// gives disks_year. The loops run from 1 to 7 because index 0 is null.
		/// </summary>
		private readonly string[] _tables = { null, "hour", "day", "week", "month", "threemonth", "sixmonth", "year" };
		private readonly List<SQLiteCommand> _queue = new List<SQLiteCommand>();

		public static void Open(string path)
		{
			Instance = new Database();
			Instance.connection = new SQLiteConnection("Data Source=" + path);
			Instance.connection.Open();
		}

		public string tableAtIndex(int index)
		{
			return _tables[index];
		}

		public bool tableExists(string name)
		{
			var command = new SQLiteCommand("select count(*) from sqlite_master where type = 'table' and name = @name", connection);
			command.Parameters.AddWithValue("@name", name);
			// The name is passed as a parameter, and the count is above zero only when the table
			// exists.
			return convertToLong(command.ExecuteScalar()) > 0;
		}

		public void createTable(string sql)
		{
			new SQLiteCommand(sql, connection).ExecuteNonQuery();
		}

		public void createSingleTablesWithPrefix(string prefix, string columns)
		{
			// Tables that already exist are skipped, so calling this at every start leaves the
			// stored history alone.
			for (int i = 1; i < 8; i++)
			{
				if (!tableExists(prefix + tableAtIndex(i)))
				{
					createTable("create table " + prefix + tableAtIndex(i) + " " + columns);
				}
			}
		}

		public void createMultipleTablesWithPrefix(string prefix, string columns)
		{
			createSingleTablesWithPrefix(prefix, columns);

			for (int i = 1; i < 8; i++)
			{
				if (!tableExists(prefix + tableAtIndex(i) + "_id"))
				{
					// Each _id table holds one row per history slot, shared by all items of the
					// stat and keyed by sample.
					createTable("create table " + prefix + tableAtIndex(i) + "_id (sample INTEGER PRIMARY KEY NOT NULL, time double NOT NULL, empty integer NOT NULL DEFAULT 0)");
				}
			}
		}

		/// <summary>
		/// Hands each resolution's newest 602 rows to callback, oldest first.
		/// </summary>
		public void fetchSingleTableHistoryWithPrefix(string prefix, Func<SQLiteDataReader, int, int> callback, bool idTable)
		{
			for (int i = 1; i < 8; i++)
			{
				var table = prefix + tableAtIndex(i) + (idTable ? "_id" : "");
				// The inner query takes the 602 highest sample numbers and the outer one puts them
				// back in ascending order. The callback also gets i, so it knows which resolution
				// the row belongs to.
				fetchHistory(new SQLiteCommand("select * from (select * from " + table + " order by sample desc limit 602) order by sample asc", connection), callback, i);
			}
		}

		public void fetchMultipleTableHistoryWithPrefix(string prefix, Func<SQLiteDataReader, int, int> callback, string key)
		{
			for (int i = 1; i < 8; i++)
			{
				var command = new SQLiteCommand("select * from (select * from " + prefix + tableAtIndex(i) + " where uuid = @uuid order by sample desc limit 602) order by sample asc", connection);
				command.Parameters.AddWithValue("@uuid", key);
				fetchHistory(command, callback, i);
			}
		}

		private void fetchHistory(SQLiteCommand command, Func<SQLiteDataReader, int, int> callback, int index)
		{
			// The reader is disposed once every row has gone to the callback, and the callback's
			// return value is ignored.
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					callback(reader, index);
				}
			}
		}

		public void AddToQueue(SQLiteCommand command)
		{
			// Stat timers add commands while WriteQueue may be running, so both go through the
			// same lock.
			lock (_queue)
			{
				_queue.Add(command);
			}
		}

		/// <summary>
		/// Queues the removal of the rows that FixedSizedList no longer keeps: those more than 602
		/// samples behind sampleID.
		/// </summary>
		public void AddDeletion(string table, long sampleID)
		{
			var command = new SQLiteCommand("delete from " + table + " where sample < @sample", connection);
			// With sampleID 1000, this deletes the rows whose sample is below 398.
			command.Parameters.AddWithValue("@sample", sampleID - 602);
			AddToQueue(command);
		}

		/// <summary>
		/// Runs every queued command in one transaction.
		/// </summary>
		public void WriteQueue()
		{
			lock (_queue)
			{
				// The lock is held for the whole transaction, so commands queued meanwhile wait
				// for the next batch. If a command throws, Commit is never reached, disposing the
				// transaction rolls it back, and the queue keeps its commands.
				using (var transaction = connection.BeginTransaction())
				{
					foreach (var command in _queue)
					{
						command.Transaction = transaction;
						command.ExecuteNonQuery();
					}

					transaction.Commit();
				}

				_queue.Clear();
			}
		}

		public long convertToLong(object value)
		{
			// A NULL column arrives as DBNull and becomes 0; any other value goes through Convert.
			return value is DBNull ? 0 : Convert.ToInt64(value);
		}

		public double convertToDouble(object value)
		{
			return value is DBNull ? 0 : Convert.ToDouble(value);
		}

		public int convertToInt(object value)
		{
			return value is DBNull ? 0 : Convert.ToInt32(value);
		}
	}
}
