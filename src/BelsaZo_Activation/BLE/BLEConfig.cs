using System;
using System.Collections.Generic;

namespace BelsaZo_Activation.BLE
{
    class BLEConfig
    {
        /// <summary>
        /// (dongle style) Returns list of BLE VID/PID combinations identifying approved hardware
        /// </summary>
        /// <returns>List containing 2-tuple of UInt16: Vendor ID, Product ID</returns>
        public static List<Tuple<ushort, ushort>> GetDevicesWhiteList()
        {
            List<Tuple<ushort, ushort>> ret = new List<Tuple<ushort, ushort>>();
            ret.Add(new Tuple<ushort, ushort>(0x0A12, 0x0001));
            ret.Add(new Tuple<ushort, ushort>(0x0A5C, 0x21E8));
            Console.WriteLine(string.Format("Added {0} devices", ret.Count));
            return ret;
        }
    }
}
