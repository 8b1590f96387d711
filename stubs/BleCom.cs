// Stand-in for the BleCom BLE radio library and the BelsaZo devices in range. The devices are read
// once per process from a plain text file (BLECOM_DEVICES names one, else BleComDevices.txt beside
// the program) and keep their state until the process ends. Callbacks come from the stand-in's own
// radio thread. A device marked far advertises but never completes a connection; one marked
// badflash has a bootloader that refuses every data chunk. A device answers the details and activate commands; after the enter-bootloader
// command it speaks the TI bootloader framing on its next connection, and a RESET after a whole
// image makes it run the bundled firmware version and write the received image to
// BleCom_<serial number>.bin in the temp folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BelsaZo_Activation.BLE;
using SelvaVik.FW;
using BootLoaderCommands = BelsaZo_Activation.TI.DeviceUpdater.BootLoaderCommands;

public static class BleCom
{
    public delegate void OnDataReceived(byte[] data, byte length);
    public delegate void OnDeviceConnected(String addr);
    public delegate void OnDeviceDisconnected(String addr);
    public delegate void OnDeviceDiscovered(String addr, String name);

    /// <summary>
    /// Status a bootloader reports for a command that it could not carry out.
    /// </summary>
    const byte COMMAND_RET_INVALID_CMD = 0x42;

    class SimulatedDevice
    {
        public string Address;
        public string Name;
        public int SerialNumber;
        public string Version;
        public long ActivationCode;
        public string BatteryOK;
        public string Fault;
        public bool Connected;

        public OnDataReceived DataCallback;
        public List<byte> Pending = new List<byte>();
        public bool BootLoaderRequested;
        public bool InBootLoader;
        public bool AwaitingStatusAck;
        public byte Status;
        public int ImageSize;
        public MemoryStream Image;
    }

    static Dictionary<string, SimulatedDevice> devices = null;
    static BlockingCollection<Action> radioQueue = new BlockingCollection<Action>();
    static bool scanning = false;
    static OnDeviceDiscovered onDeviceDiscovered;
    static OnDeviceConnected onDeviceConnected;
    static OnDeviceDisconnected onDeviceDisconnected;

    static BleCom()
    {
        Thread radioThread = new Thread(() =>
        {
            foreach (Action action in radioQueue.GetConsumingEnumerable())
            {
                action();
            }
        });
        radioThread.IsBackground = true;
        radioThread.Start();
    }

    /// <summary>
    /// Reads the device file on the first call; later calls keep the devices as they are.
    /// Each line: address, name, serial number, version "NN.NN", activation code, battery flag and
    /// an optional fault, far or badflash.
    /// </summary>
    public static void Initialize()
    {
        if (devices != null)
            return;

        string path = Environment.GetEnvironmentVariable("BLECOM_DEVICES")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BleComDevices.txt");
        devices = new Dictionary<string, SimulatedDevice>();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 6 || fields[0].StartsWith("#"))
                continue;

