/*
 * Fills a UsbStatus with the ClassGUID, ContainerID, Driver and LocationInformation values stored
 * under a device's key in the registry Enum tree. It returns that same object, or null when the
 * key cannot be read.
 */
using System;
using Microsoft.Win32;
using WcfService;

using Evdevan.Utils;

namespace REG
{
    public class RegUtils
    {
        private static readonly String TAG = "RegUtils";

        private static readonly String CurrentControlSetEnumPath = "SYSTEM\\CurrentControlSet\\Enum\\";

        /// <summary>
        /// Returns the passed-in status rather than a copy. When it returns null, any fields set
        /// before the failure still stay changed on status.
        /// </summary>
        public static UsbStatus GetUsbDefInfo(String deviceID, UsbStatus status)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetUsbDefInfo enter|deviceID=" + deviceID + ", status=" + (status == null? null : status.ToString()));
            }
            UsbStatus oRetinfo = null;
            RegistryKey regkey = null;
            try
            {
                // The key is opened read-only. For example, deviceID USB\VID_1234&PID_ABCD\5&1
                // maps to HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_1234&PID_ABCD\5&1. A missing
                // key yields null, so the first GetValue throws into the catch.
                regkey = Registry.LocalMachine.OpenSubKey(CurrentControlSetEnumPath + deviceID, false);

                string keyName = string.Empty;
                object oKeyValue = null;

                keyName = "ClassGUID";
                // Values that are absent or not REG_SZ are skipped, leaving the field with
                // whatever status already held.
                if ((oKeyValue = regkey.GetValue(keyName)) != null && regkey.GetValueKind(keyName) == RegistryValueKind.String)
                {
                    status.ClassGUID = oKeyValue.ToString();
                }

                keyName = "ContainerID";
                if ((oKeyValue = regkey.GetValue(keyName)) != null && regkey.GetValueKind(keyName) == RegistryValueKind.String)
                {
                    status.ContainerID = oKeyValue.ToString();
                }

                keyName = "Driver";
                if ((oKeyValue = regkey.GetValue(keyName)) != null && regkey.GetValueKind(keyName) == RegistryValueKind.String)
                {
                    status.Driver = oKeyValue.ToString();
                }

                keyName = "LocationInformation";
                if ((oKeyValue = regkey.GetValue(keyName)) != null && regkey.GetValueKind(keyName) == RegistryValueKind.String)
                {
                    status.LocationInformation = oKeyValue.ToString();
                }
                regkey.Close();
                regkey.Dispose();
                regkey = null;

                oRetinfo = status;
            }
            catch (Exception)
            {
            }
            // The key is still set here only when reading failed after opening, because the
            // success path nulls regkey.
            if (regkey != null)
            {
                try
                {
                    regkey.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    regkey.Dispose();
                }
                catch (Exception)
                {
                }
                regkey = null;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetUsbDefInfo leave|oret=" + (oRetinfo == null ? null : oRetinfo.ToString()));
            }
            return oRetinfo;
        }
    }
}
