/*
 * Console entry point that makes sure three Firebird databases (items, filters and ticket manager)
 * exist under a root folder and brings their schema versions up to date. Main attaches to the
 * parent's console and hands the arguments to Work. Work parses the switches, picks the root
 * folder, creates the folders, and creates any missing database file from its resource script. It
 * then reads each stored version and runs the chain of upgrade scripts. When /debuglog redirects
 * Console.Out to a file, cleanUP flushes and closes that file and restores the saved writer. A
 * nonzero exit code means failure.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace QSSFBCreate
{
	class Program
	{
    [DllImport("Kernel32.dll")]
    static extern bool AttachConsole(uint dwProcessId);
    [DllImport("Kernel32.dll")]
    static extern bool AllocConsole();
    /// <summary>
    /// Casting -1 to uint gives 0xFFFFFFFF, the Win32 value that asks AttachConsole to use the
    /// parent process's console.
    /// </summary>
    private const uint ATTACH_PARENT_PROCESS =unchecked((uint)(-1));
    // **********

    private static bool ShowErrorBox = false;
    /// <summary>
    /// These folder names are relative and are joined to the chosen root in Work; on Windows
    /// DirMetaData is "QuarStoreFB\MetaData".
    /// </summary>
    private static string DirQuarStore = "QuarStoreFB";
    private static string DirMetaData = Path.Combine(DirQuarStore,"MetaData");
    private static string DirFilters  = Path.Combine(DirQuarStore,"Filters");
    private static string DirTickman  = Path.Combine(DirQuarStore,"TicketMan");
    private static string DirRawData  = Path.Combine(DirQuarStore,"RawData");
    private static TextWriter consoleOut;
    /// <summary>
    /// Used by /dbpath and /debuglog to tell whether the next argument is a value or another
    /// switch.
    /// </summary>
    private static string[] Switches = {"/hide","/dbpath","/defaultpath","/debuglog","/?"};

    [STAThread]
		static int Main(string[] args)
		{
      try
      {
        // AttachConsole reports failure by returning false rather than throwing, so AllocConsole
        // runs only if the call itself throws.
        AttachConsole(ATTACH_PARENT_PROCESS);
      }
      catch
      {
        try { AllocConsole(); } catch {}
      }

      // With no arguments the help text is printed and nothing is created; the exit code is 0.
      if (args == null || args.Length == 0)
      {
        Help();
        return 0;
      }

      int exitCode=0;

      try
      {
        exitCode=Work(args);
      }
      catch(Exception)
      {
        // Work returns 1 for failures it handles itself, so -5 marks an exception that escaped
        // Work.
        exitCode=-5;
      }
      if (exitCode !=0)
      {
        string msg = "Failed to create Quarantine Databases \r\n\t\t\t\t\tPlease run QSSFBCreate.exe manually to have a working Quarantine.";
        // ShowErrorBox is set only by the /debuglog switch.
        if (ShowErrorBox)
          System.Windows.Forms.MessageBox.Show(null,msg,"Error",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Error);
      }

      return exitCode;
		}

    private static int Work(string[] args)
    {
      int returnValue=0;
      Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
    
      string itemsDBFile = Path.Combine(DirMetaData,@"qss2items.fdb");
      string filterDBFile = Path.Combine(DirFilters,@"qss2filters.fdb");
      string tickmanDBFile = Path.Combine(DirTickman,@"qss2tickman.fdb");

      string rootPath = "";

      consoleOut = Console.Out;
      if (args.Length>0)
      {
        // A single argument that does not start with "/" is taken as the root path. Otherwise
        // every argument is matched, lower-cased, against the switches, and any argument that
        // matches none, including the values that follow switches, falls through silently.
        if (args.Length==1 && !args[0].StartsWith("/"))
        rootPath=args[0];
      else
      {
        for (int i=0;i<args.Length;i++)
        {
          string arg = args[i].ToLower(System.Globalization.CultureInfo.InvariantCulture);
          switch (arg)
          {
            case "/hide":
              break;
            case "/dbpath":
              // The value is read from the original argument, so its case is kept; "/dbpath /hide"
              // or a trailing "/dbpath" exits with 1 before any database work is done.
              if (args.Length>(i+1) && Array.IndexOf(Switches,args[i+1].ToLower(System.Globalization.CultureInfo.InvariantCulture))<0)
                rootPath=args[i+1];
              else
              {
                Console.WriteLine(@"""Error: Must Specify DB Path""");
                return 1;
              }
              break;
            // Arguments are handled left to right, so /defaultpath after /dbpath cancels the path,
            // and a /dbpath after it sets the path again.
            case "/defaultpath":
              rootPath="";
              break;
            case "/debuglog":
              ShowErrorBox = true;
              string logname="";
              // A value ending in ".log" is used as the file name, and any other value is treated
              // as a folder: "/debuglog C:\Temp" writes C:\Temp\QSSFBCreate.log. Without a value
              // the log goes in the executable's folder.
              if (args.Length>(i+1) && Array.IndexOf(Switches,args[i+1].ToLower(System.Globalization.CultureInfo.InvariantCulture))<0)
                logname=args[i+1];
              else
              {
                logname = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
              }
              if (!logname.EndsWith(".log"))
                logname = Path.Combine(logname,"QSSFBCreate.log");
              try
              {
                // If the log file cannot be created, output stays on the console.
                Console.SetOut(File.CreateText(logname));
              }
              catch{}
              break;
            // Switches earlier on the line have already taken effect here, such as a log
            // redirection, which cleanUP then closes.
            case "/?":
              Help();
              cleanUP();
              return 0;
          }
          }
        }
      }

        // The title is printed after parsing so that it goes to the log file when /debuglog
        // redirected output.
        Title();

        // The default root is the parent of the executable's folder: for an executable in
        // C:\App\Bin, the last separator cuts the path back to C:\App.
        if (rootPath=="")
        {
          string fullpath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          int pos = fullpath.LastIndexOf(Path.DirectorySeparatorChar);
          rootPath=fullpath.Remove(pos,fullpath.Length-pos);
        }

        itemsDBFile = Path.Combine(rootPath,itemsDBFile);
        filterDBFile = Path.Combine(rootPath,filterDBFile);
        tickmanDBFile = Path.Combine(rootPath,tickmanDBFile);

        // Folder failures are only printed; a folder that is still missing shows up later as a
        // database creation error.
        CreateDir(Path.Combine(rootPath,DirMetaData));
        CreateDir(Path.Combine(rootPath,DirFilters));
        CreateDir(Path.Combine(rootPath,DirTickman));
        CreateDir(Path.Combine(rootPath,DirRawData));


        try
        {
          // Each database is created only when its file is missing. Each one has its own try, so a
          // failure sets the result to 1 without skipping the others.
          if (!File.Exists(itemsDBFile))
          {
            Console.WriteLine("1. Creating Items Database...");
            Console.WriteLine("      '{0}'",itemsDBFile);
            FBCreate.CreateDatabase(itemsDBFile,"qss2ItemsFirebird2.sql");
            Console.WriteLine(" - Items DataBase Created");
            Console.WriteLine();
          }
          else
          {
            Console.WriteLine("Items DataBase Found");
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("Items DB Exception : "+ex);
          returnValue=1;
        }
				
        try
        {
          if (!File.Exists(filterDBFile))
          {
            Console.WriteLine("2. Creating Filters Database...");
            Console.WriteLine("      '{0}'",filterDBFile);
            FBCreate.CreateDatabase(filterDBFile,"qss2FilterFirebird2.sql");
            Console.WriteLine(" - Filters DataBase Created");
            Console.WriteLine();
          }
          else
          {
            Console.WriteLine("Filters DataBase Found");
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("Filters DB Exception : "+ex);
          returnValue=1;
        }
				
        try
        {
          if (!File.Exists(tickmanDBFile))
          {
            Console.WriteLine("3. Creating Ticket Manager Database...");
            Console.WriteLine("      '{0}'",tickmanDBFile);
            FBCreate.CreateDatabase(tickmanDBFile,"qss2TickmanFirebird2.sql");
            Console.WriteLine(" - Ticket Manager DataBase Created");
            Console.WriteLine();
          }
          else
          {
            Console.WriteLine("Ticket Manager DataBase Found");
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("TicketMan DB Exception : "+ex);
          returnValue=1;
        }

        try
        {
          Console.WriteLine("Checking DataBase Versions");
          int ItemsDBVersion = FBCreate.CheckDBVersion(itemsDBFile, "QUARITEMSTOREINFO", 9);
          Console.WriteLine("ItemsDBVersion - " + ItemsDBVersion);
          // Versions 8 to 12 run, in order, every script from the stored version up to 13; 10, for
          // instance, runs 10to11, 11to12 and 12to13. Any other value, including -1 from a failed
          // read, prints nothing and runs no upgrade.
          if (ItemsDBVersion == 13)
          {
            Console.WriteLine("Items Database OK");
          }
          else
          {
            if (ItemsDBVersion == 8)
            {
              Console.WriteLine("Items Database Needs Upgrade");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_8to9.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_9to10.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_10to11.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_11to12.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_12to13.sql");
              Console.WriteLine("Items Database Upgrade...OK. Version - " + 13);
            }
            else if (ItemsDBVersion == 9)
            {
              Console.WriteLine("Items Database Needs Upgrade");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_9to10.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_10to11.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_11to12.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_12to13.sql");
              Console.WriteLine("Items Database Upgrade...OK. Version - " + 13);
            }
            else if (ItemsDBVersion == 10)
            {
              Console.WriteLine("Items Database Needs Upgrade");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_10to11.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_11to12.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_12to13.sql");
              Console.WriteLine("Items Database Upgrade...OK. Version - " + 13);
            }
            else if (ItemsDBVersion == 11)
            {
              Console.WriteLine("Items Database Needs Upgrade");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_11to12.sql");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_12to13.sql");
              Console.WriteLine("Items Database Upgrade...OK");
            }
            else if (ItemsDBVersion == 12)
            {
              Console.WriteLine("Items Database Needs Upgrade");
              FBCreate.UpgradeDatabase(itemsDBFile, "qss2ItemsFirebird2_12to13.sql");
              Console.WriteLine("Items Database Upgrade...OK. Version - " + 13);
            }
          }
          int FilterDBVersion = FBCreate.CheckDBVersion(filterDBFile, "QUARFILTERSTOREINFO", 5);
          if (FilterDBVersion == 5)
          {
            Console.WriteLine("Filters Database OK");
          }
          else
          {
            // Only version 4 has an upgrade script; any other value apart from 5 prints nothing.
            if (FilterDBVersion == 4)
            {
              Console.WriteLine("Filter Database Needs Upgrade");
              FBCreate.UpgradeDatabase(filterDBFile, "qss2FilterFirebird2_4to5.sql");
              Console.WriteLine("Filter Database Upgrade...OK");
            }
          }
          // ALWAYS REMEMBER TO UPDATE THIS WHEN UPDATING TICKETMANSTOREDB!
          if (FBCreate.CheckDBVersion(tickmanDBFile, "QUARTICKETSTOREINFO", 1) == 1)
          {
            Console.WriteLine("Ticket Manager Database OK");
          }
        }
        catch (Exception ex)
        {
          // A failed upgrade stops the remaining checks and makes the exit code 1.
          Console.WriteLine("\"Error Checking Schema\" "+ex);
          returnValue=1;
        }

         // Runs after all database work, whether or not that work succeeded.
         FBCreate.ClearPools();
        Console.WriteLine("Finished");
        // Restores the console writer before returning, closing the log file if one was opened.
        cleanUP();
        return returnValue;
    }
    private static void Title()
    {
      Console.WriteLine();
      Console.WriteLine("           LANDETRO MailEssentials             ");
      Console.WriteLine("QSSv2 Firebird Database Creation Utility");
      Console.WriteLine("========================================");
    }
    private static void Help()
    {
      Title();
      Console.WriteLine();
      Console.WriteLine("USAGE:");
      Console.WriteLine("\t [ [path to QuarStoreFB] | [/dbpath path] | [/defaultpath] ] [/debugfile path] [/?]");
      Console.WriteLine();
      Console.WriteLine("where");
      Console.WriteLine("\t /? - Shows this help");
      Console.WriteLine("\t /dbpath [path] - Path to QuarStoreFB path");
      Console.WriteLine("\t /debuglog [path] - Path/Filename to debuglog");
      Console.WriteLine("\t /defaultpath - Will determine default QuarStoreFB path automatically");
      Console.WriteLine();
      Console.WriteLine("Please make sure that the databases are not in use, by ensuring that LANDETRO MailEssentials Attendant Service is stopped to use this utility.");
    }

    /// <summary>
    /// Creates the folder only if it is missing; errors are printed rather than thrown, so Work
    /// goes on to the next folder.
    /// </summary>
    private static void CreateDir(string path)
    {
      try
      {
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);
      }
      catch(Exception ex)
      {
        Console.WriteLine("Failed to Create Directory {0} {1}",path,ex);
      }
    }
    /// <summary>
    /// Flushes the current writer and closes it only when it is not the console writer saved by
    /// Work, which means it is the /debuglog file.
    /// </summary>
    private static void cleanUP()
    {
      try
      {
        Console.WriteLine();
        Console.Out.Flush();
        if (consoleOut != System.Console.Out)
          Console.Out.Close();
      }
      catch{}
      // This runs outside the try, so the saved writer comes back even if flushing or closing
      // throws.
      Console.SetOut(consoleOut);
    }
	}
}
