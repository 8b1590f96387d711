namespace BelsaZo_Activation.BLE
{
    /// <summary>
    /// Sizes and timeouts shared by BLECommunicator and BLEConnections.
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// Size of the receive ring buffer; it holds more than the largest reply, a 255-byte
        /// bootloader packet.
        /// </summary>
        public const int readBufSize = 1024;

        /// <summary>
        /// How long (ms) a receive waits for data before it throws TimeoutException.
        /// </summary>
        public const int readTimeout = 5000;

        /// <summary>
        /// How long (ms) a connect waits for the connected callback before it gives up.
        /// </summary>
        public const int connectTimeout = 5000;

        /// <summary>
        /// Period (ms) of the discovery timer; a scan stops at the first period with no new device.
        /// </summary>
        public const int deviceDiscoveryTimeout = 5000;
    }
}
