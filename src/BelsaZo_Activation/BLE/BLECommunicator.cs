/*
 * Streams bytes to and from one BLE device through BleCom calls. Incoming bytes go into a circular
 * buffer that every instance shares. Connect registers the connect and disconnect callbacks,
 * creates the semaphore that guards the buffer, and spins until OnDeviceConnected fires. That
 * callback routes incoming data to OnDataReceived, which appends it to the buffer. Receive and
 * ReceiveByte spin until enough bytes are buffered, then take them under the semaphore. Disconnect
 * disposes the semaphore, so Connect must run again before any further receive.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;


namespace BelsaZo_Activation.BLE
{
    class BLECommunicator
    {
        /// <summary>
        /// Only the connect and disconnect callbacks set this flag, while Connect and Disconnect
        /// spin on it. It is volatile so those waiting loops reread it on each pass.
        /// </summary>
        private static volatile bool deviceConnected = false;

        /// <summary>
        /// The three delegates are held in static fields, so the same objects stay reachable for as
        /// long as BleCom may call them.
        /// </summary>
        private static BleCom.OnDataReceived onDataReceivedRef = new BleCom.OnDataReceived(OnDataReceived);
        private static BleCom.OnDeviceConnected onDeviceConnectedRef = new BleCom.OnDeviceConnected(OnDeviceConnected);
        private static BleCom.OnDeviceDisconnected onDeviceDisconnectedRef = new BleCom.OnDeviceDisconnected(OnDeviceDisconnected);

        /// <summary>
        /// The single-byte Transmit reuses this array on every call instead of building a new one.
        /// </summary>
        private byte[] singleByteArray = new byte[1];

        /// <summary>
        /// Circular receive buffer. writeIndex is where the next incoming byte goes, readIndex is
        /// the next byte to hand out, and occupiedBytes counts the bytes between them. All three
        /// are static, so every instance shares one buffer.
        /// </summary>
        private static byte[] inputBuf = new byte[Constants.readBufSize];
        private static int writeIndex = 0;
        private static int readIndex = 0;
        private static int occupiedBytes = 0;

        /// <summary>
        /// Guards the buffer and its three counters. Each Connect creates it with one slot and
        /// Disconnect disposes it.
        /// </summary>
        static Semaphore bufferGuardian;

        private static void OnDeviceConnected(String addr)
        {
            // Resetting the counters discards any bytes left from an earlier connection. It runs
            // under the semaphore so it cannot interleave with a write from OnDataReceived.
            bufferGuardian.WaitOne();
            Console.WriteLine("BLE device {0} connected (OnDeviceConnected)", addr);
            BleCom.SetOnDataReceived(addr, onDataReceivedRef);
            // The data callback is attached before the flag is raised, so by the time Connect's
            // wait ends, the device's data already goes to OnDataReceived.
            deviceConnected = true;
            writeIndex = 0;
            readIndex = 0;
            occupiedBytes = 0;
            bufferGuardian.Release(1);
        }

        private static void OnDeviceDisconnected(String addr)
        {
            Console.WriteLine("BLE device {0} disconnected! (OnDeviceDisconnected)", addr);
            deviceConnected = false;
        }

        /// <summary>
        /// Appends one received chunk to the circular buffer, wrapping to the front when it passes
        /// the end. length is a byte, so a chunk holds at most 255 bytes.
        /// </summary>
        private static void OnDataReceived(byte[] data, byte length)
        {
            bufferGuardian.WaitOne();
            // A chunk that does not fit in the free space is dropped whole and only logged; bytes
            // already buffered are untouched.
            if (length + occupiedBytes > Constants.readBufSize)
            {
                Console.WriteLine("Error: Buffer overflow");
            }
            else
            {
                Console.WriteLine("OnDataReceived: {0} bytes. writeIndex={1}, bufSize={2}", length.ToString(), writeIndex.ToString(), Constants.readBufSize.ToString());
                Console.WriteLine("   Data = {0}", BitConverter.ToString(data).Replace("-", " "));
                // Because of the strict less-than, a chunk that ends exactly at the buffer end
                // takes the split path, where the second copy is empty and writeIndex wraps to 0.
                if (writeIndex + length < Constants.readBufSize)
                {
                    Console.WriteLine("      Simple case");
                    Buffer.BlockCopy(data, 0, inputBuf, writeIndex, length);
                    writeIndex += length;
                    occupiedBytes += length;
                }
                else
                {
                    // Example with a 10-byte buffer: with writeIndex 7 and 5 new bytes, 3 land at
                    // indices 7 to 9 and 2 at indices 0 and 1. writeIndex ends at 2 and
                    // occupiedBytes grows by 5.
                    byte firstPackSize = (byte)(Constants.readBufSize - writeIndex);
                    Buffer.BlockCopy(data, 0, inputBuf, writeIndex, firstPackSize);
                    length -= firstPackSize;
                    occupiedBytes += firstPackSize;
                    Console.WriteLine("      Split write. {0} + {1}", firstPackSize.ToString(), length.ToString());
                    Buffer.BlockCopy(data, firstPackSize, inputBuf, 0, length);
                    occupiedBytes += length;
                    writeIndex = length;
                }
            }
            bufferGuardian.Release(1);
        }

        private BLEDeviceConnectionInfo connectionInfo;

        public BLECommunicator(BLEDeviceConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        public void Connect()
        {
            // Each Connect makes a fresh semaphore to replace the one Disconnect disposed. It must
            // exist before the connected callback runs, because that callback waits on it.
            bufferGuardian = new Semaphore(1, 1);
            try
            {
                BLECommunicator.deviceConnected = false;
                // Register for connection events.
                Console.WriteLine("Connecting to BLE device {0}", connectionInfo.AddressAsString);
                BleCom.SetOnDeviceConnected(BLECommunicator.onDeviceConnectedRef);
                BleCom.SetOnDeviceDisconnected(BLECommunicator.onDeviceDisconnectedRef);
                BleCom.Connect(connectionInfo.AddressAsString);
                // This busy-waits until the connected callback fires, or gives up after
                // Constants.connectTimeout ms with a TimeoutException, which the catch below logs.
                Stopwatch waitingStopWatch = Stopwatch.StartNew();
                while (!BLECommunicator.deviceConnected)
                {
                    if (waitingStopWatch.ElapsedMilliseconds > Constants.connectTimeout)
                    {
                        throw new TimeoutException("Timeout! BLE connection has timed out.");
                    }
                }
            }
            catch (Exception e)
            {
                // The timeout and any other failure are only logged, so Connect returns normally
                // even when no device connected. A later Receive then fails with its own timeout.
                Console.WriteLine(e.ToString(), "Connect failed");
            }
        }

        /// <summary>
        /// Asks BleCom to disconnect, then polls once a second until OnDeviceDisconnected clears
        /// the flag. There is no upper bound on this wait; if the device was never marked
        /// connected, it returns at once.
        /// </summary>
        public void Disconnect()
        {
            long waitedTime = 0;
            Console.WriteLine("Disconnecting from: {0}", connectionInfo.AddressAsString);
            BleCom.Disconnect(connectionInfo.AddressAsString);
            while (BLECommunicator.deviceConnected)
            {
                if (waitedTime > 0)
                {
                    Console.WriteLine("Still waiting for device to disconnect");
                }
                Thread.Sleep(1000);
                waitedTime += 1000;
            }
            // After this, any receive that reaches the semaphore before the next Connect throws
            // ObjectDisposedException.
            bufferGuardian.Dispose();
        }

        /// <summary>
        /// Sends count bytes from the start of buffer as writes of at most 20 bytes each, in order;
        /// for example, 45 bytes go out as 20, 20 and 5. The log line prints the whole array, not
        /// just count bytes.
        /// </summary>
        public void Transmit(byte[] buffer, int count)
        {
            Console.WriteLine("Transmitting {0} bytes [{1}]", count.ToString(), BitConverter.ToString(buffer).Replace("-", " "));
            int countLeft = count;
            int currIndex = 0;
            int transmitThis = 0;
            while(countLeft > 0)
            {
                if (countLeft > 20)
                {
                    transmitThis = 20;
                }
                else
                {
                    transmitThis = countLeft;
                }
                // Skip and Take copy each slice into a new array of exactly transmitThis bytes,
                // and that same number is passed as the byte length.
                BleCom.Write(connectionInfo.AddressAsString, buffer.Skip(currIndex).Take(transmitThis).ToArray(), (byte)transmitThis);
                currIndex += transmitThis;
                countLeft -= transmitThis;
            }
        }

        public void Transmit(byte inByte)
        {
            Console.WriteLine("Transmitting single byte [{0} = 0x{1}]", inByte.ToString(), inByte.ToString("X"));
            singleByteArray[0] = inByte;
            BleCom.Write(connectionInfo.AddressAsString, singleByteArray, 1);
        }

        /// <summary>
        /// Blocks until at least size bytes are buffered, throwing TimeoutException after
        /// Constants.readTimeout ms. It then copies them into buffer at offset, unwrapping across
        /// the end of the circular buffer the same way OnDataReceived wraps them.
        /// </summary>
        public void Receive(byte[] buffer, int offset, int size)
        {
            int dataOffset = offset;
            int dataSize = size;
            long elapsedTime = 0;
            Stopwatch waitingStopWatch = new Stopwatch();
            waitingStopWatch.Start();
            while (occupiedBytes < size)
            {
                elapsedTime = waitingStopWatch.ElapsedMilliseconds;
                if (elapsedTime > Constants.readTimeout)
                {
                    waitingStopWatch.Stop();
                    Console.WriteLine("     [ReceiveByte] Timeout waiting for data");
                    throw new TimeoutException("Timeout! BLE Receive single byte has timed out.");
                }
            }
            waitingStopWatch.Stop();
            bufferGuardian.WaitOne();
            // As on the write side, the strict less-than sends a read that ends exactly at the
            // buffer end to the split path, with an empty second copy.
            if (readIndex + size < Constants.readBufSize)
            {
                Buffer.BlockCopy(inputBuf, readIndex, buffer, offset, size);
                readIndex += size;
                occupiedBytes -= size;
            }
            else
            {
                // Example with a 10-byte buffer: with readIndex 8 and size 5, indices 8 and 9 are
                // copied first, then 0 to 2, and readIndex ends at 3.
                byte firstPackSize = (byte)(Constants.readBufSize - readIndex);
                Buffer.BlockCopy(inputBuf, readIndex, buffer, offset, firstPackSize);
                size -= firstPackSize;
                occupiedBytes -= firstPackSize;
                offset += firstPackSize;
                Buffer.BlockCopy(inputBuf, 0, buffer, offset, size);
                occupiedBytes -= size;
                readIndex = size;
            }
            if (readIndex == Constants.readBufSize)
            {
                readIndex = 0;
            }
            // Once the buffer is empty, both indices return to 0, so the next chunk is written
            // from the front.
            if (occupiedBytes == 0)
            {
                writeIndex = 0;
                readIndex = 0;
            }
            bufferGuardian.Release(1);
            Console.WriteLine("Receive({0} bytes) Data = {1}", dataSize.ToString(), BitConverter.ToString(buffer, dataOffset, dataSize).Replace("-", " "));
        }

        /// <summary>
        /// Uses the same wait, lock and bookkeeping as Receive, for one byte. readIndex wraps to 0
        /// when it steps past the last slot.
        /// </summary>
        public byte ReceiveByte()
        {
            long elapsedTime = 0;
            Stopwatch waitingStopWatch = new Stopwatch();
            waitingStopWatch.Start();
            while (occupiedBytes < 1)
            {
                elapsedTime = waitingStopWatch.ElapsedMilliseconds;
                if (elapsedTime > Constants.readTimeout)
                {
                    waitingStopWatch.Stop();
                    Console.WriteLine("     [ReceiveByte] Timeout waiting for data");
                    throw new System.TimeoutException("Timeout! BLE Receive single byte has timed out.");
                }
            }
            waitingStopWatch.Stop();
            bufferGuardian.WaitOne();
            byte ret = inputBuf[readIndex];
            --occupiedBytes;
            ++readIndex;
            if (readIndex == Constants.readBufSize)
            {
                readIndex = 0;
            }
            if (occupiedBytes == 0)
            {
                writeIndex = 0;
                readIndex = 0;
            }
            bufferGuardian.Release(1);
            Console.WriteLine("ReceiveByte [{0} = 0x{1}]", ret.ToString(), ret.ToString("X"));
            return ret;
        }

        /// <summary>
        /// With this value, the largest data packet DeviceUpdater builds is 1 command byte + 252
        /// data bytes + 2 header bytes = 255, the most its one-byte size field can hold.
        /// </summary>
        public byte GetWorkingBufferSize()
        {
            return 252;
        }

    }
}
