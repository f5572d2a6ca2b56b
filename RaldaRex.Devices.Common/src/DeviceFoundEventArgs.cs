/*
 * Carries the BluetoothDeviceInfo of one found device to handlers of a device-found event,
 * read-only after construction.
 */
using System;

namespace RaldaRex.Devices.Common
{
    public class DeviceFoundEventArgs : EventArgs
    {
        private BluetoothDeviceInfo deviceInfo;
        public BluetoothDeviceInfo DeviceInfo
        {
            get { return deviceInfo; }
        }
        public DeviceFoundEventArgs(BluetoothDeviceInfo deviceInfo)
        {
            this.deviceInfo = deviceInfo;
        }
    }
}
