/*
 * Writes tagged messages to the Windows event log through a single static EventLog. Init must run
 * first, since Info, Warn and Error all go through Write, which does nothing while no log is set.
 */
using System.Diagnostics;

namespace Evdevan.Utils
{
    public class WinAppLogger
    {
        private static EventLog m_oEventLog;

        public static void Init(string sourceName)
        {
            if (!EventLog.SourceExists(sourceName))
            {
                // An empty log name makes the new source register under the default Application
                // log.
                EventLog.CreateEventSource(sourceName, string.Empty);
            }
            m_oEventLog = new EventLog(string.Empty) { Source = sourceName };
        }

        public static void Info(string tag, string str)
        {
            Write(tag, str, EventLogEntryType.Information);
        }

        public static void Warn(string tag, string str)
        {
            Write(tag, str, EventLogEntryType.Warning);
        }

        public static void Error(string tag, string str)
        {
            Write(tag, str, EventLogEntryType.Error);
        }

        private static void Write(string tag, string str, EventLogEntryType type)
        {
            string msg = tag + ":\n" + str;
            // Messages written before Init are dropped without error. Each entry is the tag, a
            // colon and a newline, then the text.
            if (m_oEventLog != null)
            {
                m_oEventLog.WriteEntry(msg, type);
            }
        }
    }
}
