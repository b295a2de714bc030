using System;
using System.Diagnostics;
using System.IO;

namespace MEC
{
    /// <summary>Sends the program's Trace output to &lt;program&gt;.log beside the program.</summary>
    public class Logger
    {
        static bool initialized = false;

        public static void Initialize()
        {
            lock (typeof(Logger))
            {
                if (initialized) { return; }
                string exe = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
                Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe + ".log")));
                Trace.AutoFlush = true;
                initialized = true;
            }
        }
    }
}
