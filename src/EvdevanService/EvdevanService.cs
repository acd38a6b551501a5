/*
 * Runs a process-wide singleton service that loads a board configuration and uses it to drive
 * MCU-controlled USB port power and LEDs, reset USB devices, report a USB device tree, and report
 * status from the AmtSolAgent. Hardware commands go from a configuration lookup, under
 * m_oDataLock, to DoCommand, which talks to the MCU over a serial port or IIC ioctls;
 * GetCommandResult then turns the MCU status word into an app error code. USB status comes from
 * RefreshUsbStatus, which merges the WMI PnP list, the DeviceManager tree, registry details and
 * the configured port mappings. Clients attach and register callbacks, and DoDeviceEvent pushes a
 * fresh tree to them on separate threads. Init must run before any configuration lookup can
 * succeed, and Uninit closes the agents and drops the configuration.
 */
using Evdevan.Utils;
using Hardware;
using REG;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using USB;
using WcfService;

#pragma warning disable CS0162

namespace EvdevanService
{
    /// <summary>
    /// Static state (configuration, data lock, serial port cache, PnP snapshot, singleton) sits
    /// beside per-instance state (callback list, client counters). Instance methods use lock(this)
    /// to serialize hardware commands and to guard the callback list and counters. m_oDataLock
    /// guards configuration lookups, the PnP snapshot and the USB tree build. Where a method holds
    /// both locks, lock(this) is taken first and m_oDataLock inside it. m_oCfg is set by Init and
    /// BoardConfiguration and cleared by Uninit.
    /// </summary>
    public class EvdevanService
    {
        /// <summary>
        /// The constructor is private, so only GetInstance creates the object, and it records
        /// itself as the singleton.
        /// </summary>
        private EvdevanService()
        {
            m_oInstance = this;
        }

        /// <summary>
        /// Creates the instance lazily under m_oDataLock, so concurrent first callers get one
        /// object, and every later call returns that same object. It loads no configuration; the
        /// static Init does that separately.
        /// </summary>
        public static EvdevanService GetInstance()
        {
            lock(m_oDataLock)
            {
                if (m_oInstance == null)
                {
                    m_oInstance = new EvdevanService();
                }
            }
            return m_oInstance;
        }

