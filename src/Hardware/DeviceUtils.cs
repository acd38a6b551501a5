/*
 * Builds an in-memory tree of one USB host controller and everything attached to it, using
 * SetupAPI calls and USB hub IOCTLs through Win32API. CreateUsbController resolves the
 * controller's interface path and hands it to CreateUsbHub. CreateUsbHub finds the root hub, reads
 * its port count and calls CreateNodeAtPortNo for each port. CreateNodeAtPortNo either recurses
 * into CreateUsbHub for an attached hub or builds a leaf through CreateUsbDevice. Each node passes
 * through CreateDevCore, which opens the given path and fills in descriptors, strings and registry
 * properties. The three public builders serialize on one shared lock, and since C# locks are
 * reentrant, the recursion on the same thread does not block itself.
 */
using Evdevan.Utils;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Hardware
{
    /// <summary>
    /// Every member is static. Each builder takes a node object the caller has already constructed,
    /// fills it in place and returns it, so the caller chooses the concrete DeviceCore subtype.
    /// </summary>
    public class DeviceUtils
    {
        /** The TAG. */
        private static readonly string TAG = "DeviceUtils";
        /// <summary>
        /// Passed as wIndex in every descriptor request built here; for string descriptors this
        /// selects the language of the returned text.
        /// </summary>
        private static readonly short UsbSetupPacketIndex = 0x0409; //english
        /// <summary>
        /// Prepended to the names returned by the root-hub-name and node-connection-name IOCTLs so
        /// that CreateFile can open them as device paths.
        /// </summary>
        private static readonly string StrDevicePathPrefix = "\\\\?\\";
        /// <summary>
        /// Replaces StrStandardUsbHub as the description only when the root hub name query succeeds
        /// with a non-empty name.
        /// </summary>
        private static readonly string StrRootHub = "Usb Root Hub";
        /// <summary>
        /// Assigned to every hub node first, and kept for hubs reached through a port.
        /// </summary>
        private static readonly string StrStandardUsbHub = "Standard USB Hub";
        /// <summary>
        /// Template for a zero-filled request buffer. Dividing 2048 by the platform character size
        /// makes the character payload 2048 bytes, for example 1024 chars of 2 bytes, so
        /// StringToHGlobalAuto yields at least 2048 zeroed bytes for the descriptor IOCTLs.
        /// </summary>
        private static readonly string ZeroString = new string('\0', 2048 / Marshal.SystemDefaultCharSize);

        /// <summary>
        /// Shared by the three public builders. Monitor locks are reentrant, so CreateUsbHub can
        /// take it again through CreateNodeAtPortNo on the same thread, while other threads wait
        /// for the whole walk.
        /// </summary>
        private static readonly object m_oLock = new object();

        /// <summary>
        /// Builds the controller node for the index-th present interface of the class in
        /// rootHub.Guid, then attaches its root hub as a child. Throws when the interface set can't
        /// be opened, when the index has no interface, or when the hub step fails; other lookup
        /// failures are only logged.
        /// </summary>
        public static HostController CreateUsbController(HostController ctl, DeviceCore parent, int index)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbController enter" +
                ("|ctl=" + (ctl?.ToString())) + ", parent=" + (parent?.ToString()) + ", index=" + index);
            }

            HostController rootHub = ctl;

            lock (m_oLock)
            {
                // Called with a null path, so CreateDevCore only records the parent and PortNo =
                // index and returns without touching hardware; the controller's path is found
                // below.
                rootHub = (HostController)CreateDevCore(rootHub, parent, null, index, null);

                // Lists only present devices that expose the interface class in rootHub.Guid; the
                // returned set must be released with SetupDiDestroyDeviceInfoList.
                IntPtr h = Win32API.SetupDiGetClassDevs(ref rootHub.Guid, 0, IntPtr.Zero, Win32API.DIGCF_PRESENT | Win32API.DIGCF_DEVICEINTERFACE);
                // Compares the handle with INVALID_HANDLE_VALUE at the OS word width; the same
                // test is repeated for every CreateFile and SetupDiGetClassDevs result in this
                // class.
                if (((Environment.Is64BitOperatingSystem == true) ? (h.ToInt64()) : (h.ToInt32())) == Win32API.INVALID_HANDLE_VALUE)
                {
                    // GetLastError is read first, so the code of the failed call is captured
                    // before any logging runs.
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbController error|SetupDiGetClassDevs" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                    throw new Exception("No found host controller!");
                }

                Win32API.SpDeviceInterfaceData pDeviceInterfaceData = new Win32API.SpDeviceInterfaceData();
                // cbSize must hold the marshalled size before the enumerate call, otherwise
                // SetupAPI rejects the structure.
                pDeviceInterfaceData.cbSize = Marshal.SizeOf(typeof(Win32API.SpDeviceInterfaceData));
                //Returns an SP_DEVICE_INTERFACE_DATA structure that defines a device interface in a device information set.
                if (!Win32API.SetupDiEnumDeviceInterfaces(h, IntPtr.Zero, ref rootHub.Guid, index, ref pDeviceInterfaceData))
                {
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbController error|SetupDiEnumDeviceInterfaces" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                    // The set is destroyed before throwing, since nothing later releases it on
                    // this path.
                    Win32API.SetupDiDestroyDeviceInfoList(h);
                    throw new Exception("No found host controller!");
                }

                rootHub.InterfaceClassGuid = pDeviceInterfaceData.InterfaceClassGuid;

                Win32API.SpDeviceInterfaceDetailData deviceInterfaceDetailData = new Win32API.SpDeviceInterfaceDetailData();
                // The detail struct cbSize must be the fixed header size SetupAPI expects, not the
                // marshalled size: 8 in a 64-bit process, 4 plus one character in a 32-bit one.
                deviceInterfaceDetailData.cbSize = (Environment.Is64BitProcess) ? (8) : (4 + Marshal.SystemDefaultCharSize);

                // Receives the device that owns the interface; it is the key for the registry
                // property reads below.
                Win32API.SpDevInfoData pDevInfoData = new Win32API.SpDevInfoData();
                pDevInfoData.cbSize = Marshal.SizeOf(typeof(Win32API.SpDevInfoData));
                pDevInfoData.classGuid = Guid.Empty;
                pDevInfoData.devInst = 0;
                pDevInfoData.reserved = IntPtr.Zero;

                int pDeviceInterfaceDetailDataBufferSize = 2048;
                int pRequiredSize = 0;

                // On success the detail struct carries the controller's interface path, which
                // becomes the path CreateUsbHub opens to look for the root hub.
                bool bRet = Win32API.SetupDiGetDeviceInterfaceDetail(h, ref pDeviceInterfaceData, ref deviceInterfaceDetailData, pDeviceInterfaceDetailDataBufferSize, ref pRequiredSize, ref pDevInfoData);
                if (bRet == true)
                {
                    rootHub.DevicePath = deviceInterfaceDetailData.DevicePath;

                    // One builder is reused for all three reads; each successful call overwrites
                    // its contents, so the text is copied out right after each read.
                    StringBuilder sb = new StringBuilder() { Capacity = 1000 };
                    // The friendly name is preferred, and the plain device description is tried
                    // only if it can't be read; DeviceDescription stays unchanged if both fail.
                    if (Win32API.SetupDiGetDeviceRegistryProperty(h, ref pDevInfoData, Win32API.SPDRP_FRIENDLYNAME, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        rootHub.DeviceDescription = sb.ToString();
                    }
                    else if (Win32API.SetupDiGetDeviceRegistryProperty(h, ref pDevInfoData, Win32API.SPDRP_DEVICEDESC, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        rootHub.DeviceDescription = sb.ToString();
                    }

                    // SPDRP_DRIVER yields the driver key, stored in DriverKey just as
                    // CreateDevCore does for devices below a hub.
                    if (Win32API.SetupDiGetDeviceRegistryProperty(h, ref pDevInfoData, Win32API.SPDRP_DRIVER, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        rootHub.DriverKey = sb.ToString();
                    }
                }
                else
                {
                    // On failure DevicePath keeps the null that CreateDevCore left, and the hub
                    // step below runs with it.
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbController error|SetupDiCallClassInstaller" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                }

                // Released on both outcomes of the detail call, before the hub walk begins.
                Win32API.SetupDiDestroyDeviceInfoList(h);

                // Port chains are one-based text paths: controller index 0 gives "1", a device on
                // port 3 of its root hub gets "1-3", and port 2 of a hub plugged in there gets
                // "1-3-2".
                rootHub.PortChain = (index + 1).ToString();
                try
                {
                    UsbHub hub = new UsbHub();
                    // Created with index -1, so CreateUsbHub appends no suffix and the root hub's
                    // PortChain equals the controller's, for example "1".
                    hub = (UsbHub)CreateUsbHub(hub, rootHub, -1, null, rootHub.DevicePath);
                    rootHub.ChildDevices.Add(hub);
                }
                catch (Exception ex)
                {
                    // Logged and then thrown on, so a controller whose root hub can't be built
                    // yields no tree to the caller.
                    Logger.Err(TAG, ex.ToString());
                    throw ex;
                }
                
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbController leave" +
                ("|oret=" + (rootHub?.ToString())));
            }

            return rootHub;
        }

        /// <summary>
        /// Fills a hub node from devicePath. If that path answers the root-hub-name query, it
        /// switches to the root hub's path; it then reads the port count and builds one child per
        /// port. Throws only when devicePath can't be opened; failures of later queries are logged
        /// and leave PortCount as it was.
        /// </summary>
        public static UsbHub CreateUsbHub(UsbHub hub, DeviceCore parent, int index, Win32API.UsbDeviceDescriptor deviceDescriptor, string devicePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbHub enter" +
                ("|hub=" + (hub?.ToString())) + ", parent=" + (parent?.ToString()) + ", index=" + index +
                ", deviceDescriptor=" + (deviceDescriptor?.ToString()) + ", devicePath=" + devicePath);
            }

            UsbHub usbHub = hub;

            lock (m_oLock)
            {
                // PortNo is recorded as -1 here; for hubs reached through a port,
                // CreateNodeAtPortNo later overwrites it from the connection data.
                usbHub = (UsbHub)CreateDevCore(usbHub, parent, deviceDescriptor, -1, devicePath);
                usbHub.DeviceDescription = StrStandardUsbHub;
                usbHub.DevicePath = devicePath;
                // The suffix is added only when index is greater than zero. The root hub (index
                // -1) shares its parent's chain, while a hub on port 4 under chain "1" becomes
                // "1-4".
                usbHub.PortChain = parent.PortChain + ((index > 0) ? "-" + index : String.Empty);

                // h stays open through the node information query and is closed before the port
                // loop.
                IntPtr h = Win32API.CreateFile(devicePath, Win32API.GENERIC_WRITE, Win32API.FILE_SHARE_WRITE, IntPtr.Zero, Win32API.OPEN_EXISTING, 0, IntPtr.Zero);
                if (((Environment.Is64BitOperatingSystem == true) ? (h.ToInt64()) : (h.ToInt32())) == Win32API.INVALID_HANDLE_VALUE)
                {
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbHub error|CreateFile" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                    throw new Exception("No found port at " + index + "!");
                }

                // A single unmanaged block of the marshalled UsbRootHubName size serves as both
                // input and output; DeviceIoControl writes its reply back into it.
                int nBytes = Marshal.SizeOf(typeof(Win32API.UsbRootHubName));
                int nBytesReturned = -1;

                IntPtr rootHubName = Marshal.AllocHGlobal(nBytes);

                bool bRet = false;

                bRet = Win32API.DeviceIoControl(h, Win32API.IOCTL_USB_GET_ROOT_HUB_NAME, rootHubName, nBytes, rootHubName, nBytes, out nBytesReturned, IntPtr.Zero);
                if (bRet == true)
                {
                    // A successful reply with a non-empty name marks the node as a root hub and
                    // redirects DevicePath to that name. The node query and port loop below then
                    // open the root hub instead of devicePath; otherwise DevicePath stays as
                    // passed.
                    Win32API.UsbRootHubName rootHub = (Win32API.UsbRootHubName)Marshal.PtrToStructure(rootHubName, typeof(Win32API.UsbRootHubName));

                    //Root hubs
                    if (rootHub.ActualLength > 0)
                    {
                        usbHub.IsRootHub = true;
                        usbHub.DeviceDescription = StrRootHub;
                        usbHub.DevicePath = StrDevicePathPrefix + rootHub.RootHubName;
                    }
                }
                else
                {
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbHub error|DeviceIoControl" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                }

                // Freed on both outcomes, after any reply has been copied into a managed struct.
                Marshal.FreeHGlobal(rootHubName);

                // Opens usbHub.DevicePath, which after the step above is either the root hub path
                // or the original devicePath.
                IntPtr hubHandle = Win32API.CreateFile(usbHub.DevicePath, Win32API.GENERIC_WRITE, Win32API.FILE_SHARE_WRITE, IntPtr.Zero, Win32API.OPEN_EXISTING, 0, IntPtr.Zero);
                if (((Environment.Is64BitOperatingSystem == true) ? (hubHandle.ToInt64()) : (hubHandle.ToInt32())) != Win32API.INVALID_HANDLE_VALUE)
                {
                    Win32API.UsbNodeInformation nodeInformation = new Win32API.UsbNodeInformation();
                    // NodeType is preset to UsbHub before marshalling, so the IOCTL input names
                    // the kind of node being asked about.
                    nodeInformation.NodeType = Win32API.UsbHubNode.UsbHub;

                    nBytes = Marshal.SizeOf(typeof(Win32API.UsbNodeInformation));

                    IntPtr nodeInformationIntPtr = Marshal.AllocHGlobal(nBytes);
                    Marshal.StructureToPtr(nodeInformation, nodeInformationIntPtr, true);

                    bRet = Win32API.DeviceIoControl(hubHandle, Win32API.IOCTL_USB_GET_NODE_INFORMATION, nodeInformationIntPtr, nBytes, nodeInformationIntPtr, nBytes, out nBytesReturned, IntPtr.Zero);
                    if (bRet == true)
                    {
                        usbHub.NodeInformation = (Win32API.UsbNodeInformation)Marshal.PtrToStructure(nodeInformationIntPtr, typeof(Win32API.UsbNodeInformation));

                        // PortCount comes from bNumberOfPorts in the hub descriptor; for example,
                        // 4 makes the loop below visit ports 1 through 4.
                        usbHub.IsBusPowered = usbHub.NodeInformation.HubInformation.HubIsBusPowered;
                        usbHub.PortCount = usbHub.NodeInformation.HubInformation.HubDescriptor.bNumberOfPorts;
                    }
                    else
                    {
                        // On failure IsBusPowered and PortCount keep whatever values they had, and
                        // the port loop runs over that PortCount.
                        uint lastError = Win32API.GetLastError();
                        Logger.Err(TAG, "CreateUsbHub error|DeviceIoControl, 2" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                    }

                    Marshal.FreeHGlobal(nodeInformationIntPtr);

                    // The hub handle is closed here; each port lookup opens its own handle on the
                    // same path.
                    Win32API.CloseHandle(hubHandle);
                }
                else
                {
                    uint lastError = Win32API.GetLastError();
                    Logger.Err(TAG, "CreateUsbHub error|CreateFile, 2" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                }

                Win32API.CloseHandle(h);

                // Ports are numbered from 1 to PortCount inclusive. If building one port throws,
                // the error is logged, that port gets no child, and the loop continues with the
                // next port.
                for (int i = 1; i <= usbHub.PortCount; i++)
                {
                    try
                    {
                        // For a hub on this port, this recurses through CreateNodeAtPortNo into
                        // CreateUsbHub, so the tree is built depth-first while m_oLock is held.
                        usbHub.ChildDevices.Add(CreateNodeAtPortNo(usbHub, i, usbHub.DevicePath));
                    }
                    catch (Exception ex)
                    {
                        Logger.Err(TAG, ex.ToString());
                    }
                }
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbHub leave" +
                ("|oret=" + (usbHub?.ToString())));
            }

            return usbHub;
        }

        /// <summary>
        /// Builds a leaf node. CreateDevCore reads its descriptors through the parent hub at
        /// connection index portNo, then PortChain extends the parent's chain, so "1-3" with port 2
        /// gives "1-3-2".
        /// </summary>
        public static UsbDevice CreateUsbDevice(UsbDevice dev, DeviceCore parent, Win32API.UsbDeviceDescriptor deviceDescriptor, int portNo, string devicePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbDevice enter" +
                ("|dev=" + (dev?.ToString())) + ", parent=" + (parent?.ToString()) +
                ", deviceDescriptor=" + (deviceDescriptor?.ToString()) + ", portNo=" + portNo + ", devicePath=" + devicePath);
            }

            UsbDevice usbDevice = dev;

            lock (m_oLock)
            {
                // With a null devicePath, as for an empty port, CreateDevCore records only the
                // given fields and skips all hardware queries.
                usbDevice = (UsbDevice)CreateDevCore(usbDevice, parent, deviceDescriptor, portNo, devicePath);

                usbDevice.PortChain = parent.PortChain + "-" + portNo;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateUsbDevice leave" +
                ("|oret=" + (usbDevice?.ToString())));
            }

            return usbDevice;
        }

        /// <summary>  
        /// CreateDevCore.  
        /// </summary>
        /// <param name="devCore">devCore</param>
        /// <param name="parent">parent</param>
        /// <param name="deviceDescriptor">deviceDescriptor</param>
        /// <param name="adapterNumber">adapterNumber</param>
        /// <param name="devicePath">devicePath</param>
        /// <returns>DeviceCore</returns>
        private static DeviceCore CreateDevCore(DeviceCore devCore, DeviceCore parent, Win32API.UsbDeviceDescriptor deviceDescriptor, int adapterNumber, string devicePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateDevCore enter" +
                ("|devCore=" + (devCore?.ToString())) + ", parent=" + (parent?.ToString()) +
                ", deviceDescriptor=" + (deviceDescriptor?.ToString()) + ", adapterNumber=" + adapterNumber + ", devicePath=" + devicePath);
            }

            // Fills the node in place and returns it: it records the parent, PortNo, descriptor
            // and path, then, if the path opens, reads the configuration descriptor set for
            // connection adapterNumber, the strings the device descriptor points to, and the
            // driver key with its registry properties. The handle stays open until all three reads
            // are done.
            DeviceCore device = devCore;

            device.ParentDevice = parent;
            device.PortNo = adapterNumber;
            device.DeviceDescriptor = deviceDescriptor;
            device.DevicePath = devicePath;

            // An empty path leaves nothing to query, as for the controller and for empty ports;
            // the node keeps only the fields set above.
            if (String.IsNullOrEmpty(devicePath) == true)
            {
                Logger.Err(TAG, "CreateDevCore leave|2" +
                (", oret=" + (device?.ToString())));
                return device;
            }

            // For devices, devicePath is the parent hub's path, so adapterNumber acts as the port
            // index on that hub.
            IntPtr handle = Win32API.CreateFile(devicePath, Win32API.GENERIC_WRITE, Win32API.FILE_SHARE_WRITE, IntPtr.Zero, Win32API.OPEN_EXISTING, 0, IntPtr.Zero);

            if (((Environment.Is64BitOperatingSystem == true) ? (handle.ToInt64()) : (handle.ToInt32())) == Win32API.INVALID_HANDLE_VALUE)
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "CreateDevCore leave|3" +
                (", oret=" + (device?.ToString())) + ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                return device;
            }

            // nBytes is the whole request buffer: the UsbDescriptorRequest header followed by the
            // space the descriptor data can fill.
            uint nBytes = 2048;

            Win32API.UsbDescriptorRequest stringDescReq = new Win32API.UsbDescriptorRequest();
            stringDescReq.ConnectionIndex = adapterNumber;
            // In a USB GET_DESCRIPTOR setup packet, the high byte of wValue is the descriptor type
            // and the low byte its index. Type 2 with index 0 asks for the first configuration
            // descriptor, which is read below as UsbConfigurationDescriptor.
            stringDescReq.SetupPacket.wValue = (0x200 | 0x00);
            // wLength asks for everything that fits after the header, so header plus data never
            // exceeds the 2048-byte buffer; a 12-byte header, for example, would leave wLength at
            // 2036.
            stringDescReq.SetupPacket.wLength = (short)(nBytes - Marshal.SizeOf(typeof(Win32API.UsbDescriptorRequest)));
            stringDescReq.SetupPacket.wIndex = UsbSetupPacketIndex;

            IntPtr requestIntPtr = Marshal.StringToHGlobalAuto(ZeroString);
            // The request header is written at the start of the zeroed block, and the reply data
            // follows that header in the same block.
            Marshal.StructureToPtr(stringDescReq, requestIntPtr, true);

            bool bRet = false;
            int nBytesReturned;

            bRet = Win32API.DeviceIoControl(handle, Win32API.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, requestIntPtr, (int)nBytes, requestIntPtr, (int)nBytes, out nBytesReturned, IntPtr.Zero);
            // Parsing starts only when the reply holds at least the header plus a full
            // configuration descriptor; otherwise the buffer is just freed and the string and
            // driver key lookups still run.
            if (bRet == true && nBytesReturned >= Marshal.SizeOf(stringDescReq) + Marshal.SizeOf(typeof(Win32API.UsbConfigurationDescriptor)))
            {
                Int64 offset = (Environment.Is64BitOperatingSystem) ? (requestIntPtr.ToInt64()) : (requestIntPtr.ToInt32());
                // dataEnd is the first byte past the valid reply data, capped at the buffer size.
                // FitsInBuffer checks each structure against it, so with 60 bytes returned nothing
                // ending past start+60 is read.
                Int64 dataEnd = offset + Math.Min(nBytesReturned, (int)nBytes);
                // The descriptors begin right after the request header, so the header's marshalled
                // size is the offset to them.
                IntPtr ptrUsbConfigurationDescriptor = new IntPtr(offset + Marshal.SizeOf(stringDescReq));

                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "CreateDevCore debug|ConfigurationDescriptor" +
                        ", ptr=" + ptrUsbConfigurationDescriptor + ", sizeof(UsbConfigurationDescriptor)=" + Marshal.SizeOf(typeof(Win32API.UsbConfigurationDescriptor)));
                }
                Win32API.UsbConfigurationDescriptor usbConfigurationDescriptor = (Win32API.UsbConfigurationDescriptor)Marshal.PtrToStructure(ptrUsbConfigurationDescriptor, typeof(Win32API.UsbConfigurationDescriptor));
                device.ConfigurationDescriptor.Add(usbConfigurationDescriptor);

                // Descriptors are walked in sequence, moving the pointer by each structure's
                // marshalled size minus one, or by the full size for the interface descriptor.
                // These steps are tied to the struct layouts in Win32API, and any change there
                // shifts every later read.
                ptrUsbConfigurationDescriptor = MoveIntPtr(ptrUsbConfigurationDescriptor, "UsbConfigurationDescriptor", Marshal.SizeOf(typeof(Win32API.UsbConfigurationDescriptor)) - 1);

                if (Logger.DBG)
                {
                    Logger.Dbg(TAG, "CreateDevCore debug|Interface" +
                        ", ptr=" + ptrUsbConfigurationDescriptor);
                }
                // Reads one interface descriptor per iteration, up to bNumInterface, each followed
                // by its optional HID descriptor and its endpoints. The loop also stops when the
                // next interface descriptor would run past dataEnd.
                for (int nii = 0; nii < usbConfigurationDescriptor.bNumInterface && FitsInBuffer(ptrUsbConfigurationDescriptor, typeof(Win32API.UsbInterfaceDescriptor), dataEnd); nii++)
                {
                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "CreateDevCore debug|Interface" +
                        ", nii=" + nii + ", ptr=" + ptrUsbConfigurationDescriptor + ", sizeof(UsbInterfaceDescriptor)=" + Marshal.SizeOf(typeof(Win32API.UsbInterfaceDescriptor)));
                    }
                    Win32API.UsbInterfaceDescriptor usbInterfaceDescriptor = (Win32API.UsbInterfaceDescriptor)Marshal.PtrToStructure(ptrUsbConfigurationDescriptor, typeof(Win32API.UsbInterfaceDescriptor));
                    device.InterfaceDescriptor.Add(usbInterfaceDescriptor);

                    ptrUsbConfigurationDescriptor = MoveIntPtr(ptrUsbConfigurationDescriptor, "UsbInterfaceDescriptor", Marshal.SizeOf(typeof(Win32API.UsbInterfaceDescriptor)));

                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "CreateDevCore debug|InterfaceSubClass" +
                        ", ptr=" + ptrUsbConfigurationDescriptor);
                    }
                    // HID descriptors are read only for the HID interface class (3), which carries
                    // one whatever its bInterfaceSubClass (0 unless it is a boot device).
                    for (int isci = 0; usbInterfaceDescriptor.bInterfaceClass == (byte)Win32API.UsbDeviceClass.HID && isci < 1 && FitsInBuffer(ptrUsbConfigurationDescriptor, typeof(Win32API.HidDescriptor), dataEnd); isci++)
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CreateDevCore debug|InterfaceSubClass" +
                            ", isci=" + isci + ", ptr=" + ptrUsbConfigurationDescriptor + ", sizeof(HidDescriptor)=" + Marshal.SizeOf(typeof(Win32API.HidDescriptor)));
                        }
                        // Read only when it fits before dataEnd; the pointer then moves past it so
                        // that the endpoint loop starts at the next descriptor.
                        Win32API.HidDescriptor hidDescriptor = (Win32API.HidDescriptor)Marshal.PtrToStructure(ptrUsbConfigurationDescriptor, typeof(Win32API.HidDescriptor));
                        device.HidDescriptor.Add(hidDescriptor);

                        ptrUsbConfigurationDescriptor = MoveIntPtr(ptrUsbConfigurationDescriptor, "HidDescriptor", Marshal.SizeOf(typeof(Win32API.HidDescriptor)) - 1);
                    }

                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "CreateDevCore debug|Endpoints" +
                        ", ptr=" + ptrUsbConfigurationDescriptor);
                    }
                    // Reads up to bNumEndpoints endpoint descriptors for this interface, for
                    // example 2 for one IN and one OUT endpoint, stopping early at dataEnd; the
                    // pointer is left where the next interface descriptor is expected.
                    for (int nei = 0; nei < usbInterfaceDescriptor.bNumEndpoints && FitsInBuffer(ptrUsbConfigurationDescriptor, typeof(Win32API.UsbEndpointDescriptor), dataEnd); nei++)
                    {
                        if (Logger.DBG)
                        {
                            Logger.Dbg(TAG, "CreateDevCore debug|Endpoints" +
                            ", nei=" + nei + ", ptr=" + ptrUsbConfigurationDescriptor + ", sizeof(UsbEndpointDescriptor)=" + Marshal.SizeOf(typeof(Win32API.UsbEndpointDescriptor)));
                        }
                        Win32API.UsbEndpointDescriptor usbEndpointDescriptor = (Win32API.UsbEndpointDescriptor)Marshal.PtrToStructure(ptrUsbConfigurationDescriptor, typeof(Win32API.UsbEndpointDescriptor));
                        device.EndpointDescriptor.Add(usbEndpointDescriptor);

                        ptrUsbConfigurationDescriptor = MoveIntPtr(ptrUsbConfigurationDescriptor, "UsbEndpointDescriptor", Marshal.SizeOf(typeof(Win32API.UsbEndpointDescriptor)) - 1);
                    }

                    if (Logger.DBG)
                    {
                        Logger.Dbg(TAG, "CreateDevCore debug" +
                        "|ptr=" + ptrUsbConfigurationDescriptor);
                    }
                }
            }

            // Freed whether or not the descriptor reply could be parsed.
            Marshal.FreeHGlobal(requestIntPtr);

            // String lookups need the device descriptor from the connection data, so nodes given a
            // null descriptor, such as the root hub and empty ports, get none. A string index of 0
            // means the device has no such string, so it is skipped.
            if (device.DeviceDescriptor != null)
            {
                if (device.DeviceDescriptor.iManufacturer > 0)
                {
                    // Uses the still-open handle on the parent hub; an empty string comes back if
                    // the request fails.
                    device.Manufacturer = GetDevCoreInfoByInfoId(handle, adapterNumber, device.DeviceDescriptor.iManufacturer);
                }

                if (device.DeviceDescriptor.iSerialNumber > 0)
                {
                    device.SerialNumber = GetDevCoreInfoByInfoId(handle, adapterNumber, device.DeviceDescriptor.iSerialNumber);
                }

                if (device.DeviceDescriptor.iProduct > 0)
                {
                    device.Product = GetDevCoreInfoByInfoId(handle, adapterNumber, device.DeviceDescriptor.iProduct);
                }
            }

            Win32API.UsbNodeConnectionDriverKeyName driverKey = new Win32API.UsbNodeConnectionDriverKeyName();

            nBytes = (uint)Marshal.SizeOf(typeof(Win32API.UsbNodeConnectionDriverKeyName));

            IntPtr driverKeyIntPtr = Marshal.AllocHGlobal((int)nBytes);

            // The request names the port by adapterNumber, and the same block receives the reply
            // holding the driver key name.
            driverKey.ConnectionIndex = adapterNumber;
            Marshal.StructureToPtr(driverKey, driverKeyIntPtr, true);

            bRet = Win32API.DeviceIoControl(handle, Win32API.IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME, driverKeyIntPtr, (int)nBytes, driverKeyIntPtr, (int)nBytes, out nBytesReturned, IntPtr.Zero);
            if (bRet == true)
            {
                driverKey = (Win32API.UsbNodeConnectionDriverKeyName)Marshal.PtrToStructure(driverKeyIntPtr, typeof(Win32API.UsbNodeConnectionDriverKeyName));

                device.DriverKey = driverKey.DriverKeyName;
                // Looks up the device node whose driver key matches and copies its description,
                // location and instance id into the node.
                GetRegistryPropertyByKeyName(device.DriverKey, device);
            }
            else
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "CreateDevCore error|DeviceIoControl" +
                ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
            }

            Marshal.FreeHGlobal(driverKeyIntPtr);

            // Closed only after the descriptor, string and driver key requests, which all go
            // through it.
            Win32API.CloseHandle(handle);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateDevCore leave" +
                ("|oret=" + (device?.ToString())));
            }

            return device;
        }

        private static IntPtr MoveIntPtr(IntPtr ptr, string name, int step)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "MoveIntPtr debug|name=" + name + ", step=" + step);
            }

            // The arithmetic is done in 64 bits, so it works for both process widths; name and
            // step are used only for logging.
            return (IntPtr)((long)ptr + step);
        }

        private static bool FitsInBuffer(IntPtr ptr, Type structType, long end)
        {
            // True when a structure of the given type starting at ptr ends no later than end; a
            // 9-byte struct at start+52 fits when end is start+61, but not when it is start+60.
            return (long)ptr + Marshal.SizeOf(structType) <= end;
        }

        /// <summary>  
        /// Gets the Dev core info by info Id.  
        /// </summary>  
        /// <param name="handle">The handle.</param>  
        /// <param name="adapterNumber">The adapterNumber.</param>  
        /// <param name="infoId">The info infoId.</param>
        /// <returns>The DevCore info.</returns>  
        private static string GetDevCoreInfoByInfoId(IntPtr handle, int adapterNumber, int infoId)
        {
            // Requests string descriptor infoId of the device at connection adapterNumber through
            // the open hub handle and returns its text; the result stays empty if the request
            // fails.
            string infoString = String.Empty;
            uint nBytes = 2048;

            Win32API.UsbDescriptorRequest stringDescReq = new Win32API.UsbDescriptorRequest();

            stringDescReq.ConnectionIndex = adapterNumber;
            // Type 3 in the high byte asks for a string descriptor and the low byte is its index,
            // so iProduct 2 gives wValue 0x302.
            stringDescReq.SetupPacket.wValue = (short)((0x300) + infoId);
            stringDescReq.SetupPacket.wLength = (short)(nBytes - Marshal.SizeOf(stringDescReq));
            stringDescReq.SetupPacket.wIndex = UsbSetupPacketIndex;

            IntPtr requestIntPtr = Marshal.StringToHGlobalAuto(ZeroString);
            Marshal.StructureToPtr(stringDescReq, requestIntPtr, true);

            int nBytesReturned;

            bool bRet = Win32API.DeviceIoControl(handle, Win32API.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, requestIntPtr, (int)nBytes, requestIntPtr, (int)nBytes, out nBytesReturned, IntPtr.Zero);
            if (bRet == true)
            {
                Int64 offset = (Environment.Is64BitOperatingSystem) ? (requestIntPtr.ToInt64()) : (requestIntPtr.ToInt32());
                // The string descriptor starts right after the request header in the shared
                // buffer, as in CreateDevCore.
                IntPtr ptrUsbStringDescriptor = new IntPtr(offset + Marshal.SizeOf(stringDescReq));
                Win32API.UsbStringDescriptor stringDesc = (Win32API.UsbStringDescriptor)Marshal.PtrToStructure(ptrUsbStringDescriptor, typeof(Win32API.UsbStringDescriptor));
                infoString = stringDesc.bString;
            }
            else
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "GetDevCoreInfoByInfoId error|DeviceIoControl" +
                ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
            }

            // Freed on both paths; memory from StringToHGlobalAuto is released with FreeHGlobal.
            Marshal.FreeHGlobal(requestIntPtr);

            return infoString;
        }

        private static void SetDeviceConnectionInfoEx(DeviceCore dev)
        {
            if (dev != null)
            {
                // Copies port, status, speed and flags from NodeConnectionInfo. This replaces the
                // PortNo of -1 that CreateUsbHub records for a hub child with the real connection
                // index; IsConnected is true only for Connected, and IsHub for any nonzero
                // DeviceIsHub.
                dev.PortNo = dev.NodeConnectionInfo.ConnectionIndex;
                dev.Status = dev.NodeConnectionInfo.ConnectionStatus.ToString();
                dev.Speed = dev.NodeConnectionInfo.Speed.ToString();
                dev.IsConnected = (dev.NodeConnectionInfo.ConnectionStatus == Win32API.UsbConnectionStatus.Connected);
                dev.IsHub = Convert.ToBoolean(dev.NodeConnectionInfo.DeviceIsHub);
            }
        }

        /// <summary>  
        /// CreateNodeAtPortNo.  
        /// </summary>  
        /// <param name="parent">parent</param>  
        /// <param name="portNo">portNo.</param>  
        /// <param name="devicePath">devicePath.</param>  
        /// <returns>DeviceCore</returns>  
        private static DeviceCore CreateNodeAtPortNo(DeviceCore parent, int portNo, string devicePath)
        {
            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateNodeAtPortNo enter|parent=" + (parent?.ToString()) + ", portNo=" + portNo + ", devicePath=" + devicePath);
            }

            // Opens the parent hub and asks about port portNo. It returns a recursed hub node, a
            // device node, or a bare node for an empty port. device stays null and is returned
            // when the hub can't be opened or when a hub's connection name can't be read.
            DeviceCore device = null;

            IntPtr handle = Win32API.CreateFile(devicePath, Win32API.GENERIC_WRITE, Win32API.FILE_SHARE_WRITE, IntPtr.Zero, Win32API.OPEN_EXISTING, 0, IntPtr.Zero);

            if (((Environment.Is64BitOperatingSystem == true) ? (handle.ToInt64()) : (handle.ToInt32())) == Win32API.INVALID_HANDLE_VALUE)
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "CreateNodeAtPortNo leave|CreateFile, 1" +
                ", oret=" + device?.ToString() + ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                return device;
            }

            bool FDeviceConnected = false;
            bool connectionStatusNoDevice = false;

            // Build a request block for IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX
            Win32API.UsbNodeConnectionInformationEx nodeConnection = new Win32API.UsbNodeConnectionInformationEx();
            // ConnectionIndex selects the port the IOCTL reports on; the same block carries back
            // the status and the device descriptor.
            nodeConnection.ConnectionIndex = portNo;

            int nBytes = Marshal.SizeOf(typeof(Win32API.UsbNodeConnectionInformationEx));

            IntPtr nodeConnectionIntPtr = Marshal.AllocHGlobal(nBytes);
            Marshal.StructureToPtr(nodeConnection, nodeConnectionIntPtr, true);

            int nBytesReturned;

            bool bRet = Win32API.DeviceIoControl(handle, Win32API.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, nodeConnectionIntPtr, nBytes, nodeConnectionIntPtr, nBytes, out nBytesReturned, IntPtr.Zero);
            if (bRet == true)
            {
                nodeConnection = (Win32API.UsbNodeConnectionInformationEx)Marshal.PtrToStructure(nodeConnectionIntPtr, typeof(Win32API.UsbNodeConnectionInformationEx));

                // Both flags stay false when the query fails.
                FDeviceConnected = (nodeConnection.ConnectionStatus == Win32API.UsbConnectionStatus.Connected);

                if (nodeConnection.ConnectionStatus == Win32API.UsbConnectionStatus.NoConnected)
                {
                    connectionStatusNoDevice = true;
                }
            }
            else
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "CreateNodeAtPortNo error|DeviceIoControl" +
                ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
            }

            Marshal.FreeHGlobal(nodeConnectionIntPtr);

            // If a device is connected to the hub, get information (like if it is also a hub)            
            if (FDeviceConnected == true || connectionStatusNoDevice == false)
            {
                // Reached for every outcome except a successful query reporting NoConnected,
                // including a failed query. Hub-class devices take the recursive path; all other
                // devices become leaves.
                if (nodeConnection.DeviceDescriptor.bDeviceClass == Win32API.UsbDeviceClass.Hub)
                {
                    // The connection name request gets its own block sized for
                    // UsbNodeConnectionName.
                    nBytes = Marshal.SizeOf(typeof(Win32API.UsbNodeConnectionName));

                    IntPtr nodeConnectionNameIntPtr = Marshal.AllocHGlobal(nBytes);
                    Marshal.StructureToPtr(nodeConnection, nodeConnectionNameIntPtr, true);

                    bRet = Win32API.DeviceIoControl(handle, Win32API.IOCTL_USB_GET_NODE_CONNECTION_NAME, nodeConnectionNameIntPtr, nBytes, nodeConnectionNameIntPtr, nBytes, out nBytesReturned, IntPtr.Zero);
                    if (bRet == true)
                    {
                        Win32API.UsbNodeConnectionName connectionName = (Win32API.UsbNodeConnectionName)Marshal.PtrToStructure(nodeConnectionNameIntPtr, typeof(Win32API.UsbNodeConnectionName));
                        // Build the full device name                        
                        String externalHubName = StrDevicePathPrefix + connectionName.NodeName;

                        device = new UsbHub();
                        // Recurses into CreateUsbHub with the external hub's full path and this
                        // port number, so all its ports are walked before this method returns.
                        device = CreateUsbHub((UsbHub)device, parent, portNo, nodeConnection.DeviceDescriptor, externalHubName);

                        // Set after CreateUsbHub returns, so that SetDeviceConnectionInfoEx sees
                        // this port's connection data.
                        device.NodeConnectionInfo = nodeConnection;

                        SetDeviceConnectionInfoEx(device);
                    }
                    else
                    {
                        uint lastError = Win32API.GetLastError();
                        Logger.Err(TAG, "CreateNodeAtPortNo error|DeviceIoControl, 2" +
                    ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                    }

                    Marshal.FreeHGlobal(nodeConnectionNameIntPtr);
                }
                else
                {
                    device = new UsbDevice();
                    // Passes the parent hub's path, so CreateDevCore queries this port's
                    // descriptors through the hub, using portNo as the connection index.
                    device = CreateUsbDevice((UsbDevice)device, parent, nodeConnection.DeviceDescriptor, portNo, devicePath);

                    device.NodeConnectionInfo = nodeConnection;

                    SetDeviceConnectionInfoEx(device);
                }
            }
            else
            {
                device = new UsbDevice();
                // Empty port: the null descriptor and path make CreateDevCore skip every hardware
                // query, leaving a bare node that records the port and its status.
                device = CreateUsbDevice((UsbDevice)device, parent, null, portNo, null);

                device.NodeConnectionInfo = nodeConnection;

                SetDeviceConnectionInfoEx(device);

                // Sets PortNo back to the requested port after SetDeviceConnectionInfoEx copied
                // ConnectionIndex into it.
                device.PortNo = portNo;
            }

            Win32API.CloseHandle(handle);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "CreateNodeAtPortNo leave|oret=" + (device?.ToString()));
            }

            return (device);
        }

        /// <summary>
        /// Scans present devices of all classes enumerated under "USB" for the one whose
        /// SPDRP_DRIVER value equals driverKeyName, ignoring case. It copies that device's
        /// description, location and instance id into devCore and stops at the first match.
        /// </summary>
        private static void GetRegistryPropertyByKeyName(string driverKeyName, DeviceCore devCore)
        {
            if (string.IsNullOrEmpty(driverKeyName) == true)
            {
                Logger.Err(TAG, "GetRegistryPropertyByKeyName error|driverKeyName, empty");
                return;
            }

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetRegistryPropertyByKeyName enter" +
                ("|driverKeyName=" + driverKeyName) + ", devCore=" + (devCore?.ToString()));
            }

            IntPtr infoSet = Win32API.SetupDiGetClassDevs(0, "USB", IntPtr.Zero, Win32API.DIGCF_PRESENT | Win32API.DIGCF_ALLCLASSES);
            if (((Environment.Is64BitOperatingSystem == true) ? (infoSet.ToInt64()) : (infoSet.ToInt32())) == Win32API.INVALID_HANDLE_VALUE)
            {
                uint lastError = Win32API.GetLastError();
                Logger.Err(TAG, "GetRegistryPropertyByKeyName error|SetupDiGetClassDevs" +
                ", lastError=" + lastError + "(0x" + lastError.ToString("X") + ")");
                return;
            }

            Win32API.SpDevInfoData pDevInfoData = new Win32API.SpDevInfoData();
            StringBuilder sb = new StringBuilder() { Capacity = 1000 };

            int index = 0;
            // SetupDiEnumDeviceInfo fails once index passes the last device, which ends the scan
            // when nothing matched.
            while (true)
            {
                // The structure is reset on every round, so cbSize is set before each enumerate
                // call.
                pDevInfoData.cbSize = Marshal.SizeOf(typeof(Win32API.SpDevInfoData));
                pDevInfoData.classGuid = Guid.Empty;
                pDevInfoData.devInst = 0;
                pDevInfoData.reserved = IntPtr.Zero;

                if (Win32API.SetupDiEnumDeviceInfo(infoSet, index, ref pDevInfoData) == false)
                {
                    break;
                }

                // A failed driver read and a non-matching key both fall through to the next index.
                if (Win32API.SetupDiGetDeviceRegistryProperty(infoSet, ref pDevInfoData, Win32API.SPDRP_DRIVER, 0, sb, (uint)sb.Capacity, IntPtr.Zero) &&
                    (driverKeyName.Equals(sb.ToString(), StringComparison.CurrentCultureIgnoreCase) == true))
                {
                    if (Win32API.SetupDiGetDeviceRegistryProperty(infoSet, ref pDevInfoData, Win32API.SPDRP_FRIENDLYNAME, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        devCore.DeviceDescription = sb.ToString();
                    }
                    else if (Win32API.SetupDiGetDeviceRegistryProperty(infoSet, ref pDevInfoData, Win32API.SPDRP_DEVICEDESC, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        devCore.DeviceDescription = sb.ToString();
                    }

                    if (Win32API.SetupDiGetDeviceRegistryProperty(infoSet, ref pDevInfoData, Win32API.SPDRP_LOCATION_INFORMATION, 0, sb, (uint)sb.Capacity, IntPtr.Zero))
                    {
                        devCore.LocationInformation = sb.ToString();
                    }

                    // The builder is given a capacity of 0x800 characters; RegLength receives the
                    // size the call reports.
                    int RegLength = -1;
                    int nLength = 0x800;
                    StringBuilder mstrPathName = new StringBuilder(nLength);
                    // If the instance id can't be read, the scan still ends here, with the
                    // description and location already copied.
                    if (!Win32API.SetupDiGetDeviceInstanceId(infoSet, ref pDevInfoData, mstrPathName, nLength, out RegLength))
                    {
                        break;
                    }

                    devCore.InstanceId = mstrPathName.ToString();

                    break;
                }

                index++;
            }

            // Released on every exit after a successful SetupDiGetClassDevs, whether or not a
            // match was found.
            Win32API.SetupDiDestroyDeviceInfoList(infoSet);

            if (Logger.DBG)
            {
                Logger.Dbg(TAG, "GetRegistryPropertyByKeyName leave|");
            }
        }
    }
}
