using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelsaZo_Activation.BLE;
using Xunit;

namespace SelvaVik.Tests
{
    /// <summary>
    /// Codes for the devices in stubs/BleComDevices.txt: E002XVLYKUX6 is serial 120345 with its
    /// activation code 654321 and the bundled firmware version.
    /// </summary>
    public class ActivationTests
    {
        /// <summary>
        /// Types a code, runs the activate handler directly and returns the instructions text. The
        /// caller disposes the form it hands back.
        /// </summary>
        static string ActivateWith(string code, out FormActivate form)
        {
            form = FormActivateDriver.Create();
            FormActivateDriver.Get<TextBox>(form, "textBox1").Text = code;
            FormActivateDriver.Call(form, "button1_Click", form, EventArgs.Empty);
            return FormActivateDriver.Get<TextBox>(form, "tbInstructions").Text;
        }

        [Fact]
        public void Activate_WithTheDevicesCode_Succeeds()
        {
            FormActivate form;
            Assert.Equal("Activation finished successfuly!", ActivateWith("E002XVLYKUX6", out form));
            form.Dispose();
        }

        [Theory]
        [InlineData("2D02XQFYKUX0", "Activation failed.")]
        [InlineData("E00LXVLYFLR2", "does not match any discoverable device")]
        [InlineData("4R02XGUYKUZF", "A new Software version is available")]
        public void Activate_ReportsAWrongCode_AnUnknownDevice_AndOlderFirmware(string code, string text)
        {
            FormActivate form;
            Assert.Contains(text, ActivateWith(code, out form));
            // Only the older-firmware case sets updateNecessary. A wrong code and an unknown
            // device both leave it false.
            Assert.Equal(text.StartsWith("A new"), FormActivateDriver.Get<bool>(form, "updateNecessary"));
            form.Dispose();
        }

        [Fact]
        public void Search_ForgetsDevicesOfEarlierScans_AndPassesOverADeviceThatNeverConnects()
        {
            // Plants an address in the static dictionary, as if an earlier scan had found it. A
            // new discovery must not return it.
            Dictionary<string, string> seen = (Dictionary<string, string>)typeof(BLEConnections)
                .GetField("dictionary", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            seen["00:1A:7D:DA:71:99"] = "RigCom";
            BLEConnections connections = new BLEConnections();
            Assert.DoesNotContain(BLEConnections.DiscoverDevicesInRange(), device => device.AddressAsString == "00:1A:7D:DA:71:99");

            // Serial 120350 is the device marked far, the last one asked.
            Task<BLEDeviceConnectionInfo> search = Task.Run(() => connections.FindSpecificDevice(120350));
            // The time limit turns a search that never ends into a failure instead of a hung test
            // run. A null result means no device matched.
            Assert.True(search.Wait(TimeSpan.FromSeconds(90)), "the search did not end");
            Assert.Null(search.Result);
        }

        [Fact]
        public void ActivateButton_IsEnabledOnlyForTwelveCharactersWithTheirChecksum()
        {
            using (FormActivate form = FormActivateDriver.Create())
            {
                TextBox textBox = FormActivateDriver.Get<TextBox>(form, "textBox1");
                Button activate = FormActivateDriver.Get<Button>(form, "button1");
                // Eleven characters keep the button disabled. So do twelve whose last character
                // breaks the checksum.
                textBox.Text = "E002XVLYKUX";
                Assert.False(activate.Enabled);
                textBox.Text = "E002XVLYKUX7";
                Assert.False(activate.Enabled);
                textBox.Text = "E002XVLYKUX6";
                Assert.True(activate.Enabled);
            }
        }

        [Fact]
        public void Code_GivesSerialNumberAndActivationCode_OrTheErrorForLengthAndChecksum()
        {
            Assert.Equal(120345, SerialNumberUtils.GetSerialNumber("E002XVLYKUX6"));
            Assert.Equal(654321, SerialNumberUtils.GetActivationCode("E002XVLYKUX6"));
            // -1 reports a wrong length, and -2 a checksum that does not match.
            Assert.Equal(-1, SerialNumberUtils.GetSerialNumber("E002XVLYKUX"));
            Assert.Equal(-2, SerialNumberUtils.GetActivationCode("E002XVLYKUX7"));
        }

        [Fact]
        public void DeviceDetails_FallBackForMissingSerialNumber_MalformedVersion_AndMissingBatteryFlag()
        {
            BLEConnections connections = new BLEConnections();
            Func<string, BLEConnections.DeviceDetails> parse = json => connections.GetDeviceDetailsFromInfo(System.Text.Encoding.UTF8.GetBytes(json));

            // Without sn, the serial falls back to 9999. Version and battery then stay at their
            // defaults even though the JSON carries them.
            BLEConnections.DeviceDetails noSerial = parse("{\"version\":\"01.12\",\"batLevelOK\":1}");
            Assert.Equal(9999, noSerial.SerialNumber);
            Assert.Equal(0, noSerial.SWVersionMinor);
            Assert.False(noSerial.BatteryOK);

            // A version without two digits before the dot gives 0.0, while the serial is still
            // read.
            BLEConnections.DeviceDetails shortVersion = parse("{\"sn\":120345,\"version\":\"1.12\",\"batLevelOK\":0}");
            Assert.Equal(120345, shortVersion.SerialNumber);
            Assert.Equal(0, shortVersion.SWVersionMajor);
            Assert.Equal(0, shortVersion.SWVersionMinor);
            Assert.False(shortVersion.BatteryOK);

            // A missing batLevelOK counts as a good battery.
            BLEConnections.DeviceDetails noBattery = parse("{\"sn\":120345,\"version\":\"01.12\"}");
            Assert.Equal(1, noBattery.SWVersionMajor);
            Assert.Equal(12, noBattery.SWVersionMinor);
            Assert.True(noBattery.BatteryOK);
        }

        [Fact]
        public void Receive_ReadsAReplyAcrossTheEndOfTheRingBuffer_AndTimesOutWhenNothingCame()
        {
            MethodInfo onDataReceived = typeof(BLECommunicator).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Static);
            // Calls the private receive callback as the radio would. The length goes as a byte, so
            // one call carries at most 255 bytes.
            Action<byte[]> radio = data => onDataReceived.Invoke(null, new object[] { data, (byte)data.Length });

            BleCom.Initialize();
            BLECommunicator communicator = new BLECommunicator(new BLEDeviceConnectionInfo { AddressAsString = "00:1A:7D:DA:71:04" });
            communicator.Connect();
            try
            {
                byte[] first = Enumerable.Range(0, 250).Select(i => (byte)i).ToArray();
                // Four 250-byte arrivals put 1000 bytes in the buffer. Reading 990 leaves bytes
                // 240..249 of the last one.
                for (int i = 0; i < 4; i++)
                {
                    radio(first);
                }
                byte[] skipped = new byte[990];
                communicator.Receive(skipped, 0, 990);

                // 10 bytes are left at 990..999; 40 more fill the ring to its end and wrap to 0.
                byte[] second = Enumerable.Range(100, 40).Select(i => (byte)i).ToArray();
                radio(second);
                byte[] reply = new byte[50];
                communicator.Receive(reply, 0, 50);
                // The expected reply is 240..249 from the first array, then 100..139 from the
                // second.
                Assert.Equal(first.Skip(240).Concat(second).ToArray(), reply);

                // The buffer is empty now, so a single-byte read has to time out.
                Assert.Throws<TimeoutException>(() => communicator.ReceiveByte());
            }
            finally
            {
                // Disconnects even on failure, since the BLE state is static and would reach the
                // next test.
                communicator.Disconnect();
            }
        }
    }
}
