namespace SelvaVik.FW
{
    /// <summary>
    /// The firmware image bundled as the embedded resource SelvaVik.FW.&lt;fwFileName&gt;, and its
    /// version.
    /// </summary>
    public static class FWVersionInfo
    {
        public static string fwFileName = "BelsaZo_FW.bin";
        public static short versionMajor = 1;
        public static short versionMinor = 12;

        /// <summary>
        /// When true, every device is offered the update, whatever its version.
        /// </summary>
        public static bool forceFWReflash = false;
    }
}
