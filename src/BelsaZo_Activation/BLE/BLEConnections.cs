/*
 * Finds BLE devices and reads their details. DiscoverDevicesInRange starts a BleCom scan and spins
 * until a repeating timer sees a full interval with no new address. It then returns the devices
 * named "RigCom" from the addresses OnDeviceDiscovered collected. FindSpecificDevice connects to
 * each of them in turn, sends the details command, reads a length byte and that many bytes of
 * UTF-8 JSON, and parses them with GetDeviceDetailsFromInfo. The scan state lives in static
 * fields, so all scans share one address table and one stop flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace BelsaZo_Activation.BLE
{
    class BLEConnections
    {
        /// <summary>
        /// Maps each discovered address to its advertised name. It is cleared at the start of each
        /// scan.
        /// </summary>
        private static Dictionary<string, string> dictionary = new Dictionary<string, string>();
        /// <summary>
        /// Counts new addresses since the last timer tick; each tick reads it and resets it to
        /// zero.
        /// </summary>
        private static int devicesDiscoveredInLastNSeconds = 0;
        /// <summary>
        /// The timer tick that ends a scan sets this flag, and DiscoverDevicesInRange spins on it.
        /// </summary>
        private static volatile bool done = false;

        private static System.Timers.Timer bleDiscoveryTimeoutTimer;

        public BLEConnections()
        {
            // Each BLEConnections instance initializes BleCom before any scan or connection.
            BleCom.Initialize();
        }

        public class DeviceDetails
        {
            public int SerialNumber { get; set; }
            public short SWVersionMajor { get; set; }
            public short SWVersionMinor { get; set; }
            public bool BatteryOK { get; set; }

            public DeviceDetails() { }

        }

        /// <summary>
        /// Parses the reply as a UTF-8 JSON object with keys sn, version and batLevelOK. Without an
        /// sn key, every field keeps its default: serial 9999, version 0.0, battery not OK. A parse
        /// or lookup failure is logged, and any fields assigned before it keep their values.
        /// </summary>
        public DeviceDetails GetDeviceDetailsFromInfo(byte[] rawData)
        {
            int sn = 9999;
            short major = 0;
            short minor = 0;
            bool batOK = false;
            try
            {
                string wholeVersion = "";
                string rawDataStr = System.Text.Encoding.UTF8.GetString(rawData);
                Newtonsoft.Json.Linq.JObject records = Newtonsoft.Json.Linq.JObject.Parse(rawDataStr);
                if(records.ContainsKey("sn"))
                {
                    sn = (int)records["sn"].ToObject(typeof(int));
                    wholeVersion = (string)records["version"].ToObject(typeof(string));
                    // The version is read only in the form two digits, a dot, two digits: "01.07"
                    // gives major 1 and minor 7. "1.7" has no dot at index 2 and leaves both at 0,
                    // while "10.7" sets major to 10 and then throws in the second Substring, which
                    // the catch handles.
                    if(wholeVersion.Substring(2,1).Equals("."))
                    {
                        short.TryParse(wholeVersion.Substring(0, 2), out major);
                        short.TryParse(wholeVersion.Substring(3, 2), out minor);
                    }
                    // A missing batLevelOK counts as OK; any value other than 1 counts as not OK.
                    short batStatus = 1;
                    if (records.ContainsKey("batLevelOK"))
                        batStatus = (short)records["batLevelOK"].ToObject(typeof(short));
                    batOK = batStatus == 1;
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString() + "\nFailed to extract json data\n");
            }
            DeviceDetails deviceDetails = new DeviceDetails();
            deviceDetails.SerialNumber = sn;
            deviceDetails.SWVersionMajor = major;
            deviceDetails.SWVersionMinor = minor;
            deviceDetails.BatteryOK = batOK;
            return deviceDetails;
        }

        /// <summary>
        /// Reads only the sn key, as a long, and returns 9999 when the key is absent or the reply
        /// does not parse.
        /// </summary>
        public long GetDeviceSerNumFromInfo(byte[] rawData)
        {
            long ret = 9999;
            try
            {
                string rawDataStr = System.Text.Encoding.UTF8.GetString(rawData);
                Newtonsoft.Json.Linq.JObject records = Newtonsoft.Json.Linq.JObject.Parse(rawDataStr);
                if (records.ContainsKey("sn"))
                {
                    ret = (long)records["sn"].ToObject(typeof(long));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString() + "\nFailed to extract json data\n");
            }
            return ret;
        }

        /// <summary>
        /// Connects to each "RigCom" device in turn and asks it for its details. A device that
        /// throws is passed over like one with another serial number. It returns null when nothing
        /// matches.
        /// </summary>
        public BLEDeviceConnectionInfo FindSpecificDevice(long inSerNum)
        {
            BLEDeviceConnectionInfo ret = null;
            List<BLEDeviceConnectionInfo> devices = DiscoverDevicesInRange();
            int i = 0;
            // i advances only on a mismatch or an exception. A match sets ret, which ends the
            // loop.
            while(ret == null && i < devices.Count)
            {
                BLEDeviceConnectionInfo currDevice = devices[i];
                BLECommunicator communicator = new BLECommunicator(currDevice);
                try
                {
                    communicator.Connect();
                    communicator.Transmit(SfsCommands.SFS_GET_DEVICE_DETAILS_COMMAND);
                    byte size = 0;
                    // Zero bytes ahead of the reply are skipped, and the first nonzero byte is
                    // taken as the reply's length. If nothing arrives, ReceiveByte's
                    // TimeoutException lands in the catch below.
                    while (size == 0)
                    {
                        size = communicator.ReceiveByte();
                    }
                    byte[] receiveBuffer = new byte[size];
                    Console.WriteLine(System.DateTime.Now.ToString() + " query response size: {0}", size.ToString());
                    communicator.Receive(receiveBuffer, 0, size);
                    Console.WriteLine(System.DateTime.Now.ToString() + " query response raw: \"{0}\"",
                        System.Text.Encoding.UTF8.GetString(receiveBuffer));
                    DeviceDetails deviceDetails = GetDeviceDetailsFromInfo(receiveBuffer);
                    {
                        if (deviceDetails.SerialNumber == inSerNum)
                        {
                            // The details are copied onto the entry from the discovery list, so
                            // the returned object carries both the device's address and its
                            // reported details.
                            ret = currDevice;
                            ret.SerialNumber = deviceDetails.SerialNumber;
                            ret.SWVersionMajor = deviceDetails.SWVersionMajor;
                            ret.SWVersionMinor = deviceDetails.SWVersionMinor;
                            ret.BatteryOK = deviceDetails.BatteryOK;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString() + " - Error retreiving devices details\n");
                    i++;
                }
                finally
                {
                    try
                    {
                        // Runs after every attempt, match or not, so each device is disconnected
                        // before the next one is tried. A failure to disconnect is swallowed so
                        // the search continues.
                        communicator.Disconnect();
                    }
                    catch
                    {
                    }
                }
            }
            return ret;
        }

        public static List<BLEDeviceConnectionInfo> DiscoverDevicesInRange()
        {
            Console.WriteLine(System.DateTime.Now.ToString() + " Start scanning for BLE devices");
            // Only devices seen in this scan are returned.
            dictionary.Clear();
            BleCom.SetOnDeviceDiscovered(OnDeviceDiscovered);
            BleCom.StartScan();
            StartPulseTimer();
            done = false;

            // Spins on the CPU until a timer tick sets done, so every scan lasts at least one full
            // Constants.deviceDiscoveryTimeout interval.
            while (!done)
            {
                // do nothing (wait for BLE discovery to perform)
            }

            BleCom.StopScan();

            List<BLEDeviceConnectionInfo> ret = new List<BLEDeviceConnectionInfo>();

            foreach (KeyValuePair<string, string> d in dictionary)
            {
                // Only the exact name "RigCom" is kept. Address is left at 0; the address string
                // is what every BleCom call uses.
                if (d.Value == "RigCom")
                {
                    BLEDeviceConnectionInfo connectionInfo = new BLEDeviceConnectionInfo();
                    connectionInfo.Address = 0;
                    connectionInfo.AddressAsString = d.Key;
                    connectionInfo.DeviceName = d.Value;
                    ret.Add(connectionInfo);
                }
            }
            return ret;
        }

        private static void StartPulseTimer()
        {

            // AutoReset keeps the timer firing every interval until a quiet tick stops and
            // disposes it. Each scan creates a new timer.
            bleDiscoveryTimeoutTimer = new System.Timers.Timer(Constants.deviceDiscoveryTimeout);
            bleDiscoveryTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            bleDiscoveryTimeoutTimer.AutoReset = true;
            bleDiscoveryTimeoutTimer.Enabled = true;
        }

        private static void StopPulseTimer()
        {
            bleDiscoveryTimeoutTimer.Stop();
            bleDiscoveryTimeoutTimer.Dispose();
        }

        private static void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            Console.WriteLine(System.DateTime.Now.ToString() + " Still scanning for BLE devices");
            // Example: if the first interval finds 3 new addresses, the scan continues and the
            // count resets to zero. If the next interval adds none, that tick ends the scan.
            if(devicesDiscoveredInLastNSeconds == 0)
            {
                Console.WriteLine(System.DateTime.Now.ToString() + " No new devices discovered. Stopping scan...");
                StopPulseTimer();
                done = true;
            }
            devicesDiscoveredInLastNSeconds = 0;
        }

        private static void OnDeviceDiscovered(String addr, String name)
        {
            // Repeat reports of an address are ignored, so only first sightings keep the scan
            // going.
            if (name == "") name = "(none)";

            if (!dictionary.ContainsKey(addr))
            {
                Console.WriteLine(System.DateTime.Now.ToString() + " BLE device discovered: name=\"{0}\"  address={1}.", name, addr);
                dictionary.Add(addr, name);
                devicesDiscoveredInLastNSeconds++;
            }
        }


        /// <summary>
        /// Connect only logs a timeout, so the returned communicator may not be connected.
        /// </summary>
        public BLECommunicator ConnectToDevice(BLEDeviceConnectionInfo inDevInfo)
        {
            BLECommunicator ret = new BLECommunicator(inDevInfo);
            ret.Connect();
            return ret;
        }

        /// <summary>
        /// Blocks until the disconnect callback has fired.
        /// </summary>
        public void DisconnectFromDevice(BLECommunicator inCommunicator)
        {
            inCommunicator.Disconnect();
        }

    }
}
