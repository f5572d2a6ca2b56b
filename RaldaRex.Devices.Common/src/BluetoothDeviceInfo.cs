/*
 * Holds a Bluetooth device's MAC and device identifiers as settable strings.
 */
namespace RaldaRex.Devices.Common
{
    public class BluetoothDeviceInfo
    {
        public string MacId { get; set; }
        public string DeviceId { get; set; }
    }
}
