using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.Principal;
using System.Runtime.InteropServices;


using Protocol;
using Protocol.Messages;
using BelsaZo_Activation.BLE;

namespace SelvaVik.BLE
{
    /// <summary>
    /// Owns the dongle's driver swap. Call SetupBLE first and CleanupBLE afterwards.
    /// hasBeenInitialized is set only after a successful setup, so cleanup does nothing otherwise.
    /// </summary>
    class BLEWrapper
    {
        const string DEFAULT_DIR = "usb_driver";
        const string INF_NAME = "usb_device.inf";

        wdi_device_info _dev;

        PxPipedBleClient client = null;
        Thread installThread = null;
        wdi_error installResult = wdi_error.WDI_SUCCESS;

        bool hasBeenInitialized = false;

        /// <summary>
        /// Zero means success and every failure is negative.
        /// </summary>
        public class BLEStatus
        {
            public const int bleOK = 0;
            public const int bleNoDongle = -1;
            public const int bleNotAdmin = -2;
            public const int bleUnknownError = -3;
        }

        public BLEWrapper()
        {
            hasBeenInitialized = false;
        }

        public void InstallDriverThread()
        {
            wdi_options_install_driver options = new wdi_options_install_driver
            {
                /* [in] hWnd to display the wizard (usually the installer app) */
                hWnd = IntPtr.Zero,
                /* [in] If true, will attempt to install a filter driver in addition to the main driver. */
                install_filter_driver = false,
                /* [in] Timeout (in ms) to use for device driver install (0 for default 20 s) */
                pending_install_timeout = 0
            };

            // Relies on _dev and on the files that wdi_prepare_driver wrote to DEFAULT_DIR, so it
            // must run after a successful prepare.
            installResult = libwdi.wdi_install_driver(ref _dev, DEFAULT_DIR, INF_NAME, ref options);
        }

        void InstallDriverExecThread()
        {
            installThread = new Thread(InstallDriverThread);
            installThread.Start();

            // The install runs on its own thread. After a fixed 4000 ms wait this also waits for
            // it to finish, so that its result can be read.
            Thread.Sleep(4000);
            installThread.Join();
        }

        bool ReplaceDriver(Device device)
        {
            // With is_composite false and mi 0, the whole device is targeted rather than one
            // interface of it.
            _dev = new wdi_device_info() {
                next = IntPtr.Zero,
                vid = device.VendorId,
                pid = device.ProductId,
                is_composite = false,
                mi = 0,
                desc = "HCI-compatible BLE Controller exclusive access driver",
                hardware_id = device.HardwareId,
                device_id = device.DeviceId
            };

            wdi_options_prepare_driver prepareOptions = new wdi_options_prepare_driver
            {
                driver_type = wdi_driver_type.WDI_WINUSB,
                /* If calling develop_driver(), whether a catalog file needs to be used. */
                disable_cat = false,
                /* If calling develop_driver(), whether the driver should be self-signed. */
                disable_signing = false,
                /* If calling develop_driver(), whether to use a bundled WCID driver for the VID:PID provided or not. */
                use_wcid_driver = false
            };

            // Prepare driver
            wdi_error r = libwdi.wdi_prepare_driver(ref _dev, DEFAULT_DIR, INF_NAME, ref prepareOptions);
            if (r!= wdi_error.WDI_SUCCESS)
            {
                Console.WriteLine(String.Format("wdi_prepare_driver error: {0}", r.ToString()));
                return false;
            }

            Console.WriteLine("installing driver...");
            InstallDriverExecThread();
            r = installResult;

            if (r != wdi_error.WDI_SUCCESS)
            {
                Console.WriteLine(String.Format("wdi_install_driver error: {0}", r.ToString()));
                return false;
            }

            return true;
        }

        List<Device> ListDevices()
        {
            List<Device> list = new List<Device>();
            wdi_options_create_list options = new wdi_options_create_list()
            {
                list_all = true,
                list_hubs = true,
                trim_whitespaces = true
            };

            IntPtr deviceList;
            IntPtr listHead = IntPtr.Zero;
            if (libwdi.wdi_create_list(out deviceList, ref options) == wdi_error.WDI_SUCCESS)
            {
                // listHead keeps the first node so the whole native list can be destroyed after
                // deviceList has walked to its end.
                listHead = deviceList;
                wdi_error r = wdi_error.WDI_SUCCESS;
                while (deviceList != IntPtr.Zero && r == wdi_error.WDI_SUCCESS)
                {
                    // Each node is read into a managed Device before the list is destroyed, so the
                    // returned list stays usable afterwards.
                    wdi_device_info info = (wdi_device_info)Marshal.PtrToStructure(deviceList, typeof(wdi_device_info));
                    list.Add(new Device()
                    {
                        VendorId = info.vid,
                        ProductId = info.pid,
                        HardwareId = info.hardware_id,
                        DeviceId = info.device_id
                    });
                    deviceList = info.next;
                }
            }

            wdi_error wdiDestroyError = libwdi.wdi_destroy_list(listHead);
            if (wdiDestroyError != wdi_error.WDI_SUCCESS)
                Console.WriteLine(String.Format("wdi_destroy_list error: {0}", wdiDestroyError.ToString()));

            return list;
        }

        static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public int SetupBLE()
        {
            // Swapping a device driver needs elevation, so this check runs before any device work.
            if (!IsAdministrator()) return BLEStatus.bleNotAdmin;

            var devicesWhitelist = BLEConfig.GetDevicesWhiteList();

            List<Device> connectedDevices = ListDevices();
            Device targetDevice = null;

            // The first connected device matching any whitelisted vendor/product pair wins, in
            // enumeration order. The inner break leaves only the whitelist loop, hence the second
            // check.
            foreach (var device in connectedDevices)
            {
                foreach (var pair in devicesWhitelist)
                {
                    if ((device.VendorId == pair.Item1)
                        && (device.ProductId == pair.Item2))
                    {
                        targetDevice = device;
                        break;
                    }
                }
                if (targetDevice != null)
                {
                    break;
                }
            }

            if (targetDevice == null)
            {
                Console.WriteLine("cannot find supported device connected");
                return BLEStatus.bleNoDongle;
            }

            // Replace target device driver with generic driver to have exclusive access
            Console.WriteLine("replacing driver...");

            if (!ReplaceDriver(targetDevice))
            {
                Console.WriteLine("failed to replace driver");
                return BLEStatus.bleUnknownError;
            }
            else
            {
                Console.WriteLine("driver replaced");
                client = new PxPipedBleClient();
                hasBeenInitialized = true;
                return BLEStatus.bleOK;
            }
        }

        public void CleanupBLE()
        {
            if (hasBeenInitialized)
            {
                if (installThread != null)
                {
                    // Stops the install thread if it is still running before the restore is
                    // requested.
                    installThread.Abort();
                }

                StatusCode status = default(StatusCode);
                // Connect to original driver process (over IPC)

                try {
                    if (client != null)
                    {
                        // Waits up to 30000 ms for the helper process to put back the original
                        // driver.
                        status = client.RestoreDriver(30000);
                        client.Stop();
                    }
                }
                catch (TimeoutException)
                {
                    Console.WriteLine("failed to connect to restore driver, reason: timeout");
                    client.Stop();
                    // Returning here leaves hasBeenInitialized true, so a later call tries the
                    // restore again.
                    return;
                }

                Console.WriteLine("done");

                hasBeenInitialized = false;
            }
        }
    }
}
