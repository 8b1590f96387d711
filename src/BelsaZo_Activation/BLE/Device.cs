/*
 * Holds vendor and product IDs along with hardware and device ID strings.
 */
using System;

namespace BelsaZo_Activation.BLE
{
    class Device
    {
        public UInt16 VendorId { set; get; }
        public UInt16 ProductId { set; get; }
        public String HardwareId { set; get; }
        public String DeviceId { set; get; }
    }
}
