/*
 * Writes timestamped, tagged lines to up to two text files: a debug file and a log file. Each file
 * is switched on by a boolean and given a path in the application's config settings. Init must run
 * first; until then both flags are false and both paths empty, so every call writes nothing. Dbg
 * reaches only the debug file, and Log reaches the log file plus the debug file when debugging is
 * on. Err has no level check of its own but writes to each file whose flag and path are set. Every
 * write goes through AppendTextToFile, which serializes writers on one shared lock and drops the
 * line on any I/O failure.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using System.IO;
using System.Security.AccessControl;

namespace Evdevan.Utils
{
    class Logger
    {
        /// <summary>
        /// Public and writable, so other code can toggle it after Init. A path is only loaded if
        /// the flag is already on during Init.
        /// </summary>
        public static bool DBG = false;

        public static bool LOG = false;

        private static readonly Object m_oLock = new Object();

        /// <summary>
        /// Empty means debug lines go nowhere even with DBG on. Uninit resets it to empty without
        /// clearing DBG.
        /// </summary>
        private static String m_oDebugOutputFile = string.Empty;

        private static String m_oLogOutputFile = string.Empty;

        private delegate void InvokeCallback(string msg);

        public static void Init(Label outputWin)
        {
            try
            {
                // A missing key gives null, which converts to false. Text other than true or
                // false, in any letter case, throws and leaves the flag as it was.
                DBG = Convert.ToBoolean(ConfigurationManager.AppSettings["debug.enable"]);
            }
            catch (Exception)
            {
            }
            if (DBG)
            {
                try
                {
                    m_oDebugOutputFile = ToFullPath(ConfigurationManager.AppSettings["debug.output"]);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                LOG = Convert.ToBoolean(ConfigurationManager.AppSettings["log.enable"]);
            }
            catch (Exception)
            {
            }
            if (LOG)
            {
                try
                {
                    m_oLogOutputFile = ToFullPath(ConfigurationManager.AppSettings["log.output"]);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void Uninit()
        {
            m_oDebugOutputFile = string.Empty;
            m_oLogOutputFile = string.Empty;
        }

        public static void Dbg(String tag, String str)
        {
            if (!DBG)
            {
                return;
            }

            DateTime time = DateTime.Now;
            // This is the culture-formatted date and time plus milliseconds padded to three
            // digits, so 7 ms gives a suffix of .007 and the line reads Time:<date
            // time>.007|DBG|Tag.message.
            String strTime = time.ToString() + "." + (time.Millisecond % 1000).ToString("D03");
            String buffer = "Time:" + strTime + "|DBG|" + tag + "." + str;

            if (!string.IsNullOrEmpty(m_oDebugOutputFile))
            {
                AppendTextToFile(m_oDebugOutputFile, buffer);
            }
        }

        public static void Log(String tag, String str)
        {
            if (!LOG)
            {
                return;
            }
            DateTime time = DateTime.Now;
            String strTime = time.ToString() + "." + (time.Millisecond % 1000).ToString("D03");
            String buffer = "Time:" + strTime + "|LOG|" + tag + "." + str;

            // When debugging is on, log lines are also written into the debug file, so that file
            // interleaves both levels in call order.
            if (DBG && !string.IsNullOrEmpty(m_oDebugOutputFile))
            {
                AppendTextToFile(m_oDebugOutputFile, buffer);
            }

            if (!string.IsNullOrEmpty(m_oLogOutputFile))
            {
                AppendTextToFile(m_oLogOutputFile, buffer);
            }
        }

        public static void Err(String tag, String str)
        {
            DateTime time = DateTime.Now;
            String strTime = time.ToString() + "." + (time.Millisecond % 1000).ToString("D03");
            String buffer = "Time:" + strTime + "|ERR|" + tag + "." + str;

            if (DBG && !string.IsNullOrEmpty(m_oDebugOutputFile))
            {
                AppendTextToFile(m_oDebugOutputFile, buffer);
            }

            if (LOG && !string.IsNullOrEmpty(m_oLogOutputFile))
            {
                AppendTextToFile(m_oLogOutputFile, buffer);
            }
        }

        /// <summary>
        /// FileMode.Append creates the file if it is absent and writes at its end. Any other
        /// failure, such as a missing folder or a file held open elsewhere, is swallowed and the
        /// line is lost.
        /// </summary>
        private static void AppendTextToFile(String outputFile, String outstr)
        {
            if (string.IsNullOrEmpty(outputFile))
            {
                return;
            }

            // Threads log at once; the file opens for one writer at a time.
            System.Threading.Monitor.Enter(m_oLock);
            FileStream stream = null;
            StreamWriter writer = null;
            try
            {
                stream = new FileStream(outputFile, FileMode.Append);
                try
                {
                    // This re-applies the access rules read from the file itself onto the open
                    // stream. Platforms without access control are ignored as well.
                    stream.SetAccessControl(new FileSecurity(outputFile, AccessControlSections.Access));
                }
                catch (PlatformNotSupportedException)
                {
                }
                // An append stream has no right to change access rules; the line is written anyway.
                catch (UnauthorizedAccessException)
                {
                }
                writer = new StreamWriter(stream);
                writer.WriteLine(outstr);
                writer.Close();
                writer.Dispose();
                writer = null;
                stream.Close();
                stream.Dispose();
                stream = null;
            }
            catch (Exception)
            { }
            // The writer and stream are nulled only after a clean close, so these blocks run only
            // when the try failed part way, and they close whatever had been opened.
            if (writer != null)
            {
                try
                {
                    writer.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    writer.Dispose();
                }
                catch (Exception)
                {
                }
            }
            if (stream != null)
            {
                try
                {
                    stream.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    stream.Dispose();
                }
                catch (Exception)
                {
                }
            }
            System.Threading.Monitor.Exit(m_oLock);
        }

        private static String ToFullPath(String filePath)
        {
            String fileFullPath = string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                fileFullPath = string.Empty;
            }
            else
            {
                // A path containing a drive separator, such as D:\logs\a.txt, is kept as is;
                // anything else, e.g. logs\a.txt, becomes <StartupPath>\logs\a.txt. Null or empty
                // input stays empty, which disables that output.
                fileFullPath = (filePath.Contains(":\\") ? string.Empty : Application.StartupPath + "\\") + filePath;
            }

            return fileFullPath;
        }
    }
}
