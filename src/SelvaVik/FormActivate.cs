/*
 * Runs a Windows Forms dialog that activates a BLE device from a 12-character code. On first show
 * it sets up the BLE wrapper behind a modal WaitForm and then enables the code box, and each
 * keystroke checks length and checksum before Activate is enabled. The Activate handler runs
 * DoActivate behind another WaitForm and reads three result flags to pick the next screen. When
 * the device runs older firmware than the embedded image, the Update path flashes it with progress
 * shown on the form and asks for a power cycle and a second Activate; Dispose cleans up BLE.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SelvaVik.BLE;
using BelsaZo_Activation.BLE;
using TI = BelsaZo_Activation.TI;

namespace SelvaVik
{
    public partial class FormActivate : Form
    {
        #region Private property
        /// <summary>
        /// When true, BLE setup and device scanning are skipped and activation only waits about
        /// five seconds.
        /// </summary>
        bool simulationMode = false;
        BLEWrapper _BLEWrapper = null;

        // result of activation
        bool updateNecessary = false;
        /// <summary>
        /// Written by DoActivate or DoUpdate and read afterwards by button1_Click to choose which
        /// controls and message to show.
        /// </summary>
        bool success = false;
        bool deviceFound = false;
        #endregion

        public FormActivate()
        {
            InitializeComponent();
            // The relative path is resolved against the process's current directory, and a missing
            // file makes the constructor throw.
            Bitmap bm = new Bitmap("logo_transparent_high_res.png");
            pictureBox1.Image = bm;
        }

        /// <summary>
        /// Runs as the WaitForm's work item when the form is first shown. The wrapper object exists
        /// even in simulation mode, so Dispose still calls CleanupBLE on it; the returned status
        /// selects FormReady or InitFailed.
        /// </summary>
        private void formInitBLE()
        {
            _BLEWrapper = new BLEWrapper();
            int returnCode = BLEWrapper.BLEStatus.bleOK;
            // don't init BLE wrapper if simulating
            if(!simulationMode)
            {
                returnCode = _BLEWrapper.SetupBLE();
            }

            if (returnCode == BLEWrapper.BLEStatus.bleOK)
                FormReady();
            else
                InitFailed(returnCode);
        }

        /// <summary>
        /// Hides the code-entry controls and shows a message chosen by the BLE status code; each
        /// change goes through Invoke when needed, so it works whether or not the caller is on the
        /// UI thread.
        /// </summary>
        private void InitFailed(int inCode)
        {
            if (button1.InvokeRequired)
            {
                button1.Invoke(new Action(() => button1.Visible = false));
            }
            else
            {
                button1.Visible = false;
            }

            if (label1.InvokeRequired)
            {
                label1.Invoke(new Action(() => label1.Visible = false));
            }
            else
            {
                label1.Visible = false;
            }

            if (textBox1.InvokeRequired)
            {
                textBox1.Invoke(new Action(() => textBox1.Visible = false));
            }
            else
            {
                textBox1.Visible = false;
            }

            string errorMessageStr = "";
            switch (inCode)
            {
                case BLEWrapper.BLEStatus.bleNotAdmin:
                    errorMessageStr = "Failed to initialize communication. Make sure you run this application as Administrator.";
                    break;
                case BLEWrapper.BLEStatus.bleNoDongle:
                    errorMessageStr = "Failed to initialize communication. Make sure the BelsaZo dongle is plugged in.";
                    break;
                case BLEWrapper.BLEStatus.bleUnknownError:
                    errorMessageStr = "Failed to initialize communication. Please restart your computer and try again.";
                    break;
                // Any other non-OK status sets the instructions to an empty string, leaving only
                // the Done button.
                default:
                    break;
            }
            if (tbInstructions.InvokeRequired)
            {
                tbInstructions.Invoke(new Action(() => tbInstructions.Text = errorMessageStr));
            }
            else
            {
                tbInstructions.Text = errorMessageStr;
            }

            // enable the done button to close; the form marshals the call, because the hidden
            // button has no handle yet to tell which thread it belongs to
            if (InvokeRequired)
            {
                Invoke(new Action(() => buttonDone.Visible = true));
            }
            else
            {
                buttonDone.Visible = true;
            }
        }

        /// <summary>
        /// Only the code box is enabled here; Activate stays disabled until textBox1_TextChanged
        /// accepts a code.
        /// </summary>
        private void FormReady()
        {
            string nextActionText =
                "Type the activation code you recieved for the device and click the Activate button.";
            if (tbInstructions.InvokeRequired)
            {
                tbInstructions.Invoke(new Action(() => tbInstructions.Text = nextActionText));
            }
            else
            {
                tbInstructions.Text = nextActionText;
            }

            if (textBox1.InvokeRequired)
            {
                textBox1.Invoke(new Action(() => textBox1.Enabled = true));
            }
            else
            {
                textBox1.Enabled = true;
            }
        }

        /// <summary>
        /// Runs inside the WaitForm started by button1_Click and reports only through the three
        /// flags. The code is read from textBox1 even while that box is hidden, which is how
        /// Activate after an update reuses the same code.
        /// </summary>
        private void DoActivate()
        {
            // Reset the result flags so a retry after a failed run does not report a stale
            // outcome.
            updateNecessary = false;
            success = false;
            deviceFound = false;

            // don't scan for device if we are skipping the activation
            if (!simulationMode)
            {
                string code = textBox1.Text;

                // decode the serial number and the activation code
                long serialNum = SerialNumberUtils.GetSerialNumber(code);
                long activationCode = SerialNumberUtils.GetActivationCode(code);

                // A fresh BLEConnections is used per attempt; a null device leaves deviceFound
                // false and no connection is tried.
                BLEConnections connTracker = new BLEConnections();
                BLEDeviceConnectionInfo scannedDevice = connTracker.FindSpecificDevice(serialNum);

                // connect and activate the device, if found
                if (scannedDevice != null)
                {
                    deviceFound = true;
                    // check FW version on the device
                    Int16 connectedDeviceVer = (Int16)((scannedDevice.SWVersionMajor * 100) + scannedDevice.SWVersionMinor);
                    // Versions are compared as major * 100 + minor, so 1.9 becomes 109 and 2.3
                    // becomes 203.
                    Int16 fwVer = (Int16)((SelvaVik.FW.FWVersionInfo.versionMajor * 100) + SelvaVik.FW.FWVersionInfo.versionMinor);
                    // A newer embedded firmware, or the force flag, stops here without connecting,
                    // and the click handler then offers Update and Activate.
                    if (fwVer > connectedDeviceVer || SelvaVik.FW.FWVersionInfo.forceFWReflash)
                    {
                        // if necessary show button for update and activate
                        updateNecessary = true;
                    }
                    else
                    {
                        // don't update, just activate
                        BLECommunicator connectedDeviceComm = connTracker.ConnectToDevice(scannedDevice);
                        if (connectedDeviceComm != null)
                        {
                            // send command, and 4 bytes of activation code
                            connectedDeviceComm.Transmit(SfsCommands.SFS_ACTIVATE_COMMAND);
                            // The activation code has at most four base-36 digits, so its largest
                            // value, 1679615, fits in four bytes.
                            connectedDeviceComm.Transmit(BitConverter.GetBytes(activationCode), 4);

                            // The fixed pause gives the device time to answer before the single
                            // result byte is read; 1 means success and any other value failure.
                            Thread.Sleep(3000);

                            byte resultChar = connectedDeviceComm.ReceiveByte();
                            if (resultChar == 1)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                            }
                        }

                        // Disconnect is called even when ConnectToDevice returned null.
                        connTracker.DisconnectFromDevice(connectedDeviceComm);
                    }
                }
            }
            // simulation mode, simulate taking 5 seconds
            else
            {
                // use sleep to simulate taking 5 seconds
                for (int counter = 0; counter < (1000 * 5) / 10; counter++)
                {
                    // 500 sleeps of 10 ms make about five seconds; nothing sets success or
                    // deviceFound, so the click handler then shows the no-matching-device message.
                    Thread.Sleep(10);
                }
            }
        }
        /// <summary>
        /// Runs directly on the UI thread from buttonUpdateAndActivate_Click, not in a WaitForm. It
        /// resets success and deviceFound but leaves updateNecessary as DoActivate set it, and the
        /// firmware is extracted before the simulation check, so that also happens in simulation
        /// mode.
        /// </summary>
        private void DoUpdate()
        {
            success = false;
            deviceFound = false;

            // extract the FW image to a temp location to be used for update 
            string fwImageLoc = FWImageUtils.ExtractFWImage();
            // don't scan for device if we are skipping the activation
            if (!simulationMode)
            {
                string code = textBox1.Text;

                // decode the serial number
                long deviceSerialNum = SerialNumberUtils.GetSerialNumber(code);

                UpdateProgressLabel("Scanning devices. This process can take about 30 seconds. Please wait...");

                BLEConnections connTracker = new BLEConnections();
                // lookup the device
                BLEDeviceConnectionInfo scannedDevice = connTracker.FindSpecificDevice(deviceSerialNum);
                // found the device, start update and activate
                if (scannedDevice != null)
                {
                    deviceFound = true;
                    UpdateProgressLabel("Connecting to target device. This process can take a few seconds. Please wait...");
                    BLECommunicator deviceComm = connTracker.ConnectToDevice(scannedDevice);

                    if (deviceComm != null)
                    {
                        string updatingString = "Updating device " + deviceSerialNum.ToString() + ". Please wait...";
                        TI.DeviceUpdater devUpdater = new TI.DeviceUpdater(deviceComm);
                        // The updater gets the temp image path, both progress callbacks and
                        // updatingString; its boolean result is stored in success.
                        success = devUpdater.UpdateDevice(fwImageLoc, UpdateProgressBar, UpdateProgressLabel, updatingString);
                    }
                }
            }
        }

        /// <summary>
        /// Values outside 0 to 100 are dropped, because ProgressBar.Value throws outside Minimum
        /// and Maximum, which default to 0 and 100.
        /// </summary>
        private void UpdateProgressBar(int inValue)
        {
            // limit to 0-100
            if (inValue < 0 || inValue > 100)
                return;

            progressBar1.Value = inValue;
            // Update repaints at once, since the UI thread is busy inside DoUpdate and cannot
            // process paint messages; the label method below does the same.
            progressBar1.Update();
        }

        private void UpdateProgressLabel(string inValue)
        {
            labelMessage.Text = inValue;
            labelMessage.Update();
        }

        /// <summary>
        /// Disables Activate and the title-bar close box while the modal WaitForm runs DoActivate,
        /// then picks one of three screens: success with Done, an update offer with Update and
        /// Cancel, or a failure message that tells a missing device apart from a failed activation.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // hide the close button on title
            ControlBox = false;
            button1.Enabled = false;
            // show a wait dialog until the scan finishes
            var diffY = (Bounds.Height - ClientSize.Height) / 2;
            // Half the difference between window and client size is taken as the client area's
            // offset, so adding it and the form location turns the placeholder's client position
            // into a screen position for the wait dialog.
            var diffX = (Bounds.Width - ClientSize.Width) / 2;
            Point waitFormXY = new Point(pictureBoxPlaceHolder.Location.X + Location.X + diffX,
                                         pictureBoxPlaceHolder.Location.Y + Location.Y + diffY);
            using (var form = new WaitForm(DoActivate, "Scanning devices. Please wait...", waitFormXY))
            {
                form.ShowDialog(this);
            }
            // re-enable the activate button
            button1.Enabled = true;

            // handle result
            if (success)
            {
                button1.Visible = false;
                label1.Visible = false;
                textBox1.Visible = false;
                tbInstructions.Text = "Activation finished successfuly!";
                buttonDone.Visible = true;
            }
            else
            {
                if (updateNecessary)
                {
                    label1.Visible = false;
                    textBox1.Visible = false;
                    tbInstructions.Text =
                        "A new Software version is available for your device!  To automatically update the software and activate the device click on the Update button.  To stop now and start over later click the Cancel button.";

                    buttonDone.Visible = false;
                    button1.Visible = false;

                    buttonUpdateAndActivate.Visible = true;
                    buttonCancel.Visible = true;
                }
                else
                {
                    button1.Visible = false;
                    label1.Visible = false;
                    textBox1.Visible = false;

                    if (!deviceFound)
                    {
                        tbInstructions.Text =
                                "Activation failed. The supplied code does not match any discoverable device. Make sure the BelsaZo device is turned on and is placed near the computer and try again or check the activation code.";
                    }
                    else
                    {
                        tbInstructions.Text =
                                "Activation failed.";
                    }

                    buttonDone.Visible = true;
                }
            }
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            string inText = textBox1.Text;
            // Only a 12-character code whose last character matches the checksum of the first
            // eleven enables Activate; for example 00000000001D passes and 00000000001E does not.
            if (inText.Length != 12)
            {
                button1.Enabled = false;
                return;
            }

            // do checksum validation
            if (!SerialNumberUtils.ValidateCheckSum(inText))
            {
                button1.Enabled = false;
                return;
            }

            button1.Enabled = true;
        }

        /// <summary>
        /// The code is cleared before closing; Close then raises FormClosing, which shows the
        /// cleanup message.
        /// </summary>
        private void buttonDone_Click(object sender, EventArgs e)
        {
            // clean up
            buttonDone.Text = "Cleaning up";
            buttonDone.Enabled = false;

            // clear and hide the code field
            textBox1.Text = "";
            textBox1.Visible = false;

            Close();
        }

        /// <summary>
        /// Runs formInitBLE in a modal WaitForm placed over the placeholder with the same offset
        /// calculation as button1_Click; ShowDialog returns only after the wait form closes.
        /// </summary>
        private void FormActivate_Shown(object sender, EventArgs e)
        {
            // show a wait dialog until the following finishes
            var diffY = (Bounds.Height - ClientSize.Height) / 2;
            var diffX = (Bounds.Width - ClientSize.Width) / 2;
            Point waitFormXY = new Point(pictureBoxPlaceHolder.Location.X + Location.X + diffX,
                                         pictureBoxPlaceHolder.Location.Y + Location.Y + diffY);
            using (var form = new WaitForm(formInitBLE, "Initializing BT communication. Please wait...", waitFormXY))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Shows the progress label and bar in place of the instructions, runs DoUpdate
        /// synchronously, then asks for a power cycle and brings back Activate with the code still
        /// held in the hidden textBox1.
        /// </summary>
        private void buttonUpdateAndActivate_Click(object sender, EventArgs e)
        {
            ControlBox = false;

            // put the labels for progress visible
            tbInstructions.Visible = false;
            labelMessage.Visible = true;
            progressBar1.Visible = true;
            DoUpdate();

            // hide the progress labels
            labelMessage.Visible = false;
            progressBar1.Visible = false;

            // move to the instructions to turn off/turn on
            tbInstructions.Visible = true;
            tbInstructions.Text =
                        "Please turn the device off and then on again, and then press the Activate button.";

            // swap buttons
            buttonUpdateAndActivate.Visible = false;
            buttonCancel.Visible = false;
            button1.Visible = true;
        }

        private void FormActivate_Load(object sender, EventArgs e)
        { }

        private void FormActivate_FormClosing(object sender, FormClosingEventArgs e)
        {
            buttonDone.Enabled = false;
            buttonDone.Text = "Cleaning up";

            button1.Visible = false;
            buttonDone.Visible = true;
            labelMessage.Visible = false;
            progressBar1.Visible = false;
            tbInstructions.Text =
                        "Cleaning up BlueTooth communicator. This can take a few seconds. The dialog will be closed when cleaning up is done.";
            tbInstructions.Visible = true;
            // Refresh paints the cleanup message at once, because the BLE cleanup that follows in
            // Dispose can keep the UI thread busy for a few seconds.
            this.Refresh();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            // CleanupBLE runs whenever a wrapper exists, whatever the disposing flag.
            if (_BLEWrapper != null)
                _BLEWrapper.CleanupBLE();

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Windows Forms needs the single-threaded apartment set by STAThread; Application.Run
            // returns when the activation form closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormActivate());
        }
    }
    
    /// <summary>
    /// Splits a 12-character base-36 code into fields: characters 0-1 and 5-6 form the activation
    /// code, 2-3 and 8-10 the serial number, and the last character is a checksum over the first
    /// eleven, so characters 4 and 7 feed only the checksum.
    /// </summary>
    class SerialNumberUtils
    {
        class SerialNumberStatusCodes
        {
            /// <summary>
            /// Negative results mark bad input, since decoding alphabet characters never gives a
            /// negative number.
            /// </summary>
            public static long badLength = -1;
            public static long badChecksum = -2;
        }

        private static string alphabet =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// XORs the first UTF-8 byte of each character, reduces it modulo 36 and maps it back to an
        /// alphabet character. For 00000000001 the ten zeros (0x30) cancel out, leaving 0x31 = 49,
        /// and 49 mod 36 = 13 gives D.
        /// </summary>
        private static string CalcCheckSum(string inS)
        {
            int baseVal = alphabet.Length;
            byte cs = 0;
            for (int counter = 0; counter < inS.Length; ++counter)
            {
                cs ^= System.Text.Encoding.UTF8.GetBytes(inS.ToCharArray(counter, 1))[0];
            }

            cs = (byte)(cs % baseVal);

            return alphabet.Substring(cs, 1);
        }

        public static bool ValidateCheckSum(string inAll)
        {
            // check arg length
            if (inAll.Length != 12) return false;

            string cs = inAll.Substring(11, 1);
            string csCheck = CalcCheckSum(inAll.Substring(0, 11));

            // The comparison is case-sensitive, and the expected character is always an uppercase
            // letter or a digit.
            return (cs == csCheck);
        }

        /// <summary>
        /// Reads the string as base-36 digits, most significant first, so 1Z decodes to 1 * 36 + 35
        /// = 71. A character outside the alphabet, such as a lowercase letter, has IndexOf -1 and
        /// adds -1.
        /// </summary>
        private static long Decode(string inS)
        {
            int base36 = alphabet.Length;
            int val;
            long tmpResult = 0;
            for (int counter = 0; counter < inS.Length; counter++)
            {
                val = alphabet.IndexOf(inS[counter]);
                tmpResult = tmpResult * base36 + val;
            }

            return tmpResult;
        }

        public static long GetSerialNumber(string inSerNumCode)
        {
            // check arg length
            if (inSerNumCode.Length != 12) return SerialNumberStatusCodes.badLength;
            // validate checksum
            if (!ValidateCheckSum(inSerNumCode)) return SerialNumberStatusCodes.badChecksum;
            // Five base-36 digits give at most 36^5 - 1 = 60466175; for 00000000001D this takes 00
            // and 001, giving 1.
            string tmp = inSerNumCode.Substring(2, 2) + inSerNumCode.Substring(8, 3);
            return Decode(tmp);
        }
        public static long GetActivationCode(string inSerNumCode)
        {
            // check arg length
            if (inSerNumCode.Length != 12) return SerialNumberStatusCodes.badLength;
            // validate checksum
            if (!ValidateCheckSum(inSerNumCode)) return SerialNumberStatusCodes.badChecksum;

            // Four digits give at most 1679615; for 00000000001D this takes 00 and 00, giving 0.
            string tmp = inSerNumCode.Substring(0, 2) + inSerNumCode.Substring(5, 2);
            return Decode(tmp);
        }
    }
}