        /// <summary>
        /// Loads the configuration with its XSD into m_oCfg, then initializes and opens the
        /// AmtSolAgent and then the NamedPipeAgent. If loading throws, the exception propagates and
        /// neither agent is opened.
        /// </summary>
        public static void Init(string configFileXml, string configFileXsd)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Init enter|configFileXml=" + configFileXml + ", configFileXsd=" + configFileXsd);
            }
            m_oCfg = ServiceCfg.LoadConfigEx(configFileXml, configFileXsd);
            AmtSolAgent.Init();
            AmtSolAgent.GetInstance().Open();
            NamedPipeAgent.Init();
            NamedPipeAgent.GetInstance().Open();
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Init leave|");
            }
        }

        /// <summary>
        /// Tears down in reverse order of Init: the pipe agent first, then the AmtSolAgent, then
        /// m_oCfg is dropped. After that, the Get*CfgDict getters return null, and the ID-based
        /// lookups in UsbHardReset and SetLedStatus find nothing and return
        /// APP_ERR_INVALID_FUNCTION until the next Init.
        /// </summary>
        public static void Uninit()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Uninit enter|");
            }
            NamedPipeAgent.GetInstance().Close();
            NamedPipeAgent.Uninit();
            AmtSolAgent.GetInstance().Close();
            AmtSolAgent.Uninit();
            m_oCfg = null;
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "Uninit leave|");
            }
        }

        /// <summary>
        /// Returns null when no configuration is loaded. No lock is taken, and the dictionary
        /// belongs to the current Cfg, which BoardConfiguration can replace with a new Cfg at any
        /// time.
        /// </summary>
        public static Dictionary<int, McuCfg> GetMcuCfgDict()
        {
            return m_oCfg?.McuCfgDict;
        }

        /// <summary>
        /// This is keyed by USB config Id, the same dictionary RefreshUsbStatus uses to stamp
        /// DeviceID, Mcu, Pin and PhysicalPath onto matching tree nodes.
        /// </summary>
        public static Dictionary<int, UsbCfg> GetUsbCfgDict()
        {
            return m_oCfg?.UsbCfgDictById;
        }

        public static Dictionary<int, LedCfg> GetLedCfgDict()
        {
            return m_oCfg?.LedCfgDict;
        }

        public static Dictionary<int, AmtCfg> GetAmtCfgDict()
        {
            return m_oCfg?.AmtCfgDict;
        }

        /// <summary>
        /// 软重启USB设备(IIC/外部I/O/Hub)
        /// </summary>
        /// 0-成功, 其它-失败
        public int UsbSoftReset(int devicesID)
        {
            // The soft reset goes through DeviceManager rather than an MCU frame: the configured
            // Id is mapped to its PhysicalPath, that port chain is resolved to a device, and
            // DeviceManager.Reset is asked to reset it, all inside lock(this) so it never overlaps
            // another hardware command.
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftReset enter|devicesID=" + devicesID.ToString());
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                string portChain = string.Empty;
                lock(m_oDataLock)
                {
                    // An unknown devicesID, or a null m_oCfg, leaves portChain null, and the reset
                    // then fails with an error code.
                    portChain = m_oCfg?.GetUsbCfg(devicesID)?.PhysicalPath;
                }
                // iret changes only when DeviceManager.Reset returns true. Any exception from the
                // lookup or the reset propagates to the caller, and lock(this) is released on the
                // way out.
                if (DeviceManager.Reset(DeviceManager.GetUsbDeviceByPortChain(null, portChain), true, true))
                {
                    iret = Const.APP_ERR_SUCCESS;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftReset leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Performs the same reset as UsbSoftReset but takes the port chain directly, so it also
        /// works for devices that have no USB entry in the configuration.
        /// </summary>
        public int UsbSoftResetByPortChain(string portChain)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftResetByPortChain enter|portChain=" + portChain);
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                Hardware.UsbDevice dev = null;
                lock(m_oDataLock)
                {
                    // The device lookup runs under m_oDataLock, the lock RefreshUsbStatus holds
                    // while DeviceManager.GetUsbTree runs. The reset itself happens after the lock
                    // is released.
                    dev = DeviceManager.GetUsbDeviceByPortChain(null, portChain);
                }
                if (DeviceManager.Reset(dev, true, true))
                {
                    iret = Const.APP_ERR_SUCCESS;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbSoftResetByPortChain leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Sends one two-byte frame, {Pin, action}, to the MCU given by usbCfg.McuCfg and turns the
        /// MCU's reply status into an app code. Example: Pin 3 with ACTION_OFF sends {3,
        /// ACTION_OFF}. A null usbCfg, or a config without an MCU, returns APP_ERR_INVALID_FUNCTION
        /// without touching hardware.
        /// </summary>
        private int UsbHardResetByUsbCfg(UsbCfg usbCfg, byte action)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardResetByUsbCfg enter|usbCfg=" + usbCfg?.ToString() + ", action=" + action.ToString());
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            McuCfg mcuCfg = null;
            lock(m_oDataLock)
            {
                mcuCfg = usbCfg?.McuCfg;
            }
            if (mcuCfg != null)
            {
                // The (byte) cast keeps only the low 8 bits of Pin in the default unchecked
                // context, so a Pin of 259 would go out as 3.
                byte[] outData = new byte[] { (byte)usbCfg.Pin, action };
                byte[] inBuffer = new byte[1024];
                // DoCommand returns -1 on failure and otherwise a byte count. More than 1 byte is
                // required because the status word is the first two bytes of inBuffer, which
                // GetCommandResult reads with count DataMinSize.
                if (DoCommand(mcuCfg, outData, 0, outData.Length, inBuffer, 0, inBuffer.Length, CommandTimeout) > 1)
                {
                    iret = GetCommandResult(inBuffer, 0, PackageUtils.DataMinSize);
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardReset leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Power-cycles the configured port through its MCU: OFF, a one-second pause, then ON. The
        /// ON frame is sent even when OFF failed, and success needs both frames to return
        /// APP_ERR_SUCCESS. An unknown devicesID still costs the one-second pause and then returns
        /// APP_ERR_INVALID_FUNCTION.
        /// </summary>
        public int UsbHardReset(int devicesID)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardReset enter|devicesID=" + devicesID.ToString());
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            UsbCfg usbCfg = null;
            lock(m_oDataLock)
            {
                usbCfg = m_oCfg?.GetUsbCfg(devicesID);
            }
            int iret1 = UsbHardResetByUsbCfg(usbCfg, Const.ACTION_OFF);
            // The pause holds no lock, so other commands can run between the OFF and ON frames.
            Sleep(1000);
            int iret2 = UsbHardResetByUsbCfg(usbCfg, Const.ACTION_ON);
            if (iret1 == Const.APP_ERR_SUCCESS && iret2 == Const.APP_ERR_SUCCESS)
            {
                iret = Const.APP_ERR_SUCCESS;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardReset leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Performs the same OFF, pause, ON cycle as UsbHardReset, but the USB config is found
        /// through GetUsbCfg(string) by its port chain.
        /// </summary>
        public int UsbHardResetByPortChain(string portChain)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardResetByPortChain enter|portChain=" + portChain);
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            UsbCfg usbCfg = null;
            lock(m_oDataLock)
            {
                usbCfg = m_oCfg?.GetUsbCfg(portChain);
            }
            int iret1 = UsbHardResetByUsbCfg(usbCfg, Const.ACTION_OFF);
            Sleep(1000);
            int iret2 = UsbHardResetByUsbCfg(usbCfg, Const.ACTION_ON);
            if (iret1 == Const.APP_ERR_SUCCESS && iret2 == Const.APP_ERR_SUCCESS)
            {
                iret = Const.APP_ERR_SUCCESS;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbHardResetByPortChain leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Builds a fresh tree on each call. RefreshUsbStatus is called with force false, so the
        /// tree request is forced only when the PnP list has changed. Unlike in DoDeviceEvent,
        /// exceptions from the refresh reach the caller.
        /// </summary>
        public List<UsbStatus> GetUsbStatus()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetUsbStatus enter|");
            }
            List<UsbStatus> usbTree = new List<UsbStatus>();
            RefreshUsbStatus(usbTree);

            if (Logger.DBG)
            {
                foreach (UsbStatus usbStatus in usbTree)
                {
                    Logger.Dbg(TAG, "GetUsbStatus dump|UsbStatus {" + usbStatus + "}");
                }
                Logger.Dbg(TAG, "GetUsbStatus leave|oret=" + usbTree);
            }
            return usbTree;
        }

        /// <summary>
        /// Drives one LED through its MCU with the same {Pin, action} frame as the hard reset. The
        /// config lookup happens under m_oDataLock inside lock(this), following the lock order used
        /// throughout.
        /// </summary>
        public int SetLedStatus(int ledID, int status)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "SetLedStatus enter|ledID=" + ledID.ToString() + ", status=" + status.ToString());
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                LedCfg ledCfg = null;
                McuCfg mcuCfg = null;
                lock(m_oDataLock)
                {
                    ledCfg = m_oCfg?.GetLedCfg(ledID);
                    mcuCfg = ledCfg?.McuCfg;
                }
                if (mcuCfg != null)
                {
                    // Only ACTION_ON and ACTION_FLASH pass through. Any other status value, known
                    // or not, sends ACTION_OFF.
                    byte action = Const.ACTION_OFF;
                    if (status == Const.ACTION_ON)
                    {
                        action = Const.ACTION_ON;
                    }
                    else if (status == Const.ACTION_FLASH)
                    {
                        action = Const.ACTION_FLASH;
                    }
                    byte[] outData = new byte[] { (byte)ledCfg.Pin, action };
                    byte[] inBuffer = new byte[1024];
                    // The reply is handled as in UsbHardResetByUsbCfg: more than one byte must
                    // come back, and the first two bytes decide the result.
                    if (DoCommand(mcuCfg, outData, 0, outData.Length, inBuffer, 0, inBuffer.Length, CommandTimeout) > 1)
                    {
                        iret = GetCommandResult(inBuffer, 0, PackageUtils.DataMinSize);
                    }
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "SetLedStatus leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Checks a candidate configuration without applying it; m_oCfg is left untouched. It
        /// returns an empty string when VerifyConfig passes and LoadConfig returns a Cfg, and the
        /// file-name resource text for a null or empty path. It returns the exception message if
        /// either call throws, and the unknown-error text when verification fails or loading yields
        /// null.
        /// </summary>
        public string ValidateConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ValidateConfiguration enter|configFilePath=" + configFilePath);
            }
            string sret = Res.Res.ValidateConfiguration_Error_Unknown;
            if (string.IsNullOrEmpty(configFilePath))
            {
                sret = Res.Res.ValidateConfiguration_Error_FileName;
            }
            else
            {
                try
                {
                    Cfg cfg = null;
                    if (ServiceCfg.VerifyConfig(configFilePath))
                    {
                        cfg = ServiceCfg.LoadConfig(configFilePath, null);
                    }
                    if (cfg != null)
                    {
                        sret = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Err(TAG, ex.ToString());
                    sret = ex.Message;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ValidateConfiguration leave|sret=" + sret);
            }
            return sret;
        }

        /// <summary>
        /// No lock is taken. The result is success only when ServiceCfg.ExportConfig returns true;
        /// any exception is logged and reported as APP_ERR_INVALID_FUNCTION.
        /// </summary>
        public int ExportConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfiguration enter|configFilePath=" + configFilePath);
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            try
            {
                if (ServiceCfg.ExportConfig(configFilePath))
                {
                    iret = Const.APP_ERR_SUCCESS;
                }
            }
            catch (Exception ex)
            {
                Logger.Err(TAG, ex.ToString());
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "ExportConfiguration leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Applies a new configuration. After VerifyConfig and a trial LoadConfig pass, the file is
        /// copied over the path from ServiceCfg.GetConfigFileXml, overwriting it. Then m_oCfg is
        /// replaced by LoadConfigEx of the given path with no XSD, and the AmtSolAgent is reset. If
        /// the check fails, nothing changes; if File.Copy throws, the exception propagates and
        /// m_oCfg keeps the old configuration.
        /// </summary>
        public int BoardConfiguration(string configFilePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "BoardConfiguration enter|configFilePath=" + configFilePath);
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                if (ServiceCfg.VerifyConfig(configFilePath) && ServiceCfg.LoadConfig(configFilePath, null) != null)
                {
                    string srcFileName = ServiceCfg.GetConfigFileXml();
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "BoardConfiguration debug|configFilePath=" + configFilePath + ", s=" + srcFileName);
                    }
                    File.Copy(configFilePath, srcFileName, true);
                    lock(m_oDataLock)
                    {
                        // The swap happens under m_oDataLock, so lookups done under that lock see
                        // either the whole old Cfg or the whole new one.
                        m_oCfg = ServiceCfg.LoadConfigEx(configFilePath, null);
                    }
                    AmtSolAgent.GetInstance().Reset();
                    iret = Const.APP_ERR_SUCCESS;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "BoardConfiguration leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// A null call is rejected before anything is logged. A new client is added and, after a
        /// one-second delay on a separate thread, is sent the current USB tree through
        /// DoDeviceEvent(call). Registering the same client again returns APP_ERR_SUCCESS without
        /// adding a duplicate or sending another snapshot.
        /// </summary>
        public int UsbRegisterListener(ServiceCall call)
        {
            if (call == null)
            {
                return Const.APP_ERR_INVALID_FUNCTION;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbRegisterListener enter|call=" + call?.ToString());
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                if (call != null)
                {
                    if (!m_oCallbacks.Contains(call))
                    {
                        m_oCallbacks.Add(call);
                        // The delay thread runs after lock(this) is released, and DoDeviceEvent
                        // with a target client never takes that lock, so the refresh and the
                        // callback do not block registration.
                        new Thread(() =>
                        {
                            Thread.Sleep(1000);
                            DoDeviceEvent(call);
                            return;
                        }).Start();
                    }

                    iret = Const.APP_ERR_SUCCESS;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbRegisterListener leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Returns APP_ERR_SUCCESS whether or not the client was registered. DetachClient also
        /// removes clients from this same list.
        /// </summary>
        public int UsbUnregisterListener(ServiceCall call)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbUnregisterListener enter|call=" + call);
            }
            int iret = Const.APP_ERR_INVALID_FUNCTION;
            lock(this)
            {
                if (m_oCallbacks.Contains(call))
                {
                    m_oCallbacks.Remove(call);
                }
                iret = Const.APP_ERR_SUCCESS;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "UsbUnregisterListener leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Performs one request/response exchange with an MCU and returns the number of reply
        /// bytes, or -1. The whole exchange holds lock(this), so only one command runs at a time
        /// across both transports. mcuCfg must be non-null because its Type is read first, and a
        /// Type other than SerialPort or IIC returns -1 without any I/O.
        /// </summary>
        public int DoCommand(McuCfg mcuCfg, byte[] outBuffer, int outOffset, int outCount, byte[] inBuffer,
            int inOffset, int inCount, int timeout)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand enter|mcuCfg=" + mcuCfg + ", outBuffer=" + outBuffer + ", outOffset=" + outOffset +
                     ", outCount=" + outCount + ", inBuffer=" + inBuffer + ", inOffset=" + inOffset +
                     ", inCount=" + inCount + ", timeout=" + timeout);
            }
            int iret = -1;

            lock(this)
            {
                // The serial path opens a fresh port for each command. Any port still stored under
                // this name is closed and disposed, with errors ignored. A new port is then built
                // from the MCU settings and kept in m_oSerialPortDict while in use, then removed,
                // closed and disposed. If Open or the exchange throws, the port stays in the
                // dictionary and the next command for that name disposes of it.
                if (mcuCfg.Type == CommType.SerialPort)
                {
                    SerialPortEx serialPort = null;
                    if (m_oSerialPortDict.ContainsKey(mcuCfg.Name))
                    {
                        serialPort = m_oSerialPortDict[mcuCfg.Name];
                        m_oSerialPortDict.Remove(mcuCfg.Name);
                    }
                    if (serialPort != null)
                    {
                        try
                        {
                            serialPort.Close();
                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            serialPort.Dispose();
                        }
                        catch (Exception)
                        {

                        }
                    }
                    serialPort = null;

                    serialPort = new SerialPortEx() { PortName = mcuCfg.Name, BaudRate = mcuCfg.Speed, Encoding = Encoding.ASCII,
                        Parity = mcuCfg.Parity, DataBits = mcuCfg.DataBits, StopBits = mcuCfg.StopBits,
                        ReadTimeout = ReadTimeout, WriteTimeout = WriteTimeout};
                    m_oSerialPortDict.Add(mcuCfg.Name, serialPort);

                    serialPort.Open();
                    // Only this serial path forwards the timeout argument, and the value that
                    // SerialPortEx.DoCommand returns becomes this method's result unchanged.
                    iret = serialPort.DoCommand(outBuffer, outOffset, outCount, inBuffer, inOffset, inCount, timeout);

                    m_oSerialPortDict.Remove(mcuCfg.Name);
                    try
                    {
                        serialPort.Close();
                    }
                    catch (Exception)
                    {

                    }
                    try
                    {
                        serialPort.Dispose();
                    }
                    catch (Exception)

                    {
                    }
                    serialPort = null;
                }
                else if (mcuCfg.Type == CommType.IIC)
                {
                    // The IIC path opens the device path, wraps outBuffer in a package and runs
                    // open, write-read and close ioctls on the handle. The timeout argument is not
                    // used here.
                    IntPtr iicFile = Win32API.CreateFile(Win32API.IIC_DEVICE_USERMODE_PATH,
                        Win32API.GENERIC_WRITE_READ, Win32API.FILE_PRIVATE, IntPtr.Zero,
                        Win32API.OPEN_EXISTING, 0x40000000, IntPtr.Zero);
                    // The handle value is compared as 64 bits on a 64-bit operating system and as
                    // 32 bits otherwise, against INVALID_HANDLE_VALUE.
                    if ((Environment.Is64BitOperatingSystem ? iicFile.ToInt64() : iicFile.ToInt32()) != Win32API.INVALID_HANDLE_VALUE)
                    {
                        Logger.Dbg(TAG, "IOCTOL IIC WriteRead debug|length=" + outCount + ", outBuffer=" + Utils.DumpToStr(outBuffer, outOffset, outCount));
                        byte[] pkgBuffer = PackageUtils.MakePackage(outBuffer, outOffset, outCount);
                        // A null or empty package skips all the ioctls, leaves iret at -1 and only
                        // closes the handle.
                        if (pkgBuffer != null && pkgBuffer.Length > 0)
                        {
                            int pkgLen = pkgBuffer.Length;
                            // 分配堆空间
                            var pkgPtr = Marshal.AllocHGlobal(pkgLen);
                            // Both unmanaged buffers are pkgLen bytes, because the reply is read
                            // back in a package the same size as the request package.
                            var loadPtr = Marshal.AllocHGlobal(pkgLen);
                            Marshal.Copy(pkgBuffer, 0, pkgPtr, pkgLen);
                            // outCount is reused as the bytes-returned output of every
                            // DeviceIoControl call, so from here on it no longer holds the
                            // caller's count.
                            if (Win32API.DeviceIoControl(iicFile, Win32API.IOCTL_IIC_OPEN, IntPtr.Zero, 0, IntPtr.Zero, 0, out outCount, IntPtr.Zero))
                            {
                                Logger.Dbg(TAG, "IOCTOL IIC WriteRead debug|length=" + pkgLen + ", pkgBuffer=" + Utils.DumpToStr(pkgBuffer, 0, pkgBuffer.Length));
                                if (Win32API.DeviceIoControl(iicFile, Win32API.IOCTL_IIC_WRITEREAD, pkgPtr, pkgLen, loadPtr, pkgLen, out outCount, IntPtr.Zero))
                                {
                                    // inBuffer must have at least pkgLen bytes from inOffset, or
                                    // Array.Clear and Marshal.Copy throw. The callers in this
                                    // class pass a 1024-byte buffer at offset 0.
                                    Array.Clear(inBuffer, inOffset, pkgLen);
                                    Marshal.Copy(loadPtr, inBuffer, inOffset, pkgLen);
                                    Logger.Dbg(TAG, "IOCTOL IIC WriteRead debug|length=" + pkgLen + ", inBuffer=" + Utils.DumpToStr(inBuffer, inOffset, pkgLen));
                                    // Only a package that PackageUtils.ValidPackage accepts
                                    // (returning 0) is parsed. Its payload then overwrites the
                                    // start of the raw reply at inOffset, and the payload length
                                    // is returned.
                                    if (PackageUtils.ValidPackage(inBuffer, inOffset, pkgLen) == 0)
                                    {
                                        byte[] loadBuffer = PackageUtils.ParsePackage(inBuffer, inOffset, pkgLen);
                                        if (Logger.DBG)
                                        {
                                            Logger.Dbg(TAG, "WriteRead debug|ParsePackage, loadBuffer=" + loadBuffer);
                                        }
                                        // The payload length is checked against the whole inBuffer
                                        // length. An empty payload returns 0, which the reset and
                                        // LED callers treat as a failure because they need more
                                        // than 1.
                                        if (loadBuffer != null && loadBuffer.Length <= inBuffer.Length)
                                        {
                                            if (Logger.DBG)
                                            {
                                                string sDump = Utils.DumpToStr(loadBuffer, 0, loadBuffer.Length);
                                                Logger.Dbg(TAG, "WriteRead dump|loadBuffer=" + sDump);
                                            }
                                            Array.Copy(loadBuffer, 0, inBuffer, inOffset, loadBuffer.Length);
                                            iret = loadBuffer.Length;
                                        }
                                    }
                                    else
                                    {
                                        Logger.Err(TAG, "DoCommand error|IOCTOL IIC ValidPackage Inv.");
                                    }
                                }
                                else
                                {
                                    var error = Win32API.GetLastError();
                                    Logger.Err(TAG, "DoCommand error|IOCTOL IIC WriteRead, lastError=" + error + "(0x" + error.ToString("X") + ")");
                                }
                                // The close ioctl is sent after every successful open, whether
                                // write-read succeeded or not.
                                if (!Win32API.DeviceIoControl(iicFile, Win32API.IOCTL_IIC_CLOSE, IntPtr.Zero, 0, IntPtr.Zero, 0, out outCount, IntPtr.Zero))
                                {
                                    var error = Win32API.GetLastError();
                                    Logger.Err(TAG, "DoCommand error|IOCTOL IIC Close, lastError=" + error + "(0x" + error.ToString("X") + ")");
                                }
                            }
                            else
                            {
                                var error = Win32API.GetLastError();
                                Logger.Err(TAG, "DoCommand error|IOCTOL IIC Open, lastError=" + error + "(0x" + error.ToString("X") + ")");
                            }
                            // 释放堆空间
                            Marshal.FreeHGlobal(loadPtr);
                            // Both buffers are freed whether the open and write-read ioctls
                            // succeeded or failed.
                            Marshal.FreeHGlobal(pkgPtr);
                        }
                        // The handle is closed whether or not a package was built.
                        Win32API.CloseHandle(iicFile);
                    }
                    else
                    {
                        var error = Win32API.GetLastError();
                        Logger.Err(TAG, "DoCommand error|CreateFile, 1, lastError=" + error + "(0x" + error.ToString("X") + ")");
                    }
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoCommand leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Reads the MCU status as a big-endian 16-bit value from the first two bytes: bytes 0x12
        /// and 0x34 give 0x1234, or 4660. MCU_ERR_SUCCESS maps to APP_ERR_SUCCESS and
        /// MCU_ERR_UNSUPPORTED to APP_ERR_INVALID_FUNCTION. Any other status, or a failed bounds
        /// check, gives -1.
        /// </summary>
        private int GetCommandResult(byte[] buffer, int offset, int count)
        {
            if (buffer == null || buffer.Length < 1)
            {
                return -1;
            }
            if (offset < 0 || offset >= buffer.Length)
            {
                return -1;
            }
            // These checks return before the debug log, so rejected input leaves no trace in it.
            if (count < PackageUtils.DataMinSize || (offset + count) > buffer.Length)
            {
                return -1;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetCommandResult enter|buffer=" + buffer + ", offset=" + offset + ", count=" + count);
            }
            int iret = -1;
            ushort high = (ushort)(buffer[offset] & 0xFF);
            ushort low = (ushort)(buffer[offset + 1] & 0xFF);
            int result = ((((buffer[offset] & 0xFF) << 8) | (buffer[offset + 1] & 0xFF)) & 0Xffff);
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetCommandResult debug|result=" + result + "(" + result.ToString("x04") + ")" + ", heigth=" + high.ToString("x02") + ", low=" + low.ToString("x02"));
            }
            if (result == Const.MCU_ERR_SUCCESS)
            {
                iret = Const.APP_ERR_SUCCESS;
            }
            else if (result == Const.MCU_ERR_UNSUPPORTED)
            {
                iret = Const.APP_ERR_INVALID_FUNCTION;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetCommandResult leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Returns the Name of the key in the first entry that the AmtSolAgent status collection
        /// yields, or an empty string when the collection is empty.
        /// </summary>
        public string GetAmtConnectPort()
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtConnectPort enter|");
            }
            string portName = string.Empty;
            lock(this)
            {
                foreach (var item in AmtSolAgent.GetInstance().GetStatus())
                {
                    portName = item.Key.Name;
                    break;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtConnectPort leave|sret=" + portName);
            }
            return portName;
        }

        /// <summary>
        /// A duration of 0 gives NOTRANSFER and a negative one gives UNKNOWN, without consulting
        /// the agent. For a positive duration only the first status entry is used: no entry leaves
        /// UNKNOWN, and an entry with IsError gives ERROR whatever its time.
        /// </summary>
        public int GetAmtTransferStatus(int duration)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtTransferStatus enter|duration=" + duration.ToString());
            }
            int iret = Const.UNKNOWN;
            if (duration == 0)
            {
                iret = Const.NOTRANSFER;
            }
            else if (duration < 0)
            {
                iret = Const.UNKNOWN;
            }
            else
            {
                lock(this)
                {
                    var statuses = AmtSolAgent.GetInstance().GetStatus();
                    AmtSolAgent.AmtStatus curStatus = null;
                    foreach (var item in statuses)
                    {
                        curStatus = item.Value;
                        break;
                    }
                    if (curStatus != null)
                    {
                        if (curStatus.IsError)
                        {
                            iret = Const.ERROR;
                        }
                        else
                        {
                            // The current local time is turned into whole seconds since
                            // Utils.DateTime2000, truncated by the cast to long, and compared
                            // against curStatus.Time scaled by duration.
                            var nowTimeSec = (long)(DateTime.Now.Subtract(Utils.DateTime2000).TotalSeconds);
                            iret = ((nowTimeSec - curStatus.Time) / duration > 0) ? Const.NOTRANSFER : Const.TRANSFERED;
                        }
                    }
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetAmtTransferStatus leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// With a target client, only that client receives the snapshot; with none, every
        /// registered callback does. The tree is built once and the same list is handed to every
        /// recipient.
        /// </summary>
        public void DoDeviceEvent(ServiceCall call = null)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoDeviceEvent enter|call=" + call);
            }
            // When there is no target client and no registered callback, the USB refresh is
            // skipped entirely.
            if (call != null || m_oCallbacks.Any())
            {
                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "DoDeviceEvent debug|RefreshUsbStatus");
                }
                List<UsbStatus> usbTree = new List<UsbStatus>();
                // Refresh failures are ignored, so clients still receive usbTree with whatever
                // nodes were added before the exception, possibly none.
                try
                {
                    RefreshUsbStatus(usbTree);
                }
                catch (Exception)
                {

                }
                if (call != null)
                {
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "DoDeviceEvent debug|s, ClientIndex=" + call.Index);
                    }
                    // The callback runs on its own thread, so the caller does not wait for the
                    // client.
                    new Thread(() =>
                    {
                        call.UsbEventCallback(usbTree);
                        return;
                    }).Start();
                }
                else
                {
                    // Register and unregister change m_oCallbacks under lock(this), so a copy
                    // taken under that lock is iterated.
                    List<ServiceCall> callbacks = null;
                    // The copy is taken under lock(this), and the threads below are started after
                    // the lock is released.
                    lock(this)
                    {
                        callbacks = new List<ServiceCall>(m_oCallbacks);
                    }
                    foreach (var sc in callbacks)
                    {
                        if (sc != null)
                        {
                            if (Logger.DBG)
                            {
                                Logger.Dbg(TAG, "DoDeviceEvent debug|m, ClientIndex=" + sc.Index);
                            }
                            // Each client gets its own thread, so a slow client does not delay the
                            // others; all the threads share the same usbTree list.
                            new Thread(() =>
                            {
                                if (Logger.DBG)
                                {
                                    Logger.Dbg(TAG, "DoDeviceEvent debug|m, thread, ClientIndex=" + sc.Index);
                                }
                                sc.UsbEventCallback(usbTree);
                                return;
                            }).Start();
                        }
                    }
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DoDeviceEvent leave|");
            }
        }

        /// <summary>
        /// m_iClientIndex only grows, so each attach gets a new index starting at 1, and indexes
        /// are not reused after DetachClient. m_iClientCount tracks the attached clients, and the
        /// call argument is only logged.
        /// </summary>
        public int AttachClient(ServiceCall call)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "AttachClient enter|call=" + call);
            }
            int iret = -1;
            lock(this)
            {
                m_iClientCount++;
                iret = ++m_iClientIndex;
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "AttachClient leave|iret=" + iret.ToString());
            }
            return iret;
        }

        /// <summary>
        /// Removes the client's callback registration and decrements the count, but never below
        /// zero, so an extra detach cannot make it negative.
        /// </summary>
        public void DetachClient(ServiceCall call)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DetachClient enter|call=" + call);
            }
            lock(this)
            {
                if (m_oCallbacks.Contains(call))
                {
                    m_oCallbacks.Remove(call);
                }
                if (m_iClientCount > 0)
                {
                    m_iClientCount--;
                }
            }
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "DetachClient leave|");
            }
        }

        /// <summary>
        /// Builds a leaf node for a device. ConnectionStatus is the enum's integer value and Status
        /// comes from UsbStatusToInt(DeviceCore). LocationInformation starts empty;
        /// RefreshUsbStatus later passes flat-list entries to RegUtils.GetUsbDefInfo.
        /// </summary>
        private UsbStatus CreateUsbStatusInfoByUsbDevice(Hardware.UsbDevice dev)
        {
            UsbStatus usbStatus = new UsbStatus()
            {
                InstanceId = dev.InstanceId,
                PortNo = dev.PortNo,
                PortChain = dev.PortChain,
                DeviceType = Const.USB_TYPE_DEVICE,
                DevicePath = dev.DevicePath,
                DriverKey = dev.DriverKey,
                DeviceDescription = dev.DeviceDescription,
                LocationInformation = string.Empty,
                ConnectionStatus = Convert.ToInt32(dev.NodeConnectionInfo.ConnectionStatus),
                Status = UsbStatusToInt(dev)
            };
            return usbStatus;
        }

        /// <summary>
        /// Builds a hub node and recurses into its children, adding each child node both to this
        /// node's Childs and, by the rules below, to the flat usbList that RefreshUsbStatus uses
        /// for config and PnP matching.
        /// </summary>
        private UsbStatus CreateUsbStatusInfoByUsbHub(UsbHub hub, List<UsbStatus> usbList)
        {
            UsbStatus usbStatus = new UsbStatus()
            {
                InstanceId = hub.InstanceId,
                PortNo = hub.PortNo,
                PortChain = hub.PortChain,
                DeviceType = hub.IsRootHub ? Const.USB_TYPE_ROOT_HUB : Const.USB_TYPE_HUB,
                DevicePath = hub.DevicePath,
                DriverKey = hub.DriverKey,
                DeviceDescription = hub.DeviceDescription,
                LocationInformation = string.Empty,
                ConnectionStatus = Convert.ToInt32(hub.NodeConnectionInfo.ConnectionStatus),
                Status = UsbStatusToInt(hub)
            };
            foreach (var dev in hub.ChildDevices)
            {
                UsbStatus status = null;
                if (dev is UsbHub hub1)
                {
                    status = CreateUsbStatusInfoByUsbHub(hub1, usbList);
                    // Root hubs stay in the tree but are left out of usbList. A hub is appended
                    // after everything below it, because the recursive call adds its children
                    // first.
                    if (status != null && (status.DeviceType == Const.USB_TYPE_HUB))
                    {
                        // 向列表添加类型为‘USB集线器’的USB状态信息对象
                        usbList.Add(status);
                    }
                }
                else if (dev is Hardware.UsbDevice dev1)
                {
                    status = CreateUsbStatusInfoByUsbDevice(dev1);
                    if (status != null)
                    {
                        // 向列表添加类型为‘USB设备’的USB状态信息对象
                        usbList.Add(status);
                    }
                }
                if (status != null)
                {
                    usbStatus.Childs.Add(status);
                }
            }
            return usbStatus;
        }

        /// <summary>
        /// Returns null for a controller with no description or no child devices, and
        /// RefreshUsbStatus drops such nulls. Controller nodes always get Status UNKNOWN, and their
        /// ConnectionStatus keeps its default value.
        /// </summary>
        private UsbStatus CreateUsbStatusInfoByHostController(HostController hostCtl, List<UsbStatus> usbList)
        {
            UsbStatus usbStatus = null;
            if (!string.IsNullOrEmpty(hostCtl.DeviceDescription) && hostCtl.ChildDevices.Any())
            {
                usbStatus = new UsbStatus()
                {
                    DeviceType = Const.USB_TYPE_CONTROLLER,
                    DevicePath = hostCtl.DevicePath,
                    DriverKey = hostCtl.DriverKey,
                    DeviceDescription = hostCtl.DeviceDescription,
                    PortNo = hostCtl.PortNo,
                    PortChain = hostCtl.PortChain,
                    LocationInformation = string.Empty,
                    Status = Const.UNKNOWN,
                    InstanceId = hostCtl.InstanceId
                };
                foreach (var dev in hostCtl.ChildDevices)
                {
                    // Only hub children are followed. The node built here is attached to the tree
                    // but not added to usbList, so hubs directly under a controller are absent
                    // from the flat list.
                    if (dev is UsbHub hub)
                    {
                        UsbStatus childStatus = CreateUsbStatusInfoByUsbHub(hub, usbList);
                        usbStatus.Childs.Add(childStatus);
                    }
                }
            }
            return usbStatus;
        }

        /// <summary>
        /// Emptying the snapshot makes the next RefreshUsbStatus see a change and force the tree
        /// request. The exception is when WMI then also returns no entries, since 0 equals 0 and
        /// both loops are empty.
        /// </summary>
        public void ClearPnPEntityInfos()
        {
            lock(m_oDataLock)
            {
                m_oUsbEntityInfos.Clear();
            }
        }

        /// <summary>
        /// This is called under m_oDataLock from RefreshUsbStatus, the lock that
        /// ClearPnPEntityInfos takes too.
        /// </summary>
        public bool IsDeviceChanged(List<PnPEntityInfo> pnpeis)
        {
            PnPEntityInfo info = null;
            // Lists are compared by PNPDeviceID and Status with order ignored; a different count
            // is a change at once. Example: the same IDs with one Status going from OK to Error
            // returns true.
            if (m_oUsbEntityInfos.Count != pnpeis.Count)
            {
                return true;
            }

            foreach (var item in m_oUsbEntityInfos)
            {
                if ((info = pnpeis.Find(x => x.PNPDeviceID.Equals(item.PNPDeviceID))) != null)
                {
                    if (!info.Status.Equals(item.Status))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }

            // The reverse pass catches entries found only in pnpeis. When IDs repeat, Find matches
            // only the first entry with that ID in each list.
            foreach (var item in pnpeis)
            {
                if ((info = m_oUsbEntityInfos.Find(x => x.PNPDeviceID.Equals(item.PNPDeviceID))) != null)
                {
                    if (!info.Status.Equals(item.Status))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the WMI PnP list, refreshes the snapshot under m_oDataLock and builds the
        /// controller tree plus a flat list of hubs and devices. It then fills registry details,
        /// stamps configured USB ports, and attaches the PnP entries by ContainerID. force true
        /// from the caller always forces the tree request. Exceptions propagate.
        /// </summary>
        public bool RefreshUsbStatus(List<UsbStatus> usbTree, bool force = false)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "RefreshUsbStatus enter|usbTree=" + usbTree);
            }
            bool bret = false;
            List<UsbStatus> usbList = new List<UsbStatus>();
            // The WMI query runs before m_oDataLock is taken, so configuration lookups are not
            // held up by it.
            List<PnPEntityInfo> pnpeis = WmiUsb.GetPNPDeviceList();
            if (Logger.DBG)
            {
                if (pnpeis.Any())
                {
                    foreach (var item in pnpeis)
                    {
                        Logger.Dbg(TAG, "RefreshPnPEntityInfos debug|WhoPnPEntity, pnpeis=" + item);
                    }
                }
            }

            lock(m_oDataLock)
            {
                // 刷新设备信息
                if (IsDeviceChanged(pnpeis))
                {
                    m_oUsbEntityInfos.Clear();
                    m_oUsbEntityInfos.AddRange(pnpeis);
                    // A changed PnP list makes the tree request forced even when the caller passed
                    // false.
                    force = true;
                }
                var usbDevList = DeviceManager.GetUsbTree(force);
                foreach (var hostCtl in usbDevList)
                {
                    UsbStatus status = CreateUsbStatusInfoByHostController(hostCtl, usbList);
                    if (status != null)
                    {
                        usbTree.Add(status);
                    }
                }
            }

            // Registry details are read outside the lock for each flat-list node that has an
            // InstanceId. The ContainerID matching further down relies on this step, since nothing
            // else here sets ContainerID on these nodes.
            foreach (var usbSt in usbList)
            {
                if (!string.IsNullOrEmpty(usbSt.InstanceId))
                {
                    RegUtils.GetUsbDefInfo(usbSt.InstanceId, usbSt);
                }
            }
            if (m_oCfg != null && m_oCfg.UsbCfgDictById != null)
            {
                // 修饰按照配置接口索引映射的规则
                lock(m_oDataLock)
                {
                    var usbCfgs = m_oCfg.UsbCfgDictById.Values;
                    foreach (var usbCfg in usbCfgs)
                    {
                        // Each configured USB entry is matched to the first flat-list node whose
                        // PortChain equals its PhysicalPath. Unmatched entries are ignored.
                        UsbStatus status = usbList.Find(x => x.PortChain.Equals(usbCfg.PhysicalPath));
                        if (status != null)
                        {
                            status.DeviceID = usbCfg.Id;
                            status.Mcu = usbCfg.Mcu;
                            status.Pin = usbCfg.Pin;
                            status.PhysicalPath = usbCfg.PhysicalPath;
                        }
                    }
                }
            }

            foreach (var pnpei in pnpeis)
            {
                // usInterface is scratch: it only carries the registry ContainerID and
                // LocationInformation for this PnP entry and is never added to the tree.
                UsbStatus usInterface = new UsbStatus();
                RegUtils.GetUsbDefInfo(pnpei.PNPDeviceID, usInterface);
                usInterface.InstanceId = pnpei.PNPDeviceID;

                // The entry is attached to the first flat-list node that shares its ContainerID.
                // Entries with no such node are dropped.
                UsbStatus status = usbList.Find(x => x.ContainerID.Equals(usInterface.ContainerID));
                if (status != null)
                {
                    if (status.InstanceId.Equals(pnpei.PNPDeviceID))
                    {
                        status.ProductID = pnpei.ProductID;
                        status.VendorID = pnpei.VendorID;
                        // Here, any status other than a case-insensitive OK, including Unknown,
                        // becomes ERROR. Interface children built below use
                        // UsbStatusToInt(string), which keeps Unknown as UNKNOWN.
                        if ("OK".Equals(pnpei.Status, StringComparison.CurrentCultureIgnoreCase))
                        {
                            status.Status = Const.NORMAL;
                        }
                        else
                        {
                            status.Status = Const.ERROR;
                        }
                    }
                    else
                    {    // 这部分是接口信息录入逻辑，基于USB设备已经被USB hub和CPU主板PCIE控制器枚举
                         // 但是因为设备本身是组合USB设备，没有具体到设备Interface接口
                         // 确保USB接口下Interface资源正常被录入
                        UsbStatus status1 = new UsbStatus()
                        {
                            DeviceType = Const.USB_TYPE_INTERFACE,
                            DeviceDescription = pnpei.DeviceDescription,
                            ContainerID = usInterface.ContainerID,
                            LocationInformation = usInterface.LocationInformation,
                            Status = UsbStatusToInt(pnpei.Status),
                            ProductID = pnpei.ProductID,
                            VendorID = pnpei.VendorID
                        };
                        status.Childs.Add(status1);
                    }
                }
            }
            if (Logger.DBG)
            {
                foreach (var item in usbTree)
                {
                    Logger.Dbg(TAG, "RefreshPnPEntityInfos debug|final, UsbStatus=" + item);
                }
            }
            // This is true whenever the method completes; failures surface as exceptions, not as
            // false.
            bret = true;
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "RefreshUsbStatus leave|bret=" + bret.ToString());
            }
            return bret;
        }

        // 转换方法，将设备连接状态转换为整数（以符合调度系统约定）
        private static int UsbStatusToInt(DeviceCore dev)
        {
            // Decision table: NoConnected gives UNKNOWN, and FailedEnumeration or any other state
            // gives ERROR. When Connected with interface descriptors, a device is NORMAL only if
            // it has a DriverKey and at least one of Manufacturer, SerialNumber or Product, and
            // any other type is NORMAL.
            int status = Const.UNKNOWN;
            if (dev.NodeConnectionInfo.ConnectionStatus == Win32API.UsbConnectionStatus.NoConnected)
            {
                status = Const.UNKNOWN;
            }
            else if (dev.NodeConnectionInfo.ConnectionStatus == Win32API.UsbConnectionStatus.Connected)
            {
                if (dev.InterfaceDescriptor.Any())
                {
                    if (dev is Hardware.UsbDevice)
                    {
                        if (string.IsNullOrEmpty(dev.DriverKey))
                        {
                            // 设备没有生成驱动句柄，状态不正常
                            status = Const.ERROR;
                        }
                        else if (string.IsNullOrEmpty(dev.Manufacturer) &&
                            string.IsNullOrEmpty(dev.SerialNumber) && 
                            string.IsNullOrEmpty(dev.Product))
                        {
                            // 设备USB描述文件没有相关描述，状态不正常
                            status = Const.ERROR;
                        }
                        else
                        {
                            // 状态正常
                            status = Const.NORMAL;
                        }
                    }
                    else
                    {
                        status = Const.NORMAL;
                    }
                }
                else
                {
                    // Without interface descriptors, a device is ERROR whether or not it has a
                    // DriverKey, a hub is NORMAL, and any other type stays UNKNOWN.
                    if (dev is Hardware.UsbDevice)
                    {
                        if (string.IsNullOrEmpty(dev.DriverKey))
                        {
                            // 设备没有生成驱动句柄，状态不正常
                            status = Const.ERROR;
                        }
                        else
                        {
                            // 设备端不存在相关接口描述
                            status = Const.ERROR;
                        }
                    }
                    else if (dev is Hardware.UsbHub)
                    {
                        status = Const.NORMAL;
                    }
                }
            }
            else if (dev.NodeConnectionInfo.ConnectionStatus == Win32API.UsbConnectionStatus.FailedEnumeration)
            {
                status = Const.ERROR;
            }
            else 
            {
                status = Const.ERROR;
            }
            return status;
        }
        // 转换方法，将设备连接状态转换为整数（以符合调度系统约定）
        private static int UsbStatusToInt(String status)
        {
            // Only OK and Error are recognized, both case-insensitively. Unknown, null and any
            // other text all give UNKNOWN.
            int iret = Const.UNKNOWN;
            if ("OK".Equals(status, StringComparison.CurrentCultureIgnoreCase))
            {
                iret = Const.NORMAL;
            }
            else if("Error".Equals(status, StringComparison.CurrentCultureIgnoreCase))
            {
                iret = Const.ERROR;
            }
            else if ("Unknown".Equals(status, StringComparison.CurrentCultureIgnoreCase))
            {
                iret = Const.UNKNOWN;
            }
            return iret;
        }
        /// <summary>
        /// Wraps Thread.Sleep and swallows any exception it throws, such as an interrupt, so the
        /// hard-reset sequence still sends its ON frame.
        /// </summary>
        private static void Sleep(int milliSecond)
        {
            try
            {
                Thread.Sleep(milliSecond);
            }
            catch(Exception)
            {

            }
        }
        private static readonly string TAG = "EvdevanService";
        /// <summary>
        /// ReadTimeout and WriteTimeout are set on each serial port that DoCommand creates.
        /// </summary>
        private static readonly int ReadTimeout = 100;
        private static readonly int WriteTimeout = 1000;
        /// <summary>
        /// CommandTimeout is what the reset and LED commands pass to DoCommand, and only the serial
        /// path forwards it.
        /// </summary>
        private static readonly int CommandTimeout = 3000;
        // 这个Object属于线板资源状态访问锁
        private static readonly Object m_oDataLock = new object();
        // Stream Port
        private static Dictionary<string, SerialPortEx> m_oSerialPortDict = new Dictionary<string, SerialPortEx>();
        // USB接口枚举
        private static List<PnPEntityInfo> m_oUsbEntityInfos = new List<PnPEntityInfo>();
        // 主体类
        private static EvdevanService m_oInstance = null;
        // 设备事件回调客户端列表
        private List<ServiceCall> m_oCallbacks = new List<ServiceCall>();
        // 配置文件加载的配置对象
        private static Cfg m_oCfg = null;
        // 客户端信息计数
        private int m_iClientCount = 0;
        // 客户端序号
        private int m_iClientIndex = 0;
    }
}
