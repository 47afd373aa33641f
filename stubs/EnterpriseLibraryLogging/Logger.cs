// Stand-in for Microsoft.Practices.EnterpriseLibrary.Logging (the Logging Application Block), which
// no package registry here serves. It has the one call TraceLogger makes, and writes each entry to
// a log file beside the program: <program>.log.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        private static readonly object _LockObject = new object();

        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity, string title)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + ".log");
            string entry = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} [{3}] priority {4} event {5}: {6}{7}",
                DateTime.Now, severity, category, title, priority, eventId, message, Environment.NewLine);
            lock (_LockObject)
            {
                File.AppendAllText(file, entry);
            }
        }
    }
}
