/*
 * Describes one node of a USB tree, carried to WCF clients as a data contract: the node's type,
 * identifiers, port position, Mcu and Pin values, descriptive strings, connection and status
 * codes, and its child nodes. ToString renders the whole subtree on one line, SelfToString renders
 * an indented multi-line tree using the connection-status names and localised status text from the
 * two private helpers, and ToApiString lists selected fields of this node alone. Childs nests
 * further UsbStatus objects, so the two renderings that walk it recurse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Res;
using WcfService;

namespace WcfService
{
    /// <summary>
    /// Only members marked DataMember are serialised; DataContractSerializer does not run property
    /// initialisers when deserialising, so members absent from a message arrive as null or zero
    /// rather than the defaults below.
    /// </summary>
    [DataContract]
    public class UsbStatus
    {
        [DataMember]
        public uint VendorID { get; set; }

        [DataMember]
        public uint ProductID { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Every field is included here, with numeric fields as plain integers and only the IDs
            // in X04, unlike the shorter ToApiString.
            sb.Append("DeviceType:" + DeviceType.ToString() +
                ", Id:" + DeviceID.ToString() +
                ", InstanceId:" + InstanceId +
                ", DevicePath:" + DevicePath +
                ", DriverKey:" + DriverKey +
                ", PortNo:" + PortNo.ToString() +
                ", PortChain:" + PortChain +
                ", Mcu:" + Mcu.ToString() +
                ", Pin:" + Pin.ToString() +
                ", ContainerID:" + ContainerID +
                ", ClassGUID:" + ClassGUID +
                ", PhysicalPath:" + PhysicalPath +
                ", VendorID:" + VendorID.ToString("X04") +
                ", ProductID:" + ProductID.ToString("X04") +
                ", DeviceDescription:" + DeviceDescription +
                ", Driver:" + Driver +
                ", LocationInformation:" + LocationInformation +
                ", ConnectionStatus:" + ConnectionStatus.ToString() +
                ", Status:" + Status.ToString());

            // Childs must not be null here. Each child is rendered by its own ToString in braces
            // and joined with a comma and space, so two children give ", Childs=[{...}, {...}]".
            if (Childs.Any())
            {
                StringBuilder sbChilds = new StringBuilder();
                foreach (var ds in Childs)
                {
                    if (sbChilds.Length > 0)
                    {
                        sbChilds.Append(", ");
                    }
                    sbChilds.Append("{" + ds.ToString() + "}");
                }
                sb.Append(", Childs=[" + sbChilds.ToString() + "]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// deep is the number of leading spaces for this node's line.
        /// </summary>
        public string SelfToString(int deep)
        {
            StringBuilder sb = new StringBuilder();

            // Controller and root-hub nodes are never indented, so a tree printed from its
            // controller starts at the margin.
            if (DeviceType != Const.USB_TYPE_CONTROLLER && DeviceType != Const.USB_TYPE_ROOT_HUB)
            {
                for (int i = 0; i < deep; ++i)
                {
                    sb.Append(" ");
                }
            }

            // A root hub keeps childDeep equal to deep, so its children sit at the indent it was
            // given; every other type indents its children one more space.
            int childDeep = deep;

            if (DeviceType == Const.USB_TYPE_CONTROLLER)
            {
                childDeep = deep+1;
                sb.Append(DeviceDescription);
            }
            else if (DeviceType == Const.USB_TYPE_ROOT_HUB)
            {
            }
            else if (DeviceType == Const.USB_TYPE_HUB)
            {
                childDeep = deep+1;
                sb.Append("PortChain[" + PortChain + "]");
                sb.Append(" " + UsbConnectionStatusToStr(ConnectionStatus));

                // Description, product/vendor IDs and status text are shown only when something is
                // connected; an empty port shows just its chain and connection name.
                if (ConnectionStatus != Convert.ToInt32(Const.USB_CONNECTION_STATUS.NoDeviceConnected))
                {
                    sb.Append(" " + DeviceDescription);
                    // Prints ProductID before VendorID, e.g. ProductID 0x12 and VendorID 0xAB give
                    // "0012/00AB".
                    sb.Append(" " + ProductID.ToString("X04") + "/" + VendorID.ToString("X04"));
                    sb.Append(" " + UsbStatusToStr(Status));
                }
                // DeviceID -1 is the unassigned default, so ID, Mcu and Pin appear only once an ID
                // of 0 or more is set.
                if (DeviceID > -1)
                {
                    sb.Append(" ID:" + DeviceID.ToString());
                    sb.Append(" Mcu:" + Mcu.ToString());
                    sb.Append(" Pin:" + Pin.ToString());
                }
            }
            else if (DeviceType == Const.USB_TYPE_DEVICE)
            {
                // Device nodes use the same layout as hubs.
                childDeep = deep+1;
                sb.Append("PortChain[" + PortChain + "]");
                sb.Append(" " + UsbConnectionStatusToStr(ConnectionStatus));

                if (ConnectionStatus != Convert.ToInt32(Const.USB_CONNECTION_STATUS.NoDeviceConnected))
                {
                    sb.Append(" " + DeviceDescription);
                    sb.Append(" " + ProductID.ToString("X04") + "/" + VendorID.ToString("X04"));
                    sb.Append(" " + UsbStatusToStr(Status));
                }
                if (DeviceID > -1)
                {
                    sb.Append(" ID:" + DeviceID.ToString());
                    sb.Append(" Mcu:" + Mcu.ToString());
                    sb.Append(" Pin:" + Pin.ToString());
                }
            }
            else if (DeviceType == Const.USB_TYPE_INTERFACE)
            {
                childDeep = deep + 1;
                sb.Append(DeviceDescription);
            }
            else
            {
                childDeep = deep + 1;
                sb.Append(DeviceDescription);
            }

            // Each child starts on a new line, except directly under a controller. Trace: a
            // controller at deep 0 appends its description, its root hub at deep 1 adds no text,
            // and each device under the root hub adds a CRLF plus one space, giving "Ctrl", CRLF,
            // " PortChain[...]...". A root hub with no children contributes nothing.
            foreach (UsbStatus child in Childs)
            {
                if (DeviceType != Const.USB_TYPE_CONTROLLER)
                {
                    sb.Append("\r\n");
                }
                sb.Append(child.SelfToString(childDeep));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists this node's fields one per line, each ending in a line feed; children and the
        /// instance, path, driver-key, container, class, driver and location strings are left out,
        /// and status codes stay numeric.
        /// </summary>
        public string ToApiString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("DeviceType:" + DeviceType.ToString()+"\n");
            sb.Append("Id:" + DeviceID.ToString()+"\n");
            sb.Append("PortNo:" + PortNo.ToString()+"\n");
            sb.Append("PortChain:" + PortChain+"\n");
            sb.Append("Mcu:" + Mcu.ToString()+"\n");
            sb.Append("Pin:" + Pin.ToString()+"\n");
            sb.Append("PhysicalPath:" + PhysicalPath+"\n");
            sb.Append("VendorID:" + VendorID.ToString("X04")+"\n");
            sb.Append("ProductID:" + ProductID.ToString("X04")+"\n");
            sb.Append("DeviceDescription:" + DeviceDescription+"\n");
            sb.Append("ConnectionStatus:" + ConnectionStatus.ToString() + "\n");
            sb.Append("Status:" + Status.ToString()+"\n");

            return sb.ToString();
        }

        /// <summary>
        /// Maps a connection status of 0 to 10 to its enum member name, e.g. 4 gives
        /// "DeviceCausedOvercurrent"; any other value yields an empty string.
        /// </summary>
        private static string UsbConnectionStatusToStr(int connectionStatus)
        {
            string sret = string.Empty;
            if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.NoDeviceConnected))
            {
                sret = Const.USB_CONNECTION_STATUS.NoDeviceConnected.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceConnected))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceConnected.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceFailedEnumeration))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceFailedEnumeration.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceGeneralFailure))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceGeneralFailure.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceCausedOvercurrent))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceCausedOvercurrent.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceNotEnoughPower))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceNotEnoughPower.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceNotEnoughBandwidth))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceNotEnoughBandwidth.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceHubNestedTooDeeply))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceHubNestedTooDeeply.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceInLegacyHub))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceInLegacyHub.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceEnumerating))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceEnumerating.ToString();
            }
            else if (connectionStatus == Convert.ToInt32(Const.USB_CONNECTION_STATUS.DeviceReset))
            {
                sret = Const.USB_CONNECTION_STATUS.DeviceReset.ToString();
            }

            return sret;
        }

        /// <summary>
        /// Only NORMAL, ERROR and INVALID have their own resource text; everything else, including
        /// UNKNOWN, CONNECTED and DISCONNECTED, falls back to the unknown text.
        /// </summary>
        private static string UsbStatusToStr(int status)
        {
            string sret = string.Empty;
            if (status == Const.NORMAL)
            {
                sret = Res.Res.UsbStatusNormal;
            }
            else if (status == Const.ERROR)
            {
                sret = Res.Res.UsbStatusError;
            }
            else if (status == Const.INVALID)
            {
                sret = Res.Res.UsbStatusInvalid;
            }
            else
            {
                sret = Res.Res.UsbStatusUnknown;
            }

            return sret;
        }

        /// <summary>
        /// Defaults to USB_TYPE_UNKNOWN, which SelfToString renders through its final branch as the
        /// description only.
        /// </summary>
        [DataMember]
        public int DeviceType { get; set; } = Const.USB_TYPE_UNKNOWN;

        /// <summary>
        /// -1 means no ID; SelfToString tests DeviceID &gt; -1 before printing ID, Mcu and Pin.
        /// </summary>
        [DataMember]
        public int DeviceID { get; set; } = -1;

        [DataMember]
        public string InstanceId { get; set; } = string.Empty;

        [DataMember]
        public string DevicePath { get; set; } = string.Empty;

        [DataMember]
        public string DriverKey { get; set; } = string.Empty;

        /// <summary>
        /// Starts at -1, as do Mcu and Pin.
        /// </summary>
        [DataMember]
        public int PortNo { get; set; } = -1;

        [DataMember]
        public string PortChain { get; set; } = string.Empty;

        [DataMember]
        public int Mcu { get; set; } = -1;

        [DataMember]
        public int Pin { get; set; } = -1;

        [DataMember]
        public string ContainerID { get; set; } = string.Empty;

        [DataMember]
        public string ClassGUID { get; set; } = string.Empty;

        [DataMember]
        public string PhysicalPath { get; set; } = string.Empty;

        [DataMember]
        public string DeviceDescription { get; set; } = string.Empty;

        [DataMember]
        public string Driver { get; set; } = string.Empty;

        [DataMember]
        public string LocationInformation { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to NoDeviceConnected (0), which makes SelfToString omit description, IDs and
        /// status for hubs and devices.
        /// </summary>
        [DataMember]
        public int ConnectionStatus { get; set; } = Convert.ToInt32(Const.USB_CONNECTION_STATUS.NoDeviceConnected);

        /// <summary>
        /// Starts at UNKNOWN (-1), which UsbStatusToStr renders as the unknown text.
        /// </summary>
        [DataMember]
        public int Status { get; set; } = Const.UNKNOWN;

        /// <summary>
        /// Holds the nested nodes; ToString and SelfToString, which walk it, assume it is not null.
        /// </summary>
        [DataMember]
        public List<UsbStatus> Childs { get; set; } = new List<UsbStatus>();
    }
}
