/*
 * Static front end over System.Diagnostics.Trace. Each level method checks a shared TraceSwitch
 * and formats the message with String.Format. TraceLine then prefixes the level, process name,
 * managed thread id and a local timestamp, and writes one line to every registered listener. Info,
 * Error, Warn and Verbose carry Conditional("TRACE"), so calls to them vanish from builds without
 * TRACE. Fatal has no such attribute and can also write to the Windows event log. Error and Fatal
 * flush after writing.
 */
#region

using System;
using System.Diagnostics;
using System.Threading;

#endregion

namespace Safebrowsing
{
    public static class Logger
    {
        /// <summary>
        /// Read once, when the class is first initialized.
        /// </summary>
        private static readonly String PROCESS_NAME = Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// The default value "1" is TraceLevel.Error, so only errors pass until configuration or
        /// the Level setter raises it.
        /// </summary>
        private static readonly TraceSwitch TRACE_SWITCH = new TraceSwitch("TraceLevelSwitch", null, "1");

        public static TraceLevel Level
        {
            get
            {
                return TRACE_SWITCH.Level;
            }
            set
            {
                TRACE_SWITCH.Level = value;
            }
        }

        /// <summary>
        /// Event log source that Fatal writes to; null or empty leaves the event log alone.
        /// </summary>
        public static string EventLogSourceName { get; set; }

        public static void AddFileListener(string fileName)
        {
            // Adds to the process-wide Trace.Listeners collection. TextWriterTraceListener writes
            // to the named file.
            Trace.Listeners.Add(new TextWriterTraceListener(fileName));
        }

        public static void ClearListeners()
        {
            // The removed listeners are closed, so their files are released.
            foreach (TraceListener listener in Trace.Listeners) listener.Close();
            // Clearing also removes the default listener, so nothing is written until a new
            // listener is added.
            Trace.Listeners.Clear();
        }

        [Conditional("TRACE")]
        public static void Info(String message, params object[] args)
        {
            if (TRACE_SWITCH.TraceInfo)
            {
                TraceLine(TraceLevel.Info, string.Format(message, args));
            }
        }

        [Conditional("TRACE")]
        public static void Error(String message, params object[] args)
        {
            if (TRACE_SWITCH.TraceError)
            {
                TraceLine(TraceLevel.Error, string.Format(message, args));
                Flush();
            }
        }

        /// <summary>
        /// Logs and flushes like Error, and also writes the message as an error entry to the
        /// Windows event log under EventLogSourceName when that is set.
        /// </summary>
        public static void Fatal(String message, params object[] args)
        {
            // The text is formatted before the level check, so the event log entry gets the
            // message even when the switch filters errors out.
            string text = string.Format(message, args);
            if (TRACE_SWITCH.TraceError)
            {
                TraceLine(TraceLevel.Error, text);
                Flush();
            }
            if (!string.IsNullOrEmpty(EventLogSourceName))
            {
                EventLog.WriteEntry(EventLogSourceName, text, EventLogEntryType.Error);
            }
        }

        [Conditional("TRACE")]
        public static void Warn(String message, params object[] args)
        {
            if (TRACE_SWITCH.TraceWarning)
            {
                TraceLine(TraceLevel.Warning, string.Format(message, args));
            }
        }

        [Conditional("TRACE")]
        public static void Verbose(String message, params object[] args)
        {
            if (TRACE_SWITCH.TraceVerbose)
            {
                TraceLine(TraceLevel.Verbose, string.Format(message, args));
            }
        }

        public static void Flush()
        {
            Trace.Flush();
        }

        private static void TraceLine(TraceLevel level, string message)
        {
            // Produces comma-separated fields: upper-case level, process name, thread id, a
            // timestamp with day.month.year and milliseconds, then the message. The hour has no
            // leading zero.
            string resultString = string.Format("{0}, {1}, {2}, {3}, {4}",
                                                level.ToString().ToUpperInvariant(),
                                                PROCESS_NAME,
                                                Thread.CurrentThread.ManagedThreadId,
                                                DateTime.Now.ToString("dd.MM.yyyy H:mm:ss.fff"),
                                                message);
            Trace.WriteLine(resultString);
        }
    }
}
