/*
 * Enumerates the USB host controllers into a cached tree of DeviceCore nodes, finds a device in
 * that tree by its port chain, and disables or enables a device through the SetupAPI class
 * installer. It also wraps the service-control and device-notification calls. The static
 * controller list is shared by every caller: GetUsbTree fills it only when it is empty, or after
 * ClearDeviceTree when forced, and GetUsbDeviceByPortChain reads it when no tree is passed in.
 * Reset finds the Windows device entry whose driver key and/or location match the DeviceCore, then
 * calls StateChange to disable, then to enable, as requested.
 */
using Evdevan.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Hardware
{
    /**
     * <summary>设备管理</summary>
     */
    public class DeviceManager
    {
        private static readonly string TAG = "DeviceManager";
        /// <summary>
        /// Cached controller trees shared by all the static methods. The list also serves as the
        /// lock object, so each clear and each rebuild runs under it. GetUsbTree hands out this
        /// same list object, so callers hold a live reference that a later clear empties.
        /// </summary>
        private static List<HostController> m_oHostController = new List<HostController>();

        /// <summary>
        /// 根据端口链路取USB设备
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="portChain"></param>
        /// <returns></returns>
        static private DeviceCore GetDeviceByPortChain(DeviceCore dev, string portChain)
        {
            // Depth-first pre-order search: a node is tested before its children, so the first
            // match in child-list order wins. Only non-root hubs and UsbDevice nodes can match.
            // Host controllers, root hubs and other types are never returned, but their children
            // are still searched.
            var hub = dev as Hardware.UsbHub;
            if (hub != null)
            {
                // A hub must have IsHub set and must not be a root hub, so a root hub is never
                // returned even when its chain is equal.
                if (hub.IsHub && !hub.IsRootHub && portChain.Equals(dev.PortChain))
                {//Hub设备且非根Hub
                    return dev;
                }
            }
            else if (dev is Hardware.UsbDevice)
            {//USB设备?
                if (portChain.Equals(dev.PortChain))
                {
                    return dev;
                }
            }

            // Also reached by a node of a matching type whose chain differs. An empty ChildDevices
            // list ends this branch with null.
            foreach (DeviceCore item in dev.ChildDevices)
            {
                DeviceCore tmp = GetDeviceByPortChain(item, portChain);
                if (tmp != null)
                {
                    return tmp;
                }
            }

            return null;

        }
        /// <summary>
        /// 根据路由链取设备
        /// </summary>
        /// <param name="usbTree"></param>
        /// <param name="portChain"></param>
        /// <returns></returns>
        public static UsbDevice GetUsbDeviceByPortChain(List<HostController> usbTree, string portChain)
        {
            Logger.Dbg(TAG, $"GetUsbDeviceByPortChain enter|usbTree={usbTree}, portChain={portChain}");

            // A null or empty chain returns null before any enumeration happens.
            if (string.IsNullOrEmpty(portChain))
            {
                Logger.Dbg(TAG, $"GetUsbDeviceByPortChain leave|null, 1");
                return null;
            }
            // With no tree supplied, the cached tree is used and is built on first use. The second
            // null check guards the result of that call.
            if (usbTree == null)
            {
                usbTree = GetUsbTree();
            }
            if (usbTree == null)
            {
                Logger.Dbg(TAG, $"GetUsbDeviceByPortChain leave|null, 2");
                return null;
            }

            // Find the USB device described by the PortChain  
            UsbDevice oret = null;
            Logger.Dbg(TAG, $"GetUsbDeviceByPortChain debug|usbTree={usbTree}, portChain={portChain}");
            // Controllers are searched in list order, and the first hit ends the loop.
            foreach (HostController controller in usbTree)
            {
                DeviceCore e = GetDeviceByPortChain(controller, portChain);
                if (e != null)
                {
                    // The matcher can also return a non-root UsbHub. Such a hit ends the search,
                    // and the method returns null without trying later controllers.
                    if (e is UsbDevice == false)
                    {//非USB设备。下一层级的设备总是USB设备的
                        break;
                    }

                    oret = e as UsbDevice;

                    break;//目标已找到
                }
            }

            Logger.Dbg(TAG, $"GetUsbDeviceByPortChain leave|oret={oret}");

            return oret;
        }
        /// <summary>
        /// 清理设备树形结构
        /// </summary>
        public static void ClearDeviceTree()
        {
            Logger.Dbg(TAG, $"ClearDeviceTree enter|");

            // Each controller's subtree is cleared recursively before the list is emptied, so node
            // objects already handed out through GetUsbTree or the search lose their data too.
            lock (m_oHostController)
            {
                foreach (HostController item in m_oHostController)
                {
                    item.Clear();
                }
                m_oHostController.Clear();
            }

            Logger.Dbg(TAG, $"ClearDeviceTree leave|");
        }
        /// <summary>
        /// 枚取USB设备列表
        /// </summary>
        public static List<HostController> GetUsbTree(bool force = false)
        {
            Logger.Dbg(TAG, $"GetUsbTree enter|force={force}");

            // oret is the shared static list itself, not a copy, so the additions below go
            // straight into the cache.
            var oret = m_oHostController;
            // force empties the cache first, so the emptiness check below always triggers a
            // rebuild.
            if (force)
            {
                ClearDeviceTree();
            }

            lock (m_oHostController)
            {

                // A non-empty cache is returned unchanged; enumeration happens only when it is
                // empty.
                if (!oret.Any())
                {
                    GC.Collect();

                    // Controller indexes are probed from 0 upward. The loop's only exit is an
                    // exception from CreateUsbController, so the enumeration depends on that call
                    // throwing past the last controller.
                    int iPortNo = 0;
                    while (true)
                    {
                        try
                        {
                            HostController oHost = new HostController();

                            oHost = DeviceUtils.CreateUsbController(oHost, null, iPortNo);
                            // A null result skips this index, but probing continues with the next
                            // one.
                            if (oHost != null)
                            {
                                if (!string.IsNullOrEmpty(oHost.DeviceDescription))
                                {
                                    oHost.DeviceDescription = oHost.DeviceDescription.Trim();
                                }
                                // Only controllers with a non-empty trimmed description and at
                                // least one child are cached. For example, if index 1 has no
                                // children it is dropped, while indexes 0 and 2 may still be kept.
                                if (!string.IsNullOrEmpty(oHost.DeviceDescription) && oHost.ChildDevices.Any())
                                {//成功并有效?
                                    oret.Add(oHost);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        iPortNo++;
                    }
                }
            }

            Logger.Dbg(TAG, $"GetUsbTree leave|oret={oret}");

            return oret;
        }
        /// <summary>
        /// 重置设备
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public static bool Reset(DeviceCore dev, bool disable = true, bool enable = true)
        {
            // Returns false when both steps are off. With the defaults (true, true) the device is
            // disabled and then re-enabled.
            if (dev == null || (disable == false && enable == false))
            {
                return false;
            }

            // At least one of DriverKey or LocationInformation is needed to pick the device. Each
            // one that is non-empty must match in the scan below.
            if (string.IsNullOrEmpty(dev.DriverKey) && string.IsNullOrEmpty(dev.LocationInformation))
            {//驱动键及端口位置均空
                return false;
            }

            Logger.Dbg(TAG, $"Reset enter|DriverKey={dev.DriverKey}, LocationInformation={dev.LocationInformation}");

            bool bret = false;
            //返回指定的设备，和/或设备信息集合[^]中每个安装的设备的设备接口信息, SetupDiGetClassDevs  
            Guid gd = Guid.Empty;
            // Builds a device-information set of every present device across all classes. When the
            // handle is valid, the set is released by SetupDiDestroyDeviceInfoList before the
            // normal return.
            IntPtr hDevInfo = Win32API.SetupDiGetClassDevs(ref gd, null, IntPtr.Zero, Win32API.DIGCF_ALLCLASSES | Win32API.DIGCF_PRESENT);
            // The handle is compared with INVALID_HANDLE_VALUE as a 64- or 32-bit integer,
            // depending on OS bitness. The last error is read only when debug logging is on.
            if ((Environment.Is64BitOperatingSystem ? hDevInfo.ToInt64() : hDevInfo.ToInt32()) == Win32API.INVALID_HANDLE_VALUE)
            {
                if (Logger.DBG)
                {
                    uint code = Win32API.GetLastError();
                    Logger.Dbg(TAG, $"Reset leave|SetupDiGetClassDevs, bret={bret}, lastError={code}(0x{code:X})");
                }
                return bret;
            }

            int index = -1;
            // Walks the set members by index until SetupDiEnumDeviceInfo fails, which marks the
            // end of the set.
            for (int i = 0; true; i++)
            {
                Win32API.SpDevInfoData devInfoData = new Win32API.SpDevInfoData();
                // cbSize must hold the marshalled structure size before the call, or SetupAPI
                // rejects the structure.
                devInfoData.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32API.SpDevInfoData));
                devInfoData.classGuid = Guid.Empty; // temp  
                devInfoData.devInst = 0; // temp  
                devInfoData.reserved = IntPtr.Zero;
                //获取设备信息集合中断的一个设备信息，SetupDiEnumDeviceInfo  
                if (!Win32API.SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfoData))
                {
                    break;
                }

                // A device whose driver property cannot be read, or whose value differs, is
                // skipped. The 1000-character buffer bounds the value that is read.
                if (!string.IsNullOrEmpty(dev.DriverKey))
                {
                    //检索指定设备的指定属性，SetupDiGetDeviceRegistryProperty  
                    uint reg = Win32API.SPDRP_DRIVER;
                    StringBuilder driverKeyBuf = new StringBuilder()
                    {
                        Capacity = 1000
                    };
                    if (!Win32API.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, reg, 0, driverKeyBuf, (uint)driverKeyBuf.Capacity, IntPtr.Zero))
                    {
                        continue;
                    }

                    //为搜索到的设备，得到其驱动键，和我们需要关闭的设备的驱动键进行，判断是否相当  
                    if (!driverKeyBuf.ToString().Equals(dev.DriverKey))
                    {
                        continue;
                    }
                }
                // When both keys are set, a device must match both. For example, an entry with the
                // same driver key but a different location string is skipped.
                if (!string.IsNullOrEmpty(dev.LocationInformation))
                {//判断端口位置
                    //检索指定设备的指定属性，SetupDiGetDeviceRegistryProperty  
                    uint reg = Win32API.SPDRP_LOCATION_INFORMATION;
                    StringBuilder driverKeyBuf = new StringBuilder()
                    {
                        Capacity = 1000
                    };
                    if (!Win32API.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, reg, 0, driverKeyBuf, (uint)driverKeyBuf.Capacity, IntPtr.Zero))
                    {
                        continue;
                    }

                    //为搜索到的设备，得到其端口位置，和我们需要关闭的设备的端口位置进行，判断是否相当  
                    if (!driverKeyBuf.ToString().Equals(dev.LocationInformation))
                    {
                        continue;
                    }
                }

                // The index into this same set is kept so that StateChange can re-fetch the entry
                // from hDevInfo.
                index = i;
                break; // found it!  
            }// for  
            Logger.Dbg(TAG, $"Reset debug|findIndex={index}");

            if (index > -1)
            {
                // Disable runs before enable, and a skipped step counts as success, so
                // SetEnable(dev, true) reports only the enable result.
                bool b1 = disable ? StateChange(hDevInfo, index, false) : true; //使设备脱机  
                bool b2 = enable ? StateChange(hDevInfo, index, true) : true;  //使设备联机  
                Logger.Dbg(TAG, $"Reset debug|StateChange, bres1={b1}, bres2={b2}");

                // Non-short-circuit AND of two results already computed; it is true only if every
                // requested step succeeded. If no device matched, bret stays false.
                bret = b1 & b2;
            }

            // Releases the set on both the found and the not-found paths; its return value is only
            // logged.
            int ires = Win32API.SetupDiDestroyDeviceInfoList(hDevInfo);

            Logger.Dbg(TAG, $"Reset leave|bret={bret}, ires={ires}");

            return bret;
        }
        /// <summary>
        /// 设置设备启用或禁用
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        public static bool SetEnable(DeviceCore dev, bool enable)
        {
            // Maps to a single step: SetEnable(dev, false) becomes Reset(dev, true, false), which
            // only disables, and SetEnable(dev, true) becomes Reset(dev, false, true), which only
            // enables.
            return Reset(dev, !enable, enable);
        }

        private static void Delay(int milliSecond)
        {
            int start = Environment.TickCount;

            while (Math.Abs(Environment.TickCount - start) < milliSecond)
            {
                Thread.Sleep(100);
                Application.DoEvents();//处理界面事件
            }
        }
        /// <summary>
        /// Blocks the calling thread; any exception from Thread.Sleep is swallowed.
        /// </summary>
        private static void Sleep(int milliSecond)
        {
            try
            {
                Thread.Sleep(milliSecond);
            }
            catch (Exception)
            {
            }
        }

        private static bool StateChange(IntPtr devInfo, int selectedItem, bool enable)
        {
            // Applies one DIF_PROPERTYCHANGE to the entry at selectedItem in an existing set. It
            // re-fetches the entry, installs class-install params asking for enable or disable,
            // then invokes the class installer. It returns false if any of the three steps fails.
            Logger.Dbg(TAG, $"StateChange enter|devInfo={devInfo}, selectedItem={selectedItem}, enable={enable}");

            bool oret = false;
            // Each call waits 300 ms first, so a full disable-then-enable Reset spends at least
            // 600 ms before its installer calls.
            Sleep(300); //stop sometime, it can let a device go off-line for awhile.  

            Win32API.SpDevInfoData devInfoData = new Win32API.SpDevInfoData()
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32API.SpDevInfoData))
            };
            if (Win32API.SetupDiEnumDeviceInfo(devInfo, selectedItem, ref devInfoData))
            {
                Win32API.SpPropChangeParams propChange = new Win32API.SpPropChangeParams();
                propChange.ClassInstallHeader.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32API.SpClassInstallHeader));
                propChange.ClassInstallHeader.InstallFunction = Win32API.DIF_PROPERTYCHANGE;
                propChange.Scope = Win32API.DICS_FLAG_CONFIGSPECIFIC;
                propChange.StateChange = enable ? Win32API.DICS_ENABLE : Win32API.DICS_DISABLE;
                // The size passed is that of the whole SpPropChangeParams, while the header's
                // cbSize holds only the header size, as SetupDiSetClassInstallParams expects.
                if (Win32API.SetupDiSetClassInstallParams(devInfo, ref devInfoData, ref propChange, System.Runtime.InteropServices.Marshal.SizeOf(propChange)))
                {
                    oret = Win32API.SetupDiCallClassInstaller(Win32API.DIF_PROPERTYCHANGE, devInfo, ref devInfoData);
                    if (!oret && Logger.DBG)
                    {
                        uint code = Win32API.GetLastError();
                        Logger.Dbg(TAG, $"StateChange error|SetupDiCallClassInstaller, lastError={code}(0x{code:X})");
                    }
                }
                else
                {
                    if (Logger.DBG)
                    {
                        uint code = Win32API.GetLastError();
                        Logger.Dbg(TAG, $"StateChange error|SetupDiSetClassInstallParams, lastError={code}(0x{code:X})");
                    }
                }
            }
            else
            {
                if (Logger.DBG)
                {
                    uint code = Win32API.GetLastError();
                    Logger.Dbg(TAG, $"StateChange error|SetupDiEnumDeviceInfo, lastError={code}(0x{code:X})");
                }
            }

            Logger.Dbg(TAG, $"StateChange leave|bret={oret}");

            return oret;
        }

        /// <summary>
        /// 注册服务控制事件(processing Service Control Request)
        /// </summary>
        /// <param name="name"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public static IntPtr RegisterServiceCtrlHandler(string name, Win32API.ServiceControlHandlerEx callback)
        {
            Logger.Dbg(TAG, $"RegisterServiceCtrlHandler enter|name={name}, callback={callback}");

            IntPtr oret = IntPtr.Zero;
            try
            {
                // Registers the callback for the named service with a zero context. A zero handle
                // means failure, and an exception from the call is logged and leaves the result as
                // IntPtr.Zero.
                oret = Win32API.RegisterServiceCtrlHandlerEx(name, callback, IntPtr.Zero);
                if ((Environment.Is64BitOperatingSystem ? oret.ToInt64() : oret.ToInt32()) == 0)
                {
                    if (Logger.DBG)
                    {
                        uint code = Win32API.GetLastError();
                        Logger.Dbg(TAG, $"RegisterServiceCtrlHandler leave|GetLastError, lastError={code}(0x{code:X})");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
            }

            Logger.Dbg(TAG, $"RegisterServiceCtrlHandler leave|pret={oret}");

            return oret;
        }

        /// <summary>
        /// 登记设备不同通知
        /// </summary>
        /// <param name="sshStatusHandle"></param>
        /// <returns></returns>
        static public IntPtr RegisterDeviceNotification(IntPtr sshStatusHandle)
        {
            Logger.Dbg(TAG, $"RegisterDeviceNotification enter|sshStatusHandle={sshStatusHandle}");

            IntPtr oret = IntPtr.Zero;
            try
            {
                // The filter sets only its size and device type. The returned handle is the one
                // UnregisterNotification takes.
                Win32API.DEV_BROADCAST_DEVICEINTERFACE DBI = new Win32API.DEV_BROADCAST_DEVICEINTERFACE();
                DBI.dbcc_size = System.Runtime.InteropServices.Marshal.SizeOf(DBI);
                DBI.dbcc_reserved = 0;
                DBI.dbcc_devicetype = Win32API.DBT_DEVTYP_DEVICEINTERFACE;
                oret = Win32API.RegisterDeviceNotification(sshStatusHandle, DBI, Win32API.DBT_DEVTYP_DEVICEINTERFACE);
                if ((Environment.Is64BitOperatingSystem ? oret.ToInt64() : oret.ToInt32()) == 0)
                {
                    if (Logger.DBG)
                    {
                        uint code = Win32API.GetLastError();
                        Logger.Dbg(TAG, $"RegisterDeviceNotification leave|GetLastError, lastError={code}(0x{code:X})");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Err(TAG, e.ToString());
            }

            Logger.Dbg(TAG, $"RegisterDeviceNotification leave|pret={oret}");

            return oret;
        }
        static public void UnregisterNotification(IntPtr hDevNotify)
        {
            Logger.Dbg(TAG, $"UnregisterNotification enter|hDevNotify={hDevNotify}");

            try
            {
                // Exceptions are swallowed and the API's return value is ignored, so a failed
                // unregister is silent.
                Win32API.UnregisterDeviceNotification(hDevNotify);
            }
            catch (Exception)
            {
            }

            Logger.Dbg(TAG, $"UnregisterNotification leave|");
        }

        /// <summary>
        /// 查询服务状态指示
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool QueryServiceStatus(IntPtr handle, ref Win32API.ServiceStatus status)
        {
            Logger.Dbg(TAG, $"QueryServiceStatus enter|handle={handle}, status={status}");

            bool oret = false;

            // The API fills status through the ref. The last error is logged only on failure with
            // debug logging on.
            oret = Win32API.QueryServiceStatus(handle, ref status);
            if (!oret && Logger.DBG)
            {
                uint code = Win32API.GetLastError();
                Logger.Dbg(TAG, $"QueryServiceStatus debug|err={code}(0x{code:X})");
            }

            Logger.Dbg(TAG, $"QueryServiceStatus leave|bret={oret}");

            return oret;
        }
        /// <summary>
        /// 设置服务状态
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool SetServiceStatus(IntPtr handle, ref Win32API.ServiceStatus status)
        {
            Logger.Dbg(TAG, $"SetServiceStatus enter|handle={handle}, status={status}");

            bool oret = false;

            // status is passed by ref to report the caller's service state for handle; the result
            // is the API's success flag.
            oret = Win32API.SetServiceStatus(handle, ref status);
            if (!oret && Logger.DBG)
            {
                uint code = Win32API.GetLastError();
                Logger.Dbg(TAG, $"SetServiceStatus debug|SetServiceStatus, lastError={code}(0x{code:X})");
            }

            Logger.Dbg(TAG, $"SetServiceStatus leave|bret={oret}");

            return oret;
        }
    }
}
