namespace BelsaZo_Activation.BLE
{
    /// <summary>
    /// Single-byte commands understood by the device's application firmware.
    /// </summary>
    public static class SfsCommands
    {
        public static byte SFS_GET_DEVICE_DETAILS_COMMAND = 0x10;
        public static byte SFS_ENTER_BOOT_LOADER_COMMAND = 0x11;
        public static byte SFS_ACTIVATE_COMMAND = 0x12;
    }
}
