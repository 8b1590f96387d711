/*
 * Writes a firmware image into a device's bootloader over a BLECommunicator. UpdateDevice sends
 * the enter-bootloader command and reconnects. It then sends a download command carrying the start
 * address and image size, streams the file in 252-byte chunks, and finally sends reset. Download
 * and data commands go through SendCommand, which frames them with TIPacketHandler, waits for an
 * ACK, then asks for status and expects the success code. updateProgress turns the running
 * percentage into a time-left estimate kept in instance fields, and the finally block disconnects
 * the communicator.
 */
using System;
using System.Diagnostics;
using BelsaZo_Activation.BLE;

namespace BelsaZo_Activation.TI
{
    internal class DeviceUpdater
    {
        /// <summary>
        /// Used for the whole update; UpdateDevice disconnects it, reconnects it, and disconnects
        /// it again at the end.
        /// </summary>
        BLECommunicator dc = null;
        public DeviceUpdater(BLECommunicator inCommunicator)
        {
            dc = inCommunicator;
            _stopWatch = new Stopwatch();
        }
        /// <summary>
        /// Returns true only when the command packet is ACKed, the GET_STATUS packet is ACKed, and
        /// the first byte of the status reply is COMMAND_RET_SUCCESS. If the status reply fails its
        /// checksum, GetPacket NAKs it, but its bytes are still tested here.
        /// </summary>
        private bool SendCommand(TIPacketHandler packetHandler, byte[] buffer, byte size)
        {
            Console.WriteLine(DateTime.Now.ToString() + " Before SendPacket");
            if (!packetHandler.SendPacket(buffer, size, true))
            {
                Console.WriteLine(DateTime.Now.ToString() + " Error sending packet of size {0}", size.ToString());
                return false;
            }
            Console.WriteLine(DateTime.Now.ToString() + " After SendPacket");
            // Send a get status command
            byte[] sendBuffer = new byte[] { BootLoaderCommands.COMMAND_GET_STATUS };
            if (!packetHandler.SendPacket(sendBuffer, 1, true))
            {
                Console.WriteLine(DateTime.Now.ToString() + " Error while sending COMMAND_GET_STATUS");
                return false;
            }
            else
            {
                // Receive the command return status
                byte[] receiveBuffer;
                int receiveSize;
                packetHandler.GetPacket(out receiveBuffer, out receiveSize);

                // Verify return value
                bool success = receiveSize > 0 && receiveBuffer[0] == BootLoaderCommands.COMMAND_RET_SUCCESS;
                if (!success)
                {
                    Console.WriteLine(DateTime.Now.ToString() + " Error: Command {0} (size = {1})", buffer[0].ToString("X"), size.ToString());
                }
                return success;
            }
        }

        /// <summary>
        /// Estimate state kept across updateProgress calls: the progress at which the clock
        /// started, the last time left shown, and the progress gain at the last estimate.
        /// _prevSecondsLeft starts at 60,000, so nearly any first estimate counts as lower.
        /// </summary>
        int _startProgressValue = 0;
        int _prevSecondsLeft = 60 * 1000;
        int _prevPercentageDone = 0;
        Stopwatch _stopWatch = null;

        /// <summary>
        /// Keeps tracks of upload progress and estimates time left.
        /// If an error was reported (inProgress is -1), it restarts the progress clock.
        /// </summary>
        /// <returns>String representing estimated time left, if updated, otherwise ""</returns>
        private string updateProgress(int inProgress, Action<int> inProgressUpdater)
        {
            string estimatedTimeLeft = "";
            // A -1 stops the clock, so the branch below restarts it with -1 as the starting value.
            if (inProgress == -1)
            {
                if (_stopWatch.IsRunning)
                {
                    _stopWatch.Stop();
                }
            }
            if (!_stopWatch.IsRunning)
            {
                _stopWatch.Restart();
                _startProgressValue = inProgress;
                Console.WriteLine(DateTime.Now.ToString() + ",Starting clock...");
            }
            else
            {
                // A new estimate is computed only when the gain since the clock started has grown
                // by at least 2 points over the gain at the last estimate.
                int prgDiff = inProgress - _startProgressValue;
                if(prgDiff - _prevPercentageDone > 1)
                {
                    _prevPercentageDone = prgDiff;
                    double timeElapsed = _stopWatch.Elapsed.TotalMilliseconds;
                    if (prgDiff > 0)
                    {
                        // Example: with the clock started at 0 and progress now at 10 after 20,000
                        // ms, the rate is 2,000 ms per point. That gives (100 - 10) × 2,000 / 1000
                        // = 180 seconds, shown as "3:00".
                        double msPerPrg = timeElapsed / prgDiff;
                        int secondsLeft = (int)((100 - inProgress) * msPerPrg / 1000.0);
                        Console.WriteLine(DateTime.Now.ToString() + ",{0},{1},{2},{3},{4}", inProgress.ToString(), timeElapsed.ToString(), msPerPrg.ToString(), secondsLeft.ToString(), _prevSecondsLeft.ToString());
                        // Only a lower estimate replaces the shown one, and UpdateDevice keeps the
                        // old text when the result is "", so the time left it displays only goes
                        // down.
                        if (secondsLeft < _prevSecondsLeft)
                        {
                            int minutesLeft = secondsLeft / 60;
                            int secondsLeftLast = secondsLeft - minutesLeft * 60;
                            estimatedTimeLeft = String.Format("Estimated time left: {0}:{1}", minutesLeft.ToString(), secondsLeftLast.ToString("D2"));
                            _prevSecondsLeft = secondsLeft;
                        }
                    }
                }
            }
            // The raw value, -1 included, is passed to the caller's progress callback on every
            // call.
            inProgressUpdater.Invoke(inProgress);
            return estimatedTimeLeft;
        }

