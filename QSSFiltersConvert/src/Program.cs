using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace QSSFiltersConvert
{
	/// <summary>
	/// Converts QSS Database from Access MDB Format to Firebird 
	/// Only Filters and Ticket Manager Databases Supported.
	/// </summary>
	class Program 
	{
		private const string QuarStoreOld = "QuarStore";
		private const string QuarStore = "QuarStoreFB";
		private static string oldQuarStore = "";
        private static TextWriter tw=null;

		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length != 1)
				return (0);
			oldQuarStore = args[0];

			string			currentAppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
				//
                // open debug log file
                //
                tw = File.CreateText(currentAppDir + "\\..\\DebugLogs\\QSSFiltersConvert.log");
            }
            catch 
            {
                tw = null;
            }

			debug("QSS Filters Conversion from MDB to Firebird");
			debug("Starting Conversion " + DateTime.Now.ToString());
	
			// Both helper classes share this writer, so it must be assigned before any read or
			// write call.
			FirebirdWriter.tw = tw;
			AccessReader.tw = tw;

			debug("currentAppDir - " + currentAppDir);

			// The new store is placed beside the application folder, under the parent directory,
			// not inside the application folder.
			DirectoryInfo	dir = Directory.GetParent(currentAppDir); 
			debug("QuarStore - QuarStoreFB");
			string newQuarStore = Path.Combine(dir.FullName, QuarStore);
			debug("newQuarStore - " + newQuarStore);
			debug("dir.FullName - " + dir.FullName);

			debug(oldQuarStore);
			debug(newQuarStore);
			
			//
			// filters
			//
			try
			{
				debug("Conversion of Filters...");
				string			quarFiltersMdb = Path.Combine(oldQuarStore, @"Filters\quarfilters.mdb");
				string			quarFiltersCon = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + quarFiltersMdb + ";User Id=admin;Password=;";
				ArrayList		filters = null;

				// If the filters database is missing, the failure shows up here. It skips all
				// filter work and is only logged.
				debug("Filters SchemaVersion : " + AccessReader.ReadFiltersSchema(quarFiltersCon));
				filters = AccessReader.ReadFilters(quarFiltersCon);
	
				//
				// create in Firebird
				//
				if (filters.Count > 0) // do we have filters?
				{
					debug("Filters To Firebird");

					string			firebirdDatabase = Path.Combine(newQuarStore, "Filters", "qss2filters.fdb");
					// ServerType=1 selects the embedded Firebird server, so the database file is
					// opened directly by path.
					string			firebirdCon = "Database=" + firebirdDatabase + ";User=SA;Password=PASSWORD_PLACEHOLDER;Dialect=3;ServerType=1;";

					FirebirdWriter.WriteFilters(firebirdCon, filters);
					debug("Filters To Firebird...OK");
				}

				debug("Conversion of Filters...OK");
			}
			catch (Exception e)
			{
				debug("Exception Filters Convert: " + e.Message);
			}
			//
			// tickets
			//
			try
			{
				debug("Conversion of Tickets...");
				string			ticketsMdb = Path.Combine(oldQuarStore, @"TicketMan\quartickman.mdb");

				// The tickets database is optional. When it is absent, the skip is logged rather
				// than treated as an error.
				if ( File.Exists(ticketsMdb) )
				{
					string			ticketsCon = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + ticketsMdb + ";User Id=admin;Password=;";
					ArrayList		tickets = null;

					tickets = AccessReader.ReadTickets(ticketsCon);

					//
					// create in Firebird
					//
					if (tickets.Count > 0) // do we have tickets?
					{
						debug("Tickets To Firebird");

						string			firebirdDatabase = Path.Combine(newQuarStore, "TicketMan", "qss2tickman.fdb");
						string			firebirdCon = "Database=" + firebirdDatabase + ";User=SA;Password=PASSWORD_PLACEHOLDER;Dialect=3;ServerType=1;";

						FirebirdWriter.WriteTickets(firebirdCon, tickets);
						debug("Tickets To Firebird...OK");
					}

					debug("Conversion of Tickets...OK");
				}
				else
				{
					debug("Conversion of Tickets SKIPPED .. Database not found");
				}
			}
			catch (Exception e)
			{
				debug("Exception Tickets Convert: " + e.Message);
			}

			debug("Convert Finished " + DateTime.Now.ToString());

            if (tw != null) tw.Close();
			// The exit code is always 0, even after logged failures. Callers cannot detect an
			// error from it.
			return (0);
		}

		private static void debug(string str)
		{
			if (tw != null)
				tw.WriteLine(str);
		}
	}
}
