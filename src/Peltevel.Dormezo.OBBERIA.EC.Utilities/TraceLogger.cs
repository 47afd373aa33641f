using System;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Peltevel.Dormezo.OBBERIA.EC.Utilities
{
    /// <summary>
    /// Logging helper class
    /// </summary>
    public sealed class TraceLogger
    {        
        #region Private constants

        private const string LogCategoryName = "LogTrace";

        #endregion

        #region Private objects

        private static LogMessageHandler OnLogMessageHandler = null;

        #endregion

        #region Public events

        /// <summary>
        /// Log event handler - This event will get fired whenever there is any log statement
        /// </summary>
        public static event LogMessageHandler OnLogMessage
        {
            // The add and remove accessors lock on the type, so concurrent subscribers do not lose
            // each other's handlers.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { OnLogMessageHandler += value; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { OnLogMessageHandler -= value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The private constructor leaves only static members.
        /// </summary>
        private TraceLogger() { }

        #endregion

        #region Methods

        /// <summary>
        /// Log Helper/Wrapper method used to display log statement on console, send log statements to observers and write in a log file
        /// </summary>
        /// <param name="message">MEssage to log</param>
        /// <param name="traceEventType">Indicates type of log statement (Info, Error, etc.)</param>
        /// <param name="type">Indicates log message type. Categorisation allows to read log in readable format.</param>
        public static void Log(string message, TraceEventType traceEventType, LogType type)
        {
            // Every failure is swallowed, including console, Logging Application Block and
            // listener dispatch failures, so logging never throws into the caller.
            try
            {
                // The console colour is process-wide and is never reset, so output written
                // afterwards keeps the last colour set here.
                if (traceEventType == TraceEventType.Error)
                    Console.ForegroundColor = ConsoleColor.Red;
                else if (traceEventType == TraceEventType.Information)
                    Console.ForegroundColor = ConsoleColor.White;
                else
                    Console.ForegroundColor = ConsoleColor.Green;

                // The header shows the time, severity and category, for example "…: Error -
                // SocketRead", followed by the message and a blank line.
                Console.WriteLine(DateTime.Now.ToString() + ": " + (traceEventType).ToString() + " - " + type.ToString());
                Console.WriteLine(message);
                Console.WriteLine();

                // The priority is -1 and the event id is 0. The LogType name is passed as the
                // entry title.
                Logger.Write(message, LogCategoryName, -1, 0, traceEventType, type.ToString());

                if (OnLogMessageHandler != null)
                {
                    // Copying the multicast delegate gives a snapshot, so listeners added or
                    // removed afterwards do not affect this dispatch.
                    LogMessageHandler handler = new LogMessageHandler(OnLogMessageHandler);
                    // Listeners run on a pool thread, so they may see messages out of order and
                    // must marshal to the GUI thread themselves.
                    AsyncHelper.FireAndForget(handler, new object[] { message });
                }
            }
            catch {  }
        }
        #endregion
    }
}
