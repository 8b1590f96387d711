/*
 * Holds a discovered device's address and name, plus the serial number, firmware version and
 * battery state from its details reply.
 */
namespace BelsaZo_Activation.BLE
{
    class BLEDeviceConnectionInfo
    {
        public long Address { set; get;  }
        public string AddressAsString { set; get; }
        public string DeviceName { set; get; }

        public int SerialNumber { set; get; }
        public short SWVersionMajor { set; get; }
        public short SWVersionMinor { set; get; }
        public bool BatteryOK { set; get; }

    }
}
