using System;
using SelvaVik.BLE;
using Xunit;

namespace SelvaVik.Tests
{
    public class StartTests
    {
        static int SetupWith(string usbDevices)
        {
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", usbDevices);
            BLEWrapper wrapper = new BLEWrapper();
            try
            {
                return wrapper.SetupBLE();
            }
            finally
            {
                wrapper.CleanupBLE();
                Environment.SetEnvironmentVariable("LIBWDI_DEVICES", null);
            }
        }

        [Fact]
        public void SetupBLE_IsReadyWithAWhiteListedDongle_AndReportsNoDongleWithout()
        {
            Assert.Equal(BLEWrapper.BLEStatus.bleOK, SetupWith("0A12:0001"));
            Assert.Equal(BLEWrapper.BLEStatus.bleNoDongle, SetupWith("1234:5678"));
        }

        [Fact]
        public void SetupBLE_NeedsBothIdsOfOneWhiteListedPair_AnywhereInTheList()
        {
            Assert.Equal(BLEWrapper.BLEStatus.bleNoDongle, SetupWith("0A12:21E8,0A5C:0001"));
            Assert.Equal(BLEWrapper.BLEStatus.bleOK, SetupWith("1234:5678,0A5C:21E8"));
        }
    }
}
