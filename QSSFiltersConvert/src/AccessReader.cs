/*
 * Copies filter and ticket rows out of an Access database over OLE DB, turning each row into a
 * Hashtable keyed by column name and collecting them in an ArrayList. Each method opens its own
 * connection from the given string, runs one query and closes that connection before returning. A
 * row whose read throws is left out, and the exception message goes to the shared writer tw.
 * Boolean columns are stored as 1 or 0 through btoi.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;

namespace QSSFiltersConvert
{
	/// <summary>
	/// Handles Data Reading from Access MDB Databases
	/// Only Filters and Ticket Manager Databases Supported.
	/// </summary>
	public class AccessReader
	{
		/// <summary>
		/// Shared by all methods for skipped-row messages; while it is null, those messages are
		/// dropped.
		/// </summary>
		public static System.IO.TextWriter	tw;

		public AccessReader()
		{
		}

		public static int ReadFiltersSchema(string connectionStr)
		{
			string cmdString = "SELECT schemaversion FROM quarfilterstoreinfo";

			OleDbConnection	conn = new OleDbConnection(connectionStr);
			conn.Open();

			OleDbCommand cmd = new OleDbCommand();
			cmd.CommandText = cmdString;
			cmd.Connection = conn;
			// ExecuteScalar gives the first column of the first row, so an empty table or a value
			// that is not an int makes this cast throw.
			int	schemaVer = (int)cmd.ExecuteScalar();

			conn.Close();
			return schemaVer;
		}

		//
		// iterates over all quarfilterprops, checks for non system filters
		//
		public static ArrayList ReadFilters(string connectionStr)
		{
			// Each entry is a Hashtable whose keys are the same names FirebirdWriter.WriteFilters
			// reads back.
			ArrayList	filters = new ArrayList();

			// The GetX calls below read by position, so this column order must stay in step with
			// them.
			string cmdString = @"SELECT fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltdefstring, fltrssprivguidflag, fltrssprivguid
							FROM quarfilterprops;";

			OleDbConnection	conn = new OleDbConnection(connectionStr);
			conn.Open();

			OleDbCommand cmd = new OleDbCommand();
			cmd.CommandText = cmdString;
			cmd.Connection = conn;

			OleDbDataReader	reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				try
				{
					// The flag is read before anything is built, so system filters are dropped
					// early; a null here throws and the catch skips the row.
					bool	sysflag = reader.GetBoolean(2);
					if (sysflag == true)
						continue;	//skip system filters

					Hashtable	filter = new Hashtable();
					filter.Add("fltid", reader.GetString(0));
					filter.Add("fltdisplayname", reader.GetString(1));
					// Rows with the flag set were skipped above, so this is always 0.
					filter.Add("fltsysflag", btoi(sysflag));
					filter.Add("fltautprgflag", btoi(reader.GetBoolean(3)));
					filter.Add("fltautprginterval", reader.GetInt32(4));
					filter.Add("fltrssflag", btoi(reader.GetBoolean(5)));
					filter.Add("fltrssupdateinterval", reader.GetInt32(6));
					filter.Add("fltrssmaxitems", reader.GetInt32(7));
					filter.Add("fltdefstring", reader.GetString(8));
					filter.Add("fltrssprivguidflag", btoi(reader.GetBoolean(9)));
					filter.Add("fltrssprivguid", reader.GetString(10));

					filters.Add(filter);
				}
				catch (Exception e)
				{
					debug(e.Message);
				}
			}

			conn.Close();
			return filters;
		}

		public static ArrayList ReadTickets(string connectionStr)
		{
			string cmdString = @"SELECT tick_id, tick_itemid, tick_key, tick_ttl, tick_aqsstime
						   FROM quarticketmanager;";
			ArrayList tickets = new ArrayList();

			OleDbConnection	conn = new OleDbConnection(connectionStr);
			conn.Open();

			OleDbCommand cmd = new OleDbCommand();
			cmd.CommandText = cmdString;
			cmd.Connection = conn;

			OleDbDataReader	reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				try
				{
					// Only three columns are copied; FirebirdWriter.WriteTickets fills the other
					// two with fixed values.
					Hashtable	ticket = new Hashtable();
					ticket.Add("tick_id", reader.GetString(0));
					ticket.Add("tick_itemid", reader.GetString(1));
					ticket.Add("tick_key", reader.GetString(2));
					tickets.Add(ticket);
				}
				catch (Exception e)
				{
					debug(e.Message);
				}
			}
			conn.Close();

			return tickets;
		}

		private static void debug(string str)
		{
			if (tw != null)
				tw.WriteLine(str);
		}

		/// <summary>
		/// Maps true to 1 and false to 0.
		/// </summary>
		private static int btoi(bool b)
		{
			if (b == true) 
				return 1;
			return 0;
		}
	}
}
