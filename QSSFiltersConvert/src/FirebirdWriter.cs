/*
 * Writes the Hashtable lists built by AccessReader into a Firebird database, inserting a row only
 * when no row with the same id is already there. Each method opens one connection for the whole
 * list, then for each item runs a count query and, if the count is zero, a parameterized insert.
 * Exceptions are caught per item, so a failed item is logged to tw and the loop goes on to the
 * next one. The Hashtable keys must match the names AccessReader uses; a missing key reads as null
 * and is passed as a null parameter.
 */
using System;
using System.Collections;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace QSSFiltersConvert
{
	/// <summary>
	/// Handles Data Write to Firebird Databases
	/// Only Filters and Ticket Manager Databases Supported.
	/// </summary>
	public class FirebirdWriter
	{
		/// <summary>
		/// Shared by both methods for skip and exception messages; while it is null, nothing is
		/// written.
		/// </summary>
		public static System.IO.TextWriter	tw;
		public FirebirdWriter()
		{
		}

		public static void WriteFilters(string connectionStr, ArrayList filtersList)
		{
			//
			// create connection for this thread
			//
			FbConnection	conn = new FbConnection(connectionStr);
			conn.Open();

			// The cast to Hashtable happens outside the try, so an element of another type ends
			// the method with an exception instead of being skipped.
			foreach (Hashtable filter in filtersList)
			{
				try
				{
					//
					// if it's already there skip it
					//	
					FbCommand	cmd = new FbCommand();
					cmd.Connection = conn;
					// Because the same connection is used for the whole list, a later item whose
					// fltid was inserted earlier in this call is counted and skipped.
					cmd.CommandText = "SELECT count(fltid) FROM quarfilterprops WHERE fltid=@fltid";
					cmd.Parameters.AddWithValue("@fltid", filter["fltid"]);
					// COUNT always returns one row, so the conversion to int gets a number even when
					// there is no match.
					int cnt = Convert.ToInt32(cmd.ExecuteScalar());
					if (cnt <= 0)
					{
                        //
                        // build the command object to insert data into database
                        //   
                        FbCommand cmd2 = new FbCommand();
                        cmd2.Connection = conn;
                        //
                        // add the fields (11) to the insert command
                        //
                        string cmdString = "INSERT INTO quarfilterprops(fltid, fltdisplayname, fltsysflag, fltautprgflag, fltautprginterval, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltdefstring, fltrssprivguidflag, fltrssprivguid) " +
                                            "VALUES (";
                        // Placeholder order follows the column list above; each name must match a
                        // parameter added below.
                        cmdString += "@fltid, ";
                        cmdString += "@fltdisplayname, ";
                        cmdString += "@fltsysflag, ";
                        cmdString += "@fltautprgflag, ";
                        cmdString += "@fltautprginterval, ";
                        cmdString += "@fltrssflag, ";
                        cmdString += "@fltrssupdateinterval, ";
                        cmdString += "@fltrssmaxitems, ";
                        cmdString += "@fltdefstring, ";
                        cmdString += "@fltrssprivguidflag, ";
                        cmdString += "@fltrssprivguid); ";
                        cmd2.CommandText = cmdString;
                        // The Hashtable indexer yields null for an absent key, so a filter missing
                        // a field is inserted with null in that column or fails and is logged.
                        cmd2.Parameters.AddWithValue("@fltid", filter["fltid"]);
                        cmd2.Parameters.AddWithValue("@fltdisplayname", filter["fltdisplayname"]);
                        cmd2.Parameters.AddWithValue("@fltsysflag", filter["fltsysflag"]);
                        cmd2.Parameters.AddWithValue("@fltautprgflag", filter["fltautprgflag"]);
                        cmd2.Parameters.AddWithValue("@fltautprginterval", filter["fltautprginterval"]);
                        cmd2.Parameters.AddWithValue("@fltrssflag", filter["fltrssflag"]);
                        cmd2.Parameters.AddWithValue("@fltrssupdateinterval", filter["fltrssupdateinterval"]);
                        cmd2.Parameters.AddWithValue("@fltrssmaxitems", filter["fltrssmaxitems"]);
                        cmd2.Parameters.AddWithValue("@fltdefstring", filter["fltdefstring"]);
                        cmd2.Parameters.AddWithValue("@fltrssprivguidflag", filter["fltrssprivguidflag"]);
                        cmd2.Parameters.AddWithValue("@fltrssprivguid", filter["fltrssprivguid"]);
                        // If the insert fails, the catch below logs it and the next filter is
                        // still tried.
                        cmd2.ExecuteNonQuery();
					}
					else
						debug("Filter Already Present " + filter["fltid"]);

				}
				catch (Exception e)
				{
					debug("Exception " + e.Message);
				}
			}

			// Reached only when the loop finishes; an exception thrown outside the per-item try
			// leaves this line unrun.
			conn.Close();
		}

		public static void WriteTickets(string connectionStr, ArrayList ticketsList)
		{
			//
			// create connection for this thread
			//
			FbConnection	conn = new FbConnection(connectionStr);
			conn.Open();

			foreach (Hashtable ticket in ticketsList)
			{
				try
				{
					//
					// if it's already there skip it
					//	
					FbCommand	cmd = new FbCommand();
					cmd.Connection = conn;
					// Same existence check as for filters, keyed on tick_id.
					cmd.CommandText = "SELECT count(tick_id) FROM quarticketmanager WHERE tick_id=@tick_id";
					cmd.Parameters.AddWithValue("@tick_id", ticket["tick_id"]);
					int cnt = Convert.ToInt32(cmd.ExecuteScalar());
					if (cnt <= 0)
					{
                        //
                        // build the command object to insert data into database
                        //   
                        FbCommand cmd2 = new FbCommand();
                        cmd2.Connection = conn;
                        //
                        // add the fields (5) to the insert command
                        //
                        string cmdString = "INSERT INTO quarticketmanager(tick_id, tick_itemid, tick_key, tick_ttl, tick_aqsstime) " +
                            "VALUES (";
                        cmdString += "@tick_id, ";
                        cmdString += "@tick_itemid, ";
                        cmdString += "@tick_key, ";
                        // These two values are written as literals into the SQL text, so for every
                        // ticket the command ends with "@tick_key, 1, 0);".
                        cmdString += 1 + ", ";	// tick_ttl temp value
                        cmdString += 0 + ");";	// tick_aqsstime temp value
                        cmd2.CommandText = cmdString;
                        // Only the three fields copied by AccessReader.ReadTickets are bound as
                        // parameters.
                        cmd2.Parameters.AddWithValue("@tick_id", ticket["tick_id"]);
                        cmd2.Parameters.AddWithValue("@tick_itemid", ticket["tick_itemid"]);
                        cmd2.Parameters.AddWithValue("@tick_key", ticket["tick_key"]);
                        cmd2.ExecuteNonQuery();
					}
					else
						debug("Ticket Already Present " + ticket["tick_id"]);

				}
				catch (Exception e)
				{
					debug("Exception " + e.Message);
				}
			}

			conn.Close();
		}

		/// <summary>
		/// Writes to tw only when a writer has been assigned.
		/// </summary>
		private static void debug(string str)
		{
			if (tw != null)
				tw.WriteLine(str);
		}
	}

}
