/*
 * Finds PnP devices with vendor and product IDs through WMI and watches for PnP devices being
 * added or removed. GetPNPDeviceList builds a WQL LIKE pattern from optional vendor and product
 * IDs and a class GUID. It then keeps only entities whose PNPDeviceID contains a VID_xxxx&PID_xxxx
 * pair and parses both IDs from that pair. AddUSBEventWatcher starts up to two watchers on
 * Win32_PnPEntity creation and deletion events, and the instance holds them until
 * RemoveUSBEventWatcher stops and disposes them.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace USB
{
    public class WmiUsb
    {
        private ManagementEventWatcher m_oPluginWatcher = null;
        private ManagementEventWatcher m_oPlugoutWatcher = null;

        /// <summary>
        /// Zero IDs and an empty GUID act as wildcards. Failures are swallowed, so it returns the
        /// entries gathered before any WMI error.
        /// </summary>
        public static List<PnPEntityInfo> GetPNPDeviceList(ushort vendorID = 0, ushort productID = 0, Guid classGuid = default)
        {
            List<PnPEntityInfo> pnpeis = new List<PnPEntityInfo>();
            // In WQL LIKE, [_] matches a literal underscore and each bare _ matches one character,
            // so this pattern matches any ID containing VID_????&PID_????. For example, vendorID
            // 0x1234 with productID 0 gives '%VID[_]1234&PID[_]____%'.
            string vPatten = "'%VID[_]____&PID[_]____%'";
            if (vendorID == 0)
            {
                if (productID != 0)
                {
                    vPatten = "'%VID[_]____&PID[_]" + productID.ToString("X4") + "%'";
                }
            }
            else
            {
                if (productID == 0)
                {
                    vPatten = "'%VID[_]" + vendorID.ToString("X4") + "&PID[_]____%'";
                }
                else
                {
                    vPatten = "'%VID[_]" + vendorID.ToString("X4") + "&PID[_]" + productID.ToString("X4") + "%'";
                }
            }

            string wherecause = string.Empty;
            if (classGuid == Guid.Empty)
            {
                wherecause = "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE" + vPatten;
            }
            else
            {
                // ToString("B") writes the GUID in braces, as
                // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}, for comparison against ClassGuid.
                wherecause = "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE" + vPatten + " AND ClassGuid='" + classGuid.ToString("B") + "'";
            }

            ManagementObjectCollection queryCol_ = null;
            try
            {
                queryCol_ = new ManagementObjectSearcher(wherecause).Get();
                foreach (ManagementObject mo in queryCol_)
                {
                    string pnpdeviceid = mo["PNPDeviceID"] as string;
                    if (string.IsNullOrEmpty(pnpdeviceid))
                    {
                        // Each row is disposed once handled, skipped rows included.
                        mo.Dispose();
                        continue;
                    }
                    // For example, PNPDeviceID USB\VID_1234&PID_ABCD\5&1 matches
                    // VID_1234&PID_ABCD. Because VID_xxxx&PID_ is 13 characters, Substring(4,4)
                    // gives 1234 = 4660 and Substring(13,4) gives ABCD = 43981.
                    Match vpResult = Regex.Match(pnpdeviceid, @"VID_[0-9|A-F]{4}&PID_[0-9|A-F]{4}");
                    if (vpResult.Success)
                    {
                        PnPEntityInfo pnpei = new PnPEntityInfo
                        {
                            PNPDeviceID = pnpdeviceid,
                            DeviceDescription = mo["Name"] as string,
                            Service = mo["Service"] as string,
                            Status = mo["Status"] as string,
                            VendorID = Convert.ToUInt32(vpResult.Value.Substring(4, 4), 16),
                            ProductID = Convert.ToUInt32(vpResult.Value.Substring(13, 4), 16)
                        };
                        object oClsGuid = mo["ClassGuid"];
                        if (oClsGuid != null)
                        {
                            // A ClassGuid string that Guid cannot parse throws into the outer
                            // catch, which ends the scan with the entries found so far.
                            pnpei.ClassGuid = new Guid(oClsGuid as String);
                        }
                        else
                        {
                            pnpei.ClassGuid = Guid.Empty;
                        }
                        pnpeis.Add(pnpei);
                    }
                    mo.Dispose();
                }
                queryCol_.Dispose();
                queryCol_ = null;
            }
            catch (Exception)
            {
                //try every time, don't record error log
            }

            if (queryCol_ != null)
            {
                try
                {
                    queryCol_.Dispose();
                }
                catch (Exception)
                {
                }
            }

            GC.Collect();

            return pnpeis;
        }

        /// <summary>
        /// Returns true only when every requested watcher started, and a null handler skips its
        /// watcher. On failure both watchers are removed, including one that had already started.
        /// withinInterval becomes the WQL WITHIN polling period, which the service sets to three
        /// seconds.
        /// </summary>
        public bool AddUSBEventWatcher(EventArrivedEventHandler pluginHandler, EventArrivedEventHandler plugoutHandler, TimeSpan withinInterval)
        {
            bool bret = false;
            try
            {
                if (pluginHandler != null)
                {
                    WqlEventQuery pluginQuery = new WqlEventQuery("__InstanceCreationEvent", withinInterval, "TargetInstance isa 'Win32_PnPEntity'");
                    m_oPluginWatcher = new ManagementEventWatcher(pluginQuery);
                    m_oPluginWatcher.EventArrived += pluginHandler;
                    m_oPluginWatcher.Start();
                }
                if (plugoutHandler != null)
                {
                    WqlEventQuery plugoutQuery = new WqlEventQuery("__InstanceDeletionEvent", withinInterval, "TargetInstance isa 'Win32_PnPEntity'");
                    m_oPlugoutWatcher = new ManagementEventWatcher(plugoutQuery);
                    m_oPlugoutWatcher.EventArrived += plugoutHandler;
                    m_oPlugoutWatcher.Start();
                }
                bret = true;
            }
            catch (Exception)
            {
                RemoveUSBEventWatcher();
            }
            return bret;
        }

        /// <summary>
        /// Nulls both fields whether or not they were set, so a second call does nothing.
        /// </summary>
        public void RemoveUSBEventWatcher()
        {
            if (m_oPluginWatcher != null)
            {
                m_oPluginWatcher.Stop();
                m_oPluginWatcher.Dispose();
            }
            m_oPluginWatcher = null;

            if (m_oPlugoutWatcher != null)
            {
                m_oPlugoutWatcher.Stop();
                m_oPlugoutWatcher.Dispose();
            }
            m_oPlugoutWatcher = null;
        }
    }
}
