using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Hardware
{
    public class Win32API
    {
        #region "Constants"
        public static readonly int CR_SUCCESS = 0;
        
        #region "Registry Keys"
        public static readonly uint SPDRP_DEVICEDESC = 0x00000000;
        public static readonly uint SPDRP_HARDWAREID = 0x00000001;
        public static readonly uint SPDRP_COMPATIBLEIDS = 0x00000002;
        public static readonly uint SPDRP_UNUSED0 = 0x00000003;
        public static readonly uint SPDRP_SERVICE = 0x00000004;
        public static readonly uint SPDRP_UNUSED1 = 0x00000005;
        public static readonly uint SPDRP_UNUSED2 = 0x00000006;
        public static readonly uint SPDRP_CLASS = 0x00000007;
        public static readonly uint SPDRP_CLASSGUID = 0x00000008;
        public static readonly uint SPDRP_DRIVER = 0x00000009;
        public static readonly uint SPDRP_CONFIGFLAGS = 0x0000000A;
        public static readonly uint SPDRP_MFG = 0x0000000B;
        public static readonly uint SPDRP_FRIENDLYNAME = 0x0000000C;
        public static readonly uint SPDRP_LOCATION_INFORMATION = 0x0000000D;
        public static readonly uint SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E;
        public static readonly uint SPDRP_CAPABILITIES = 0x0000000F;
        public static readonly uint SPDRP_UI_NUMBER = 0x00000010;
        public static readonly uint SPDRP_UPPERFILTERS = 0x00000011;
        public static readonly uint SPDRP_LOWERFILTERS = 0x00000012;
        public static readonly uint SPDRP_BUSTYPEGUID = 0x00000013;
        public static readonly uint SPDRP_LEGACYBUSTYPE = 0x00000014;
        public static readonly uint SPDRP_BUSNUMBER = 0x00000015;
        public static readonly uint SPDRP_ENUMERATOR_NAME = 0x00000016;
        public static readonly uint SPDRP_SECURITY = 0x00000017;
        public static readonly uint SPDRP_SECURITY_SDS = 0x00000018;
        public static readonly uint SPDRP_DEVTYPE = 0x00000019;
        public static readonly uint SPDRP_EXCLUSIVE = 0x0000001A;
        public static readonly uint SPDRP_CHARACTERISTICS = 0x0000001B;
        public static readonly uint SPDRP_ADDRESS = 0x0000001C;
        public static readonly uint SPDRP_UI_NUMBER_DESC_FORMAT = 0x0000001D;
        public static readonly uint SPDRP_DEVICE_POWER_DATA = 0x0000001E;
        public static readonly uint SPDRP_REMOVAL_POLICY = 0x0000001F;
        public static readonly uint SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020;
        public static readonly uint SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021;
        public static readonly uint SPDRP_INSTALL_STATE = 0x00000022;
        public static readonly uint SPDRP_LOCATION_PATHS = 0x00000023;
        public static readonly uint SPDRP_MAXIMUM_PROPERTY = 0x00000024;
        #endregion

        #region "win32 Constants"
        public static readonly uint GENERIC_READ = 0x80000000;
        public static readonly uint GENERIC_WRITE = 0x40000000;
        public static readonly uint GENERIC_WRITE_READ = 0xC0000000;
        public static readonly uint GENERIC_EXECUTE = 0x20000000;
        public static readonly uint GENERIC_ALL = 0x10000000;
        public static readonly uint FILE_FLAG_NO_BUFFERING = 0x20000000;

        public static readonly int FILE_PRIVATE = 0;
        public static readonly int FILE_SHARE_READ = 0x00000001;
        public static readonly int FILE_SHARE_WRITE = 0x00000002;
        public static readonly int OPEN_EXISTING = 3;
        public static readonly int INVALID_HANDLE_VALUE = -1;
        #endregion

        #region "USB Enumeration Constants"

        #region "USBUSER GET_CONTROLLER_INFO/GET_CONTROLLER_DRIVER_KEY
        public static readonly int USBUSER_GET_CONTROLLER_INFO_0 = 0x1;
        public static readonly int USBUSER_GET_CONTROLLER_DRIVER_KEY = 0x2;
        #endregion

        #region "USBUSER IOCTL (Obsolete; kept for application compatibility)"
        public static readonly int IOCTL_GET_HCD_DRIVERKEY_NAME = 2229284;
        #endregion

        #region "USBUSER IOCTL"
        public static readonly int IOCTL_USB_GET_ROOT_HUB_NAME = 2229256;
        #endregion

        #region "USBUSER GET NODE INFORMATION"
        public static readonly int IOCTL_USB_GET_NODE_INFORMATION = 2229256;
        #endregion

        #region "USBUSER USB_GET_NODE_CONNECTION_INFORMATION_EX"
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 2229320;
        #endregion

        #region "USBUSER Descriptors"
        public static readonly int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 2229264;
        #endregion

        #region "USBUSER GET_NODE_CONNECTION_NAME/GET_NODE_CONNECTION_NAME IOCTLS"
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_NAME = 2229268;
        #endregion

        #region "USBUSER GET_NODE_CONNECTION_DRIVERKEY_NAME/GET_NODE_CONNECTION_DRIVERKEY_NAME IOCTLS"
        public static readonly int IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 2229280;
        #endregion

        #region "IOCTL_STORAGE_GET_DEVICE_NUMBER"
        public static readonly int IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
        #endregion
        #endregion

        #region "I2C define"
        public static readonly string IIC_DEVICE_USERMODE_PATH = @"\\.\KMSI2CDEVICES";
        public static readonly int FILE_DEVICE_IIC_BASE = 0x00000300;

        public static readonly int IOCTL_IIC_OPEN = (FILE_DEVICE_IIC_BASE << 16) | 0x1400;
        public static readonly int IOCTL_IIC_CLOSE = (FILE_DEVICE_IIC_BASE << 16) | 0x1404;
        public static readonly int IOCTL_IIC_LOCK = (FILE_DEVICE_IIC_BASE << 16) | 0x1408;
        public static readonly int IOCTL_IIC_UNLOCK = (FILE_DEVICE_IIC_BASE << 16) | 0x140C;
        public static readonly int IOCTL_IIC_WRITEREAD = (FILE_DEVICE_IIC_BASE << 16) | 0x1410;
        public static readonly int IOCTL_IIC_LOCK_CONNECTION = (FILE_DEVICE_IIC_BASE << 16) | 0x1414;
        public static readonly int IOCTL_IIC_UNLOCK_CONNECTION = (FILE_DEVICE_IIC_BASE << 16) | 0x1418;

        public static readonly int IOCTL_IIC_SIGNAL_INTERRUPT = (FILE_DEVICE_IIC_BASE << 16) | 0x141C;
        public static readonly int IOCTL_IIC_WAIT_ON_INTERRUPT = (FILE_DEVICE_IIC_BASE << 16) | 0x1420;

        public static readonly int IOCTL_IIC_FULL_DUPLEX = (FILE_DEVICE_IIC_BASE << 16) | 0x1424;
        #endregion

        #region "USB Interfaces"
        //General USB devices
        public static readonly string GUID_DEVINTERFACE_USB_HOST_CONTROLLER = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";
        #endregion
        #endregion

        #region "DllImports"
        /// <summary>
        /// DllImport (kernel32) GetLastError
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        public static extern uint GetLastError();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, uint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int DeviceIoControl(int hDevice, int dwIoControlCode, ref int lpInBuffer, int nInBufferSize, ref int lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, ref IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, int dwIoControlCode, IntPtr lpInBuffer, int inBufferSize, IntPtr lpOutBuffer, int outBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, DEV_BROADCAST_DEVICEINTERFACE NotificationFilter, uint Flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern uint UnregisterDeviceNotification(IntPtr hHandle);

        /// <summary>
        /// DllImport (setupapi) SetupDiGetClassDevs
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, int enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SetupDiGetClassDevs(int classGuid, string enumerator, IntPtr hwndParent, int flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern IntPtr SetupDiGetClassDevs(ref System.Guid classGuid, [MarshalAs(UnmanagedType.LPStr)] String enumerator, IntPtr hwndParent, int flags);

        /// <summary>
        /// DllImport (setupapi) SetupDiDestroyDeviceInfoList
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// DllImport (setupapi) SetupDiGetDeviceRegistryProperty
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(IntPtr lpInfoSet, ref SpDevInfoData DeviceInfoData, uint Property, uint PropertyRegDataType, StringBuilder PropertyBuffer, uint PropertyBufferSize, IntPtr RequiredSize);



        /// <summary>
        /// DllImport (setupapi) SetupDiGetDeviceRegistryProperty
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern Boolean SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SpDevInfoData DeviceInfoData,
                                            Int32 iProperty, ref Int32 PropertyRegDataType, IntPtr PropertyBuffer,
                                            Int32 PropertyBufferSize, ref Int32 RequiredSize);

        /// <summary>
        /// Diimport (setupapi) SetupDiEnumDeviceinterfaces
        /// </summary>

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean SetupDiEnumDeviceInterfaces
           (
               IntPtr deviceInfoSet,
               IntPtr deviceInfoData,
                ref Guid interfaceClassGuid,
               Int32 memberIndex,
               ref SpDeviceInterfaceData deviceInterfaceData
           );

        /// <summary>
        /// DllImport (setupapi) SetupDiGetDeviceInterfaceDetail
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInterfaceDetail
(
                IntPtr deviceInfoSet, //HDEVINFO
                ref SpDeviceInterfaceData deviceInterfaceData, //SP_DEVICE_INTERFACE_DATA
                ref SpDeviceInterfaceDetailData deviceInterfaceDetailData, //SP_DEVICE_INTERFACE_DETAIL_DATA
                Int32 deviceInterfaceDetailDataSize, //DWORD
                ref Int32 requiredSize, //PDWORD
                ref SpDevInfoData deviceInfoData //SP_DEVINFO_DATA
);

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean SetupDiEnumDeviceInfo
        (
            IntPtr deviceInfoSet,
            Int32 memberIndex,
            ref SpDevInfoData deviceInfoData
        );

        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern Boolean SetupDiGetDeviceInstanceId
        (
                IntPtr deviceInfoSet,
                ref SpDevInfoData deviceInfoData,
                StringBuilder deviceInstanceId,
                Int32 deviceInstanceIdSize,
                out Int32 requiredSize
);


        /// <summary>
        /// DllImport (setupapi) SetupDiSetClassInstallParams
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, ref SpPropChangeParams classInstallParams, int classInstallParamsSize);

        /// <summary>
        /// DllImport (setupapi) SetupDiCallClassInstaller
        /// </summary>
        [DllImport("setupapi.dll")]
        public static extern bool SetupDiCallClassInstaller(int installFunction, IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData);

        /// <summary>
        /// DllImport (setupapi) SetupDiEnumDeviceInfo
        /// </summary>
        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr lpInfoSet, uint dwIndex, ref SpDevInfoData devInfoData);

        // for ServiceMain

        /// <summary>
        /// DllImport (Advapi32.dll) RegisterServiceCtrlHandler
        /// </summary> 
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern IntPtr RegisterServiceCtrlHandlerEx(string lpServiceName, ServiceControlHandlerEx cbex, IntPtr context);

        /// <summary>
        /// DllImport (Advapi32.dll) SetServiceStatus
        /// </summary> 
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// DllImport (Advapi32.dll) QueryServiceStatus
        /// </summary> 
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        #endregion

        #region "Objects, Enums, Structs, etc"
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
        }

        //ChangeState values for SpPropChangeParams
        public static readonly int DIF_PROPERTYCHANGE = 0x00000012;
        public const int DICS_ENABLE = 0x00000001;
        public const int DICS_DISABLE = 0x00000002;

        //Specifies change the selected device
        public const int DICS_FLAG_GLOBAL = 0x00000001;
        //change in a user configuration
        public const int DICS_FLAG_CONFIGSPECIFIC = 0x00000002;

        //flags for SetupDiGetClassDevs
        public static readonly int DIGCF_DEFAULT = 0x00000001;
        public static readonly int DIGCF_PRESENT = 0x00000002;
        public static readonly int DIGCF_ALLCLASSES = 0x00000004;
        public static readonly int DIGCF_PROFILE = 0x00000008;
        public static readonly int DIGCF_DEVICEINTERFACE = 0x00000010;

        public struct SpPropChangeParams
        {
            public SpClassInstallHeader ClassInstallHeader;
            public int StateChange;
            public int Scope;
            public int HwProfile;
            public void Init()
            {
                ClassInstallHeader = new SpClassInstallHeader();
            }
        }

        #region "Service"

        /// <summary>
        /// Enum (windows service) DeviceInterfaceDataFlags
        /// </summary>
        public enum DeviceInterfaceDataFlags : uint
        {
            Unknown = 0,
            Active = 1,
            Default = 2,
            Removed = 4
        }
        public delegate int ServiceControlHandlerEx(int control, int eventType, IntPtr eventData, IntPtr context);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SpDeviceInterfaceDetailData
        {
            public int cbSize;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public string DevicePath;
        }


        [StructLayout(LayoutKind.Sequential)]
        public struct SpDevInfoData
        {
            public int cbSize;
            public Guid classGuid;
            public Int32 devInst;
            public IntPtr reserved;
        }

        public struct SpDeviceInterfaceData
        {
            public int cbSize;
            public Guid InterfaceClassGuid;
            public DeviceInterfaceDataFlags Flags;
            public IntPtr Reserved;
        }

        public struct SpClassInstallHeader
        {
            public int cbSize;
            public int InstallFunction;
        }

        #endregion
        #endregion

        #region USB objects

        #region "USB Descriptor Types"
        public enum UsbDescriptorType : byte
        {
            Device = 0x1,
            Configuration = 0x2,
            String = 0x3,
            Interface = 0x4,
            Endpoint = 0x5,
            Hub = 0x29,
        }
        #endregion

        #region "USB Device Classes"
        //https://www.usb.org/sites/default/files/DeviceClass_Spec_1_1_12_16_09.pdf
        public enum UsbDeviceClass : byte
        {
            Unspecified = 0x00,
            Audio = 0x01,
            CommunicationsAndCDCControlBoth = 0x02,
            HID = 0x03,
            PhysicalDevice = 0x05,
            Image = 0x06,
            Printer = 0x07,
            MassStorage = 0x08,
            Hub = 0x09,
            CDCData = 0x0A,
            SmartCard = 0x0B,
            ContentSecurity = 0x0D,
            Video = 0x0E,
            PersonalHeathcare = 0x0F
        }
        #endregion

        #region "USB Configuration _Attributes/bmAttributes"
        public enum UsbConfiguration : byte
        {
            RemoteWakeUp = 0x20,
            SelfPowered = 0x40,
            RemoteWakeUpSelfPowered = 0x60,
            BusPowered = 0x80,
            RemoteWakeUpBusPowered = 0xA0
        }
        #endregion

        #region "USB Connection Status"
        public enum UsbConnectionStatus
        {
            NoConnected = 0,
            Connected,
            FailedEnumeration,
            GeneralFailure,
            CausedOvercurrent,
            NotEnoughPower,
            NotEnoughBandwidth,
            HubNestedTooDeeply,
            InLegacyHub
        }
        #endregion

        #region "USB Endpoint Transfer Type"
        public enum UsbTransfer : byte
        {
            Control = 0,
            Isochronous,
            Bulk,
            Interrupt
        }
        #endregion

        #region "USB Speed"
        public enum UsbDeviceSpeed : byte
        {
            Low = 0,
            Full = 1,
            High = 2
        }
        #endregion

        #region "USBUSER Input structure for IOCTL_USB_GET_ROOT_HUB_NAME"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UsbRootHubName
        {
            public int ActualLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_BUFFER_SIZE)]
            public string RootHubName;
        }
        #endregion

        #region "USBUSER Input structure for IOCTL_USB_GET_HUB_NAME"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UsbNodeConnectionName
        {
            public int ConnectionIndex;
            public int ActualLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_BUFFER_SIZE)]
            public string NodeName;
        }
        #endregion

        #region "USBUSER Information returned by IOCTL_USB_GET_NODE_INFORMAITON for an external hub (USB_HUB_NODE - UsbHub)"
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UsbHubDescriptor
        {
            public byte bDescriptorLength;
            public UsbDescriptorType bDescriptorType;
            public byte bNumberOfPorts;
            public short wHubCharacteristics;
            public byte bPowerOnToPowerGood;
            public byte bHubControlCurrent;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] bRemoveAndPowerMask;
        }

        public struct UsbHubInformation
        {
            public Win32API.UsbHubDescriptor HubDescriptor;
            public bool HubIsBusPowered;
        }
        #endregion

        #region "USBUSER Information returned by IOCTL_USB_GET_NODE_INFORMATION"
        public enum UsbHubNode
        {
            UsbHub = 0,
            UsbMIParent
        }

        public struct UsbNodeInformation
        {
            public Win32API.UsbHubNode NodeType;
            public Win32API.UsbHubInformation HubInformation;
        }
        #endregion

        #region "USBUSER Information returned by IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX"
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct UsbNodeConnectionInformationEx
        {
            public int ConnectionIndex;
            public Win32API.UsbDeviceDescriptor DeviceDescriptor;
            public byte CurrentConfigurationValue;
            public Win32API.UsbDeviceSpeed Speed;
            public byte DeviceIsHub;
            public short DeviceAddress;
            public int NumberOfOpenPipes;
            public Win32API.UsbConnectionStatus ConnectionStatus;
        }
        #endregion

        #region "USBUSER USB_GET_NODE_CONNECTION_INFORMATION_EX"
        //---Information returned by IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX---//

        #region "USB Device Descriptor"
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class UsbDeviceDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            public short bcdUSB;
            public UsbDeviceClass bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;
            public UInt16 idVendor;
            public UInt16 idProduct;
            public short bcdDevice;
            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }
        #endregion

        #region "USB Configuration Descriptor"
        public struct UsbConfigurationDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            public short wTotalLength;
            public byte bNumInterface;
            public byte bConfigurationsValue;
            public byte iConfiguration;
            public UsbConfiguration bmAttributes;
            public byte MaxPower;
        }
        #endregion

        #region "USB String Descriptor"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UsbStringDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXIMUM_USB_STRING_LENGTH)]
            public string bString;
        }
        #endregion

        #region "USB Interface Descriptor"
        public struct UsbInterfaceDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte Interface;
        }
        #endregion

        #region "USB Endpoint Descriptor"
        public struct UsbEndpointDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            public byte bEndpointAddress;
            public UsbTransfer bmAttributes;
            //Attribute mapping
            //http://msdn.microsoft.com/en-us/library/ff538162(v=VS.85).aspx
            public short wMaxPacketSize;
            public byte bInterval;
        }
        #endregion

        #region "USB HID Descriptor"
        //---------------------HID Descriptor DataType---------------------//
        public struct HidDescriptor
        {
            public byte bLength;
            public UsbDescriptorType bDescriptorType;
            public short bcdHID;
            public byte bCountry;
            public byte bNumDescriptors;
            public HidDescriptorDescList hid_desclist;
        }

        public struct HidDescriptorDescList
        {
            public byte bReportType;
            public short wReportLength;
        }
        #endregion

        #region "USB Setup Packet"
        public struct UsbSetupPacket
        {
            public byte bmRequest;
            public byte bRequest;
            public short wValue;
            public short wIndex;
            public short wLength;
        }
        #endregion
        #endregion
        #endregion

        #region "USB Node Connection Descriptor Request Structures"
        #region "USB Descriptor Request Structure"
        public struct UsbDescriptorRequest
        {
            public int ConnectionIndex;
            public UsbSetupPacket SetupPacket;
        }
        #endregion

        #region "USB Driver Key Name"
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct UsbNodeConnectionDriverKeyName
        {
            public int ConnectionIndex;
            public int ActualLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_BUFFER_SIZE)]
            public string DriverKeyName;
        }
        #endregion
        #endregion

        #region "USB Constants"
        public const int MAXIMUM_USB_STRING_LENGTH =  255;
        public const int MAX_BUFFER_SIZE = 2048;

        #region "USB Descriptor Types"
        public const int USB_DEVICE_DESCRIPTOR_TYPE = 0x01;
        public const int USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02;
        public const int USB_STRING_DESCRIPTOR_TYPE = 0x03;
        public const int USB_INTERFACE_DESCRIPTOR_TYPE = 0x04;
        public const int USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05;
        #endregion
        #endregion

        #region "Constants"
        public const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        public const int DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

        //---dwFlags values---//
        public const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;

        public const int DBT_DEVNODES_CHANGED = 0x00000007;
        #endregion

        #region "Service Control Manager"

        #region "Objects, Enums, Structs, ETC: SCM"

        #region "SERVICE_STATUS.type"
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }
        #endregion

        #region "SERVICE_CONTROL dwControl"
        public const int SERVICE_CONTROL_STOP = 0x00000001;
        public const int SERVICE_CONTROL_PAUSE = 0x00000002;
        public const int SERVICE_CONTROL_CONTINUE = 0x00000003;
        public const int SERVICE_CONTROL_INTERROGATE = 0x00000004;
        public const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
        public const int SERVICE_CONTROL_PARAMCHANGE = 0x00000006;
        public const int SERVICE_CONTROL_NETBINDADD = 0x00000007;
        public const int SERVICE_CONTROL_NETBINDREMOVE = 0x00000008;
        public const int SERVICE_CONTROL_NETBINDENABLE = 0x00000009;
        public const int SERVICE_CONTROL_NETBINDDISABLE = 0x0000000A;
        public const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
        public const int SERVICE_CONTROL_HARDWAREPROFILECHANGE = 0x0000000C;
        public const int SERVICE_CONTROL_POWEREVENT = 0x0000000D;
        public const int SERVICE_CONTROL_SESSIONCHANGE = 0x0000000E;
        #endregion

        #region "SERVICE_STATUS.dwCurrentState"
        public readonly static int SERVICE_STOPPED = 0x00000001;
        public readonly static int SERVICE_START_PENDING = 0x00000002;
        public readonly static int SERVICE_STOP_PENDING = 0x00000003;
        public readonly static int SERVICE_RUNNING = 0x00000004;
        public readonly static int SERVICE_CONTINUE_PENDING = 0x00000005;
        public readonly static int SERVICE_PAUSE_PENDING = 0x00000006;
        public readonly static int SERVICE_PAUSED = 0x00000007;
        #endregion

        #endregion


        #endregion
    }
}
