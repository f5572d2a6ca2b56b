/*
 * Bluetooth discovery contract: a started scan reports devices through DeviceFoundEvent, while the
 * Find methods return lists directly.
 */
using System;
using System.Collections.Generic;

namespace RaldaRex.Devices.Common
{
    public interface IDeviceSearchUtility
    {
        void StartDeviceScan();
        void StopDeviceScan();
        List<BluetoothDeviceInfo> FindBluetoothDevices();
        List<BluetoothDeviceInfo> FindPairedBluetoothDevices();
        event EventHandler<DeviceFoundEventArgs> DeviceFoundEvent;
    }
}
