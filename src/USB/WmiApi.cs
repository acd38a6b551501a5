/*
 * Reads processor details from WMI and filters them by a fixed vendor check. GetProcessorInfo runs
 * one Win32_Processor query and turns each row into a ProcessorInfo whose properties are all
 * strings. The filter then keeps either the processors that pass the check or those that fail it.
 * Any WMI failure is swallowed, so callers see a shorter or empty list rather than an exception.
 * The service start-up check relies on this list to decide whether to refuse to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using Evdevan.Utils;

namespace USB
{
    public class WmiApi
    {
        private static readonly String TAG = "WmiApi";

        /// <summary>
        /// Holds one Win32_Processor row as strings. Every property starts empty, and ToString
        /// joins them as Name:..., Manufacturer:... and so on.
        /// </summary>
        public class ProcessorInfo
        {
            public override String ToString()
            {
                StringBuilder oBuilder = new StringBuilder();
                oBuilder.Append("Name:" + Name);
                oBuilder.Append(", Manufacturer:" + Manufacturer);
                oBuilder.Append(", CurrentVoltage:" + CurrentVoltage);
                oBuilder.Append(", ExtClock:" + ExtClock);
                oBuilder.Append(", L2CacheSize:" + L2CacheSize);
                oBuilder.Append(", Version:" + Version);
                oBuilder.Append(", LoadPercentage:" + LoadPercentage);
                oBuilder.Append(", MaxClockSpeed:" + MaxClockSpeed);
                oBuilder.Append(", CurrentClockSpeed:" + CurrentClockSpeed);
                oBuilder.Append(", AddressWidth:" + AddressWidth);
                oBuilder.Append(", DataWidth:" + DataWidth);
                return oBuilder.ToString();
            }

            public string Name { get; set; } = string.Empty;

            public string Manufacturer { get; set; } = string.Empty;

            public string CurrentVoltage { get; set; } = string.Empty;

            public string ExtClock { get; set; } = string.Empty;

            public string L2CacheSize { get; set; } = string.Empty;

            public string Version { get; set; } = string.Empty;

            public string LoadPercentage { get; set; } = string.Empty;

            public string MaxClockSpeed { get; set; } = string.Empty;

            public string CurrentClockSpeed { get; set; } = string.Empty;

            public string AddressWidth { get; set; } = string.Empty;

            public string DataWidth { get; set; } = string.Empty;
        }

        /// <summary>
        /// bIntel picks which side of the vendor check to keep: false (the default) keeps
        /// processors that fail it, and true keeps those that pass. Rows with a null or empty Name
        /// are dropped in both modes, so an empty result can also mean the query found nothing
        /// usable.
        /// </summary>
        public static List<ProcessorInfo> FilterIntelProcessor(bool bIntel = false)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "FilterIntelProcessor enter|bIntel=" + bIntel.ToString());
            }
            List<ProcessorInfo> oRetinfos = new List<ProcessorInfo>();
            List<ProcessorInfo> infos = GetProcessorInfo();
            foreach (ProcessorInfo info in infos)
            {
                if (info == null || string.IsNullOrEmpty(info.Name))
                {
                    continue;
                }
                // Both parts must hold: the name must start with the brand prefix and the
                // manufacturer must contain the vendor text. A processor with only a name match
                // counts as failing.
                bool bIntelProcessor = info.Name.StartsWith("Intel(R)") && info.Manufacturer.Contains("GenuineIntel");
                if (bIntel == bIntelProcessor)
                {
                    oRetinfos.Add(info);
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "FilterIntelProcessor leave|oret=" + (oRetinfos == null ? null : oRetinfos.ToString()));
            }
            return oRetinfos;
        }

        //http://technet.microsoft.com/en-us/library/ee156606.aspx
        public static List<ProcessorInfo> GetProcessorInfo()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetProcessorInfo enter|");
            }
            List<ProcessorInfo> oRetinfos = new List<ProcessorInfo>();
            ManagementObjectSearcher oReader = null;
            try
            {
                // Rows are copied into the list as they are read, so a failure part way through
                // keeps the rows already added.
                oReader = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                foreach (ManagementObject cpuObject in oReader.Get())
                {
                    ProcessorInfo info = new ProcessorInfo();
                    // A property that is null reads as an empty string.
                    info.Name = Convert.ToString(cpuObject["Name"]);
                    info.Manufacturer = Convert.ToString(cpuObject["Manufacturer"]);
                    info.CurrentVoltage = Convert.ToString(cpuObject["CurrentVoltage"]);
                    info.ExtClock = Convert.ToString(cpuObject["ExtClock"]);
                    info.L2CacheSize = Convert.ToString(cpuObject["L2CacheSize"]);
                    info.Version = Convert.ToString(cpuObject["Version"]);
                    info.LoadPercentage = Convert.ToString(cpuObject["LoadPercentage"]);
                    info.MaxClockSpeed = Convert.ToString(cpuObject["MaxClockSpeed"]);
                    info.CurrentClockSpeed = Convert.ToString(cpuObject["CurrentClockSpeed"]);
                    info.AddressWidth = Convert.ToString(cpuObject["AddressWidth"]);
                    info.DataWidth = Convert.ToString(cpuObject["DataWidth"]);
                    oRetinfos.Add(info);
                }
                oReader.Dispose();
                oReader = null;
            }
            catch (Exception)
            {
            }
            // The searcher is non-null here only when the query threw, because the success path
            // disposes and nulls it.
            if (oReader != null)
            {
                try
                {
                    oReader.Dispose();
                }
                catch (Exception)
                {
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetProcessorInfo leave|oret=" + (oRetinfos == null ? null : oRetinfos.ToString()));
            }
            return oRetinfos;
        }
    }
}
