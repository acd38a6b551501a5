/*
 * Defines the integer and byte codes shared across the service: application and MCU result codes,
 * USB node types, device status values, LED states and actions, and the USB connection-status
 * enum. The fields are static readonly rather than const, so they cannot appear in switch case
 * labels or attribute arguments.
 */
namespace WcfService
{
    public class Const
    {
        public static readonly int APP_ERR_SUCCESS = 0;
        public static readonly int APP_ERR_INVALID_FUNCTION = 1;
        public static readonly int APP_ERR_INVALID_ACCESS = 12;
        public static readonly int APP_ERR_INVALID_DATA = 13;
        public static readonly int APP_ERR_NOT_READY = 21;

        /// <summary>
        /// MCU result codes form a separate range from the APP_ERR values, and each range has its
        /// own success value (0 and 0x9000), so a caller must know which range a result comes from.
        /// </summary>
        public static readonly int MCU_ERR_SUCCESS = 0x9000;
        public static readonly int MCU_ERR_CHECKSUM = 0x6602;
        public static readonly int MCU_ERR_PINNUMBER = 0x6e00;
        public static readonly int MCU_ERR_UNSUPPORTED = 0x6d00;
        public static readonly int MCU_ERR_ARGUMENTS = 0x6a00;

        /// <summary>
        /// Values stored in UsbStatus.DeviceType; SelfToString in UsbStatus picks its layout from
        /// them, and 0 is the default for a new node.
        /// </summary>
        public static readonly int USB_TYPE_UNKNOWN = 0;
        public static readonly int USB_TYPE_CONTROLLER = 1;
        public static readonly int USB_TYPE_ROOT_HUB = 2;
        public static readonly int USB_TYPE_HUB = 3;
        public static readonly int USB_TYPE_DEVICE = 4;
        public static readonly int USB_TYPE_INTERFACE = 5;
        /// <summary>
        /// Status values; UsbStatus.Status defaults to UNKNOWN, and UsbStatus's display text
        /// distinguishes only NORMAL, ERROR and INVALID.
        /// </summary>
        public static readonly int UNKNOWN = -1;
        public static readonly int NORMAL = 0;
        public static readonly int CONNECTED = 1;
        public static readonly int ERROR = 2;
        public static readonly int DISCONNECTED = 3;
        public static readonly int INVALID = 4;
        public static readonly int NOTRANSFER = 5;
        public static readonly int TRANSFERED = 6;

        public static readonly int LED_OFF = 0;
        public static readonly int LED_ON = 1;
        public static readonly int LED_FLASH = 2;

        public static readonly byte ACTION_OFF = 0x00;
        public static readonly byte ACTION_ON = 0x01;
        public static readonly byte ACTION_FLASH = 0x02;

        // USB连接状态
        public enum USB_CONNECTION_STATUS
        {
            // 没有设备连接
            NoDeviceConnected = 0,
            // 设备已连接
            DeviceConnected = 1,
            // 设备枚举失败
            DeviceFailedEnumeration = 2,
            // 设备一般故障
            DeviceGeneralFailure = 3,
            // 设备导致过电流
            DeviceCausedOvercurrent = 4,
            // 未配置足够的功率预算
            DeviceNotEnoughPower = 5,
            // 没有足够的带宽
            DeviceNotEnoughBandwidth = 6,
            // hub嵌套太深
            DeviceHubNestedTooDeeply = 7,
            // 设备连接在传统集线器中
            DeviceInLegacyHub = 8,
            // 设备正在枚举中
            DeviceEnumerating = 9,
            DeviceReset = 10
        }
    }
}
