namespace CommonDeviceAPI.Android
{
    /// <summary>
    /// The library's resource ids; the app that uses the library assigns its own values at start.
    /// </summary>
    public partial class Resource
    {
        public partial class String
        {
            // aapt resource value: 0x7f040000
            public static int library_name = 2130968576;
        }
    }
}