        /// <summary>
        /// Returns true once every chunk is accepted. It returns false for a null communicator, a
        /// failed download command, a full chunk rejected 10 times, a rejected last chunk, or an
        /// exception raised before the chunks finish.
        /// </summary>
        public bool UpdateDevice(string inFWPath, Action<int> inProgressUpdater, Action<string> inUpdateProgressLabel, string inDefaultLabel)
        {
            bool success = false;
            String progressTimerString = "";
            if (dc == null)
            {
                return false;
            }
            inUpdateProgressLabel.Invoke("Preparing device for update...");
            {
                TIPacketHandler packetHandler = new TIPacketHandler(dc);
                try
                {
                    // The enter-bootloader command is sent, then the link is dropped and reopened,
                    // with fixed pauses between the steps, before any bootloader command goes out.
                    System.Threading.Thread.Sleep(1000);
                    Console.WriteLine(DateTime.Now.ToString() + " Sending ENTER_BOOTLOADER command...");
                    dc.Transmit(SfsCommands.SFS_ENTER_BOOT_LOADER_COMMAND);
                    System.Threading.Thread.Sleep(1500);
                    dc.Disconnect();
                    System.Threading.Thread.Sleep(1500);
                    // Connect recreates the semaphore that Disconnect just disposed, which the
                    // Receive calls for the replies below need.
                    dc.Connect();

                    int firmwareSize = (int)new System.IO.FileInfo(inFWPath).Length;
                    Console.WriteLine(DateTime.Now.ToString() + " Image file size: {0}", firmwareSize.ToString());

                    byte bufferSize = dc.GetWorkingBufferSize();
                    UInt32 startingAddress = 0x0000;

                    // Download Buffer contains 9 bytes
                    byte[] downloadBuffer = new byte[9];
                    
                    // The 9 bytes are the command, the start address and the image size, both
                    // big-endian. For example, a 128,000-byte image (0x0001F400) fills positions 5
                    // to 8 with 00 01 F4 00.
                    downloadBuffer[0] = BootLoaderCommands.COMMAND_DOWNLOAD;
                    // Prepare the starting address
                    downloadBuffer[1] = (byte)(startingAddress >> 24);
                    downloadBuffer[2] = (byte)(startingAddress >> 16);
                    downloadBuffer[3] = (byte)(startingAddress >> 8);
                    downloadBuffer[4] = (byte)startingAddress;
                    // Prepare the size (Length of Image)
                    downloadBuffer[5] = (byte)(firmwareSize >> 24);
                    downloadBuffer[6] = (byte)(firmwareSize >> 16);
                    downloadBuffer[7] = (byte)(firmwareSize >> 8);
                    downloadBuffer[8] = (byte)firmwareSize;
                    
                    // Progress added per full chunk. A 100,800-byte image in 252-byte chunks gives
                    // 0.25 points per chunk, so the integer progress first reaches 1 after the
                    // fourth chunk.
                    double percentPerBuffer = ((double)bufferSize / firmwareSize) * 100.0;
                    double progressPercent = 0.0;
                    byte actualBufferSize;
                    // Room for the COMMAND_SEND_DATA byte plus one chunk; the same array is reused
                    // for every chunk.
                    byte[] sendBuffer = new byte[1 + bufferSize];
                    int remainder = firmwareSize;

                    System.Threading.Thread.Sleep(500);
                    Console.WriteLine(DateTime.Now.ToString() + " Sending Download command");
                    if (SendCommand(packetHandler, downloadBuffer, 9))
                    {
                        inUpdateProgressLabel.Invoke(inDefaultLabel);
                        Console.WriteLine(DateTime.Now.ToString() + " Successfully sent Download command!");
                        // Send the data
                        using (System.IO.FileStream fs = System.IO.File.OpenRead(inFWPath))
                        {

                            while (true)
                            {
                                sendBuffer[0] = BootLoaderCommands.COMMAND_SEND_DATA;
                                // Full chunks take this branch, and the last, shorter chunk takes
                                // the other one and ends the loop. When the image size is an exact
                                // multiple of the chunk size, that last round reads nothing and
                                // sends the command byte alone.
                                if (remainder >= bufferSize)
                                {
                                    // Read bufferSize bytes from the file
                                    fs.Read(sendBuffer, 1, bufferSize);
                                    remainder -= bufferSize;
                                    actualBufferSize = (byte)(bufferSize + 1);  // bufferSize remains equal
                                    progressPercent += percentPerBuffer;        // Add to the progress percent equaling the total percentage that we've sent so far
                                    Console.WriteLine(DateTime.Now.ToString() + " Sending SendData command");
                                    bool ackReceived = false;
                                    int numTriesOnNAK = 0;
                                    // Each full chunk is retried up to 10 times on a NAK or failed
                                    // status. After 10 tries the update is aborted and fails.
                                    while (!ackReceived)
                                    {
                                        numTriesOnNAK++;
                                        ackReceived = SendCommand(packetHandler, sendBuffer, actualBufferSize);
                                        if (!ackReceived)
                                        {
                                            if (numTriesOnNAK >= 10)
                                            {
                                                Console.WriteLine(DateTime.Now.ToString() + " Error: NAK received for data too many times ({0}). Aborting.", numTriesOnNAK.ToString());
                                                // Reporting -1 stops the estimate clock and passes
                                                // -1 to the caller's progress callback before the
                                                // update fails.
                                                progressTimerString = updateProgress(-1, inProgressUpdater);
                                                return false;
                                            }
                                            Console.WriteLine(DateTime.Now.ToString() + " Error: NAK received for data. Resending ({0} time)", numTriesOnNAK.ToString());
                                            System.Threading.Thread.Sleep(50);
                                        }
                                    }
                                }
                                else
                                {
                                    // Read the remainder from the stream
                                    fs.Read(sendBuffer, 1, remainder);
                                    // Add 1 to account for the COMMAND_SEND_DATA byte
                                    actualBufferSize = (byte)(remainder + 1);
                                    // Send the data; a rejected last chunk fails the update
                                    if (!SendCommand(packetHandler, sendBuffer, actualBufferSize))
                                    {
                                        return false;
                                    }
                                    Console.WriteLine(DateTime.Now.ToString() + " Sending last SendData command");
                                    break;
                                }
                                // Called only after full chunks. The last chunk breaks out before
                                // reaching this line, and 100 is reported after the loop instead.
                                string tmpString = updateProgress((int)progressPercent, inProgressUpdater);
                                if (tmpString != "") progressTimerString = tmpString;
                                inUpdateProgressLabel.Invoke(inDefaultLabel + progressTimerString);
                            }
                            progressTimerString = updateProgress(100, inProgressUpdater);
                        }
                        // success is set before the reset, so the reset's outcome below does not
                        // change the result.
                        success = true;
                        System.Threading.Thread.Sleep(1000);
                        byte[] resetBuffer = new byte[] { BootLoaderCommands.COMMAND_RESET };
                        Console.WriteLine(DateTime.Now.ToString() + " Sending Reset command");
                        bool resetReceived = false;
                        int numTriesOnResetNAK = 0;
                        // Reset goes out as a bare packet with no status check, retried up to 10
                        // times at 250 ms intervals. After 10 rejections, -1 goes to the progress
                        // callback but success stays true.
                        while (!resetReceived)
                        {
                            numTriesOnResetNAK++;
                            resetReceived = packetHandler.SendPacket(resetBuffer, 1, true);
                            if (!resetReceived)
                            {
                                if (numTriesOnResetNAK >= 10)
                                {
                                    Console.WriteLine(DateTime.Now.ToString() + " Error: NAK received for RESET too many times ({0}). Aborting.", numTriesOnResetNAK.ToString());
                                    inProgressUpdater.Invoke(-1);
                                    break;
                                }
                                Console.WriteLine(DateTime.Now.ToString() + " Error: NAK received for RESET. Resending ({0} time)", numTriesOnResetNAK.ToString());
                                System.Threading.Thread.Sleep(250);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a receive timeout, is logged and reported as -1.
                    // success keeps whatever value it had, which is true if all the data had
                    // already been sent.
                    Console.WriteLine(DateTime.Now.ToString() + ex.ToString() + "   Error during update");
                    inProgressUpdater.Invoke(-1);
                }
                finally
                {
                    // Runs on every path out of the try, the early returns included, so the
                    // communicator ends disconnected.
                    System.Threading.Thread.Sleep(1000);
                    dc.Disconnect();
                }
            }
            return success;
        }

        /// <summary>
        /// Frames bootloader packets as [total size, checksum, payload] over the communicator,
        /// where the total size counts the two header bytes.
        /// </summary>
        private class TIPacketHandler
        {
            private BLECommunicator communicator;

            public TIPacketHandler(BLECommunicator dataTransmitter)
            {
                this.communicator = dataTransmitter;
            }

            /// <summary>
            /// Calculates the stream checksum
            /// </summary>
            /// <param name="buffer">The buffer you wish to generate a checksum off</param>
            /// <param name="size">The size of the buffer (not including the packet size or checksum byte)</param>
            private byte CalculateChecksum(byte[] buffer, int size)
            {
                byte checkSum = 0; // sum of the array bytes, ignoring overflow
                // Example: 0x24, 0xF0 and 0x20 sum to 0x134, and the byte keeps 0x34.
                for (int i = 0; i < size; i++)
                {
                    checkSum += buffer[i];
                }
                return checkSum;
            }

            /// <summary>
            /// Reads one framed packet and answers with ACK when the checksum matches, NAK
            /// otherwise. buffer and size return the payload in both cases.
            /// </summary>
            public void GetPacket(out byte[] buffer, out int size)
            {
                // First, sync up with the packet
                byte[] tempBuffer = new byte[2];
                // Zero bytes before the size byte are skipped. The first nonzero byte is the total
                // size, and the byte after it is the checksum.
                do
                {
                    this.communicator.Receive(tempBuffer, 0, 1);
                } while (tempBuffer[0] == 0);

                // We're in sync, read the second byte
                this.communicator.Receive(tempBuffer, 1, 1);

                // Only a size byte of 1 can reach this branch, since zeros were already skipped.
                if (tempBuffer[0] < 2)
                {
                    // The packet size cannot be smaller than its own header
                    size = 0;
                    buffer = new byte[0];
                    this.NakPacket();
                    return;
                }

                // Example: bytes 03 40 40 give a 1-byte payload 0x40 whose checksum, 0x40,
                // matches, so the packet is ACKed.
                size = tempBuffer[0] - 2; // -2 bytes for the header (size and checksum)
                buffer = new byte[size];
                this.communicator.Receive(buffer, 0, size);

                // Get the checksum for that buffer and compare it
                if (this.CalculateChecksum(buffer, size) == tempBuffer[1])
                {
                    this.AckPacket();
                }
                else
                {
                    this.NakPacket();
                }
            }


            /// <summary>
            /// Sends the first size bytes of buffer behind a two-byte header. size must stay at or
            /// below 253 so the byte packetSize does not wrap.
            /// </summary>
            public bool SendPacket(byte[] buffer, byte size, bool validateAck)
            {
                bool success = true;
                byte bufChecksum = this.CalculateChecksum(buffer, size);
                byte packetSize = (byte)(size + 2); // +2 bytes for the header
                byte[] packet = new byte[packetSize];
                packet[0] = packetSize;
                packet[1] = bufChecksum;
                Buffer.BlockCopy(buffer, 0, packet, 2, size);
                this.communicator.Transmit(packet, packetSize);

                // Wait for the ack if required
                if (validateAck)
                {
                    byte ackByte;
                    // Zero bytes are skipped, and the first nonzero byte decides: COMMAND_ACK
                    // gives true, anything else, NAK included, gives false. If no reply arrives at
                    // all, ReceiveByte throws TimeoutException.
                    do
                    {
                        ackByte = this.communicator.ReceiveByte();
                    } while (ackByte == 0);

                    success = ackByte == BootLoaderCommands.COMMAND_ACK;
                }
                return success;
            }

            /// <summary>
            /// These single-byte replies are what GetPacket sends after checking a packet.
            /// </summary>
            public void AckPacket()
            {
                this.communicator.Transmit(BootLoaderCommands.COMMAND_ACK);
            }

            public void NakPacket()
            {
                this.communicator.Transmit(BootLoaderCommands.COMMAND_NAK);
            }
        }

        /// <summary>
        /// A command byte starts each packet payload. ACK and NAK travel as bare bytes, and
        /// RET_SUCCESS is the first byte of a GET_STATUS reply.
        /// </summary>
        public static class BootLoaderCommands
        {
            public static byte COMMAND_PING = 0x20;
            public static byte COMMAND_DOWNLOAD = 0x21;
            public static byte COMMAND_RUN = 0x22;
            public static byte COMMAND_GET_STATUS = 0x23;
            public static byte COMMAND_SEND_DATA = 0x24;
            public static byte COMMAND_RESET = 0x25;
            public static byte COMMAND_ACK = 0xCC;
            public static byte COMMAND_NAK = 0x33;

            public static byte COMMAND_RET_SUCCESS = 0x40;
        }

    }
}