            devices[fields[0]] = new SimulatedDevice
            {
                Address = fields[0],
                Name = fields[1],
                SerialNumber = int.Parse(fields[2]),
                Version = fields[3],
                ActivationCode = long.Parse(fields[4]),
                BatteryOK = fields[5],
                Fault = fields.Length > 6 ? fields[6] : ""
            };
        }
    }

    public static void SetOnDeviceDiscovered(OnDeviceDiscovered callback)
    {
        onDeviceDiscovered = callback;
    }

    public static void StartScan()
    {
        scanning = true;
        foreach (SimulatedDevice device in devices.Values)
        {
            SimulatedDevice advertiser = device;
            radioQueue.Add(() =>
            {
                if (scanning)
                    onDeviceDiscovered(advertiser.Address, advertiser.Name);
            });
        }
    }

    public static void StopScan()
    {
        scanning = false;
    }

    public static void SetOnDeviceConnected(OnDeviceConnected callback)
    {
        onDeviceConnected = callback;
    }

    public static void SetOnDeviceDisconnected(OnDeviceDisconnected callback)
    {
        onDeviceDisconnected = callback;
    }

    public static void SetOnDataReceived(String addr, OnDataReceived callback)
    {
        devices[addr].DataCallback = callback;
    }

    /// <summary>
    /// A device asked to enter its bootloader speaks the bootloader framing on this connection.
    /// </summary>
    public static void Connect(String addr)
    {
        SimulatedDevice device = devices[addr];
        if (device.Fault == "far")
            return;

        radioQueue.Add(() =>
        {
            device.Connected = true;
            device.Pending.Clear();
            device.InBootLoader = device.BootLoaderRequested;
            device.BootLoaderRequested = false;
            device.AwaitingStatusAck = false;
            onDeviceConnected(addr);
        });
    }

    public static void Disconnect(String addr)
    {
        SimulatedDevice device = devices[addr];
        radioQueue.Add(() =>
        {
            device.Connected = false;
            device.InBootLoader = false;
            onDeviceDisconnected(addr);
        });
    }

    public static void Write(String addr, byte[] data, byte length)
    {
        SimulatedDevice device = devices[addr];
        byte[] received = new byte[length];
        Buffer.BlockCopy(data, 0, received, 0, length);
        radioQueue.Add(() =>
        {
            if (!device.Connected)
                return;

            device.Pending.AddRange(received);
            if (device.InBootLoader)
                RunBootLoader(device);
            else
                RunApplication(device);
        });
    }

    /// <summary>
    /// Sends data to the host in radio packets of at most 20 bytes.
    /// </summary>
    static void Send(SimulatedDevice device, byte[] data)
    {
        for (int index = 0; index < data.Length; index += 20)
        {
            byte length = (byte)Math.Min(20, data.Length - index);
            byte[] packet = new byte[length];
            Buffer.BlockCopy(data, index, packet, 0, length);
            device.DataCallback(packet, length);
        }
    }

    static void RunApplication(SimulatedDevice device)
    {
        while (device.Pending.Count > 0)
        {
            byte command = device.Pending[0];
            if (command == SfsCommands.SFS_ACTIVATE_COMMAND)
            {
                // The command is followed by the 4 bytes of the activation code, little-endian.
                if (device.Pending.Count < 5)
                    return;
                long code = BitConverter.ToUInt32(device.Pending.GetRange(1, 4).ToArray(), 0);
                device.Pending.RemoveRange(0, 5);
                Send(device, new byte[] { (byte)(code == device.ActivationCode ? 1 : 0) });
                continue;
            }

            device.Pending.RemoveAt(0);
            if (command == SfsCommands.SFS_GET_DEVICE_DETAILS_COMMAND)
            {
                byte[] details = Encoding.UTF8.GetBytes(String.Format("{{\"sn\":{0},\"version\":\"{1}\",\"batLevelOK\":{2}}}",
                    device.SerialNumber, device.Version, device.BatteryOK));
                Send(device, new byte[] { (byte)details.Length });
                Send(device, details);
            }
            else if (command == SfsCommands.SFS_ENTER_BOOT_LOADER_COMMAND)
            {
                device.BootLoaderRequested = true;
            }
        }
    }

    /// <summary>
    /// Reads packets framed as [size][checksum][payload], size counting the 2 header bytes, and
    /// answers each with ACK when the checksum (the byte sum of the payload) holds, else NAK.
    /// </summary>
    static void RunBootLoader(SimulatedDevice device)
    {
        List<byte> pending = device.Pending;
        while (pending.Count > 0)
        {
            if (device.AwaitingStatusAck)
            {
                // The host answers the status packet with ACK or NAK.
                pending.RemoveAt(0);
                device.AwaitingStatusAck = false;
                continue;
            }
            if (pending[0] < 3)
            {
                pending.RemoveAt(0);
                continue;
            }
            if (pending.Count < pending[0])
                return;

            byte checksum = pending[1];
            byte[] payload = pending.GetRange(2, pending[0] - 2).ToArray();
            pending.RemoveRange(0, pending[0]);
            byte sum = 0;
            foreach (byte value in payload)
            {
                sum += value;
            }
            if (sum != checksum)
            {
                Send(device, new byte[] { BootLoaderCommands.COMMAND_NAK });
                continue;
            }

            Send(device, new byte[] { BootLoaderCommands.COMMAND_ACK });
            RunBootLoaderCommand(device, payload);
        }
    }

    static void RunBootLoaderCommand(SimulatedDevice device, byte[] payload)
    {
        byte command = payload[0];
        if (command == BootLoaderCommands.COMMAND_GET_STATUS)
        {
            Send(device, new byte[] { 3, device.Status, device.Status });
            device.AwaitingStatusAck = true;
            return;
        }

        device.Status = BootLoaderCommands.COMMAND_RET_SUCCESS;
        if (command == BootLoaderCommands.COMMAND_DOWNLOAD && payload.Length == 9)
        {
            // Address, then size, each 4 bytes, most significant first; the address is not used.
            device.ImageSize = (payload[5] << 24) | (payload[6] << 16) | (payload[7] << 8) | payload[8];
            device.Image = new MemoryStream();
        }
        else if (command == BootLoaderCommands.COMMAND_SEND_DATA && device.Image != null
            && device.Image.Length + payload.Length - 1 <= device.ImageSize && device.Fault != "badflash")
        {
            device.Image.Write(payload, 1, payload.Length - 1);
        }
        else if (command == BootLoaderCommands.COMMAND_RESET)
        {
            if (device.Image != null && device.Image.Length == device.ImageSize)
            {
                device.Version = String.Format("{0:D2}.{1:D2}", FWVersionInfo.versionMajor, FWVersionInfo.versionMinor);
                string imagePath = Path.Combine(Path.GetTempPath(), "BleCom_" + device.SerialNumber + ".bin");
                File.WriteAllBytes(imagePath, device.Image.ToArray());
                Console.WriteLine("BleCom stand-in: device {0} runs the new image {1}, written to {2}", device.SerialNumber, device.Version, imagePath);
            }
            device.Image = null;
            device.InBootLoader = false;
        }
        else
        {
            device.Status = COMMAND_RET_INVALID_CMD;
        }
    }
}
