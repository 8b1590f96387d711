using System;
using System.Diagnostics;
using SelvaVik.BLE;
using Xunit;

namespace SelvaVik.Tests
{
    public class CloseTests
    {
        [Fact]
        public void CleanupBLE_HasTheHelperPutTheDriverBack_Once()
        {
            BLEWrapper wrapper = new BLEWrapper();
            Assert.Equal(BLEWrapper.BLEStatus.bleOK, wrapper.SetupBLE());
            Assert.NotNull(libwdi.swappedDeviceId);

            wrapper.CleanupBLE();
            Assert.Null(libwdi.swappedDeviceId);

            // A second clean-up asks nothing: a restore request would wait for a helper that is gone.
            Stopwatch watch = Stopwatch.StartNew();
            wrapper.CleanupBLE();
            Assert.True(watch.ElapsedMilliseconds < 1000);
        }
    }
}
