using System;
using System.Windows.Forms;
using SelvaVik.BLE;
using Xunit;

namespace SelvaVik.Tests
{
    public class StartTests
    {
        static FormActivate ShowWith(string usbDevices)
        {
            // LIBWDI_DEVICES lists the USB devices as vendor:product pairs, read while the form
            // starts.
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", usbDevices);
            FormActivate form = FormActivateDriver.Create();
            form.Show();
            // DoEvents runs the start-up messages posted by Show while the variable is still set.
            Application.DoEvents();
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", null);
            return form;
        }

        [Fact]
        public void Start_AsksForTheCodeWithADongle_AndOffersOnlyDoneWithoutOne()
        {
            using (FormActivate form = ShowWith("0A12:0001"))
            {
                Assert.StartsWith("Type the activation code", FormActivateDriver.Get<TextBox>(form, "tbInstructions").Text);
                Assert.True(FormActivateDriver.Get<TextBox>(form, "textBox1").Enabled);
            }

            using (FormActivate form = ShowWith("1234:5678"))
            {
                Assert.EndsWith("Make sure the BelsaZo dongle is plugged in.", FormActivateDriver.Get<TextBox>(form, "tbInstructions").Text);
                Assert.False(FormActivateDriver.Get<TextBox>(form, "textBox1").Visible);
                Assert.True(FormActivateDriver.Get<Button>(form, "buttonDone").Visible);
            }
        }

        [Fact]
        public void SetupBLE_NeedsBothIdsOfOneWhiteListedPair_AnywhereInTheList_AndAnInstalledDriver()
        {
            BLEWrapper wrapper = new BLEWrapper();
            // Both ids are whitelisted, but from different pairs, so no dongle is found.
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", "0A12:21E8,0A5C:0001");
            Assert.Equal(BLEWrapper.BLEStatus.bleNoDongle, wrapper.SetupBLE());

            // A dongle whose driver install fails.
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", "0A12:0001!");
            Assert.Equal(BLEWrapper.BLEStatus.bleUnknownError, wrapper.SetupBLE());

            // The whitelisted pair is found even when it is not first in the list.
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", "1234:5678,0A5C:21E8");
            Assert.Equal(BLEWrapper.BLEStatus.bleOK, wrapper.SetupBLE());
            wrapper.CleanupBLE();
            // Cleared so the device list does not reach later tests.
            Environment.SetEnvironmentVariable("LIBWDI_DEVICES", null);
        }
    }
}
