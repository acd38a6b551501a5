/*
 * Holds the fields of one Plug and Play device entry, with its vendor and product IDs as numbers,
 * and renders them as a single comma-separated line for logging.
 */
using System;
using System.Linq;
using System.Text;

namespace USB
{
    public class PnPEntityInfo
    {
        public string PNPDeviceID { get; set; } = string.Empty;
        public string DeviceDescription { get; set; } = string.Empty;
        public string Service { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public UInt32 VendorID { get; set; }
        public UInt32 ProductID { get; set; }
        public Guid ClassGuid { get; set; } = Guid.Empty;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // X04 pads each ID to at least four uppercase hex digits, so VendorID 0xAB prints as
            // 00AB; larger values print in full.
            sb.Append("DeviceID:" + PNPDeviceID+
                ", DeviceDescription:" + DeviceDescription +
                ", Service:" + Service +
                ", Status:" + Status +
                ", VendorID:" + VendorID.ToString("X04") +
                ", ProductID:" + ProductID.ToString("X04") +
                ", ClassGuid:" + ClassGuid.ToString());
            return sb.ToString();
        }
    }
}
