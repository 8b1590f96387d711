// Stand-in for libwdi, the Windows driver library, with the USB devices plugged in and the host's
// driver store. It lists the simulated USB devices given by LIBWDI_DEVICES (VID:PID pairs, for
// example "0A12:0001,1234:5678"; one white-listed dongle when unset, none when empty; a pair
// followed by "!" is a device whose driver install fails), and remembers which device had its
// driver swapped until the driver helper puts it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

public enum wdi_error
{
    WDI_SUCCESS = 0,
    WDI_ERROR_BUSY = -6,
}

public enum wdi_driver_type
{
    WDI_WINUSB,
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct wdi_device_info
{
    public IntPtr next;
    public ushort vid;
    public ushort pid;
    public bool is_composite;
    public byte mi;
    public string desc;
    public string device_id;
    public string hardware_id;
}

public struct wdi_options_create_list
{
    public bool list_all;
    public bool list_hubs;
    public bool trim_whitespaces;
}

public struct wdi_options_prepare_driver
{
    public wdi_driver_type driver_type;
    public bool disable_cat;
    public bool disable_signing;
    public bool use_wcid_driver;
}

public struct wdi_options_install_driver
{
    public IntPtr hWnd;
    public bool install_filter_driver;
    public uint pending_install_timeout;
}

public static class libwdi
{
    /// <summary>
    /// Device ID of the device whose original driver was swapped, null when none is.
    /// </summary>
    internal static string swappedDeviceId = null;

    /// <summary>
    /// Device IDs, from the last list, of the devices whose driver install fails.
    /// </summary>
    static HashSet<string> failingDeviceIds = new HashSet<string>();

    /// <summary>
    /// Builds an unmanaged linked list of the simulated USB devices; free it with
    /// wdi_destroy_list.
    /// </summary>
    public static wdi_error wdi_create_list(out IntPtr list, ref wdi_options_create_list options)
    {
        string setting = Environment.GetEnvironmentVariable("LIBWDI_DEVICES") ?? "0A12:0001";
        string[] pairs = setting.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // Built from the last device back, so the list keeps the setting's order.
        list = IntPtr.Zero;
        failingDeviceIds.Clear();
        for (int index = pairs.Length - 1; index >= 0; index--)
        {
            string pair = pairs[index];
            string[] ids = pair.TrimEnd('!').Split(':');
            wdi_device_info info = new wdi_device_info
            {
                next = list,
                vid = ushort.Parse(ids[0], NumberStyles.HexNumber),
                pid = ushort.Parse(ids[1], NumberStyles.HexNumber),
                desc = "USB device " + pair,
                hardware_id = String.Format("USB\\VID_{0}&PID_{1}", ids[0], ids[1]),
                device_id = String.Format("USB\\VID_{0}&PID_{1}\\{2}", ids[0], ids[1], index)
            };
            if (pair.EndsWith("!"))
                failingDeviceIds.Add(info.device_id);
            IntPtr node = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(wdi_device_info)));
            Marshal.StructureToPtr(info, node, false);
            list = node;
        }
        return wdi_error.WDI_SUCCESS;
    }

    public static wdi_error wdi_destroy_list(IntPtr list)
    {
        while (list != IntPtr.Zero)
        {
            IntPtr next = ((wdi_device_info)Marshal.PtrToStructure(list, typeof(wdi_device_info))).next;
            Marshal.DestroyStructure(list, typeof(wdi_device_info));
            Marshal.FreeHGlobal(list);
            list = next;
        }
        return wdi_error.WDI_SUCCESS;
    }

    public static wdi_error wdi_prepare_driver(ref wdi_device_info dev, string path, string inf_name, ref wdi_options_prepare_driver options)
    {
        Console.WriteLine("libwdi stand-in: driver for {0} prepared in {1}\\{2}", dev.device_id, path, inf_name);
        return wdi_error.WDI_SUCCESS;
    }

    /// <summary>
    /// Swaps the device's driver and starts the helper that holds the original one.
    /// </summary>
    public static wdi_error wdi_install_driver(ref wdi_device_info dev, string path, string inf_name, ref wdi_options_install_driver options)
    {
        if (failingDeviceIds.Contains(dev.device_id))
        {
            Console.WriteLine("libwdi stand-in: driver install for {0} failed", dev.device_id);
            return wdi_error.WDI_ERROR_BUSY;
        }

        swappedDeviceId = dev.device_id;
        Console.WriteLine("libwdi stand-in: driver of {0} swapped", dev.device_id);
        DriverHelper.Start();
        return wdi_error.WDI_SUCCESS;
    }
}
