using System;
using System.IO;
using System.Linq;
using BelsaZo_Activation.BLE;
using BelsaZo_Activation.TI;
using Xunit;

namespace SelvaVik.Tests
{
    /// <summary>
    /// 2D02XQFYKUY1 is the code of device 120346 in stubs/BleComDevices.txt, which runs older
    /// firmware.
    /// </summary>
    public class UpdateTests
    {
        static byte[] ImageReceivedBy(int serialNumber)
        {
            // The device writes everything it received to BleCom_<serial>.bin in the temp folder.
            return File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "BleCom_" + serialNumber + ".bin"));
        }

        [Fact]
        public void Update_StreamsTheEmbeddedImage_AndTheDeviceThenRunsTheBundledVersion()
        {
            using (FormActivate form = FormActivateDriver.Create())
            {
                FormActivateDriver.Get<System.Windows.Forms.TextBox>(form, "textBox1").Text = "2D02XQFYKUY1";
                // Runs the update directly, without the activate button.
                FormActivateDriver.Call(form, "DoUpdate");
                Assert.True(FormActivateDriver.Get<bool>(form, "success"));
            }

            // ExtractFWImage returns the path of the image it wrote out.
            byte[] embedded = File.ReadAllBytes(FWImageUtils.ExtractFWImage());
            Assert.Equal(embedded, ImageReceivedBy(120346));

            BLEDeviceConnectionInfo device = new BLEConnections().FindSpecificDevice(120346);
            // After the update, the device reports the bundled version.
            Assert.Equal(FW.FWVersionInfo.versionMajor, device.SWVersionMajor);
            Assert.Equal(FW.FWVersionInfo.versionMinor, device.SWVersionMinor);
        }

        [Fact]
        public void UpdateDevice_SendsAnImageOfWholeChunks_WithItsEmptyLastChunk()
        {
            // Two whole 252-byte chunks of varied bytes, so that every packet checksum counts.
            byte[] image = Enumerable.Range(0, 2 * 252).Select(i => (byte)(i * 7 + 1)).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);

            int progress = 0;
            Assert.True(UpdaterFor(120345).UpdateDevice(path, value => progress = value, label => { }, ""));

            // Progress has to end at 100.
            Assert.Equal(100, progress);
            Assert.Equal(image, ImageReceivedBy(120345));
        }

        /// <summary>
        /// Device 120349 refuses every data chunk: the first image has whole chunks, the second
        /// only its last one.
        /// </summary>
        [Theory]
        [InlineData(252 + 10)]
        [InlineData(10)]
        public void UpdateDevice_FailsWhenTheDeviceRefusesAChunk(int imageSize)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Enumerable.Repeat((byte)1, imageSize).ToArray());

            Assert.False(UpdaterFor(120349).UpdateDevice(path, value => { }, label => { }, ""));
        }

        static DeviceUpdater UpdaterFor(int serialNumber)
        {
            BLEConnections connections = new BLEConnections();
            // The serial must be in the device list, or no device is found to connect to.
            BLEDeviceConnectionInfo device = connections.FindSpecificDevice(serialNumber);
            return new DeviceUpdater(connections.ConnectToDevice(device));
        }
    }
}
