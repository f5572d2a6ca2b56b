/*
 * Fakes Bluetooth discovery with made-up devices whose IDs start with the constructor's prefix.
 * Each call builds fresh random IDs, so repeated scans and Find calls return different devices.
 */
using System;
using System.Collections.Generic;

namespace RaldaRex.Devices.Common
{
    public class MockDeviceSearchUtility : IDeviceSearchUtility
    {
        private string prefix;
        public MockDeviceSearchUtility(string prefix)
        {
            this.prefix = prefix;
        }

        public event EventHandler<DeviceFoundEventArgs> DeviceFoundEvent;

        /// <summary>
        /// Raises the event synchronously for all twenty generated devices before returning; with
        /// no subscribers nothing is raised, and StopDeviceScan has nothing to stop.
        /// </summary>
        public void StartDeviceScan()
        {
            var devices =GetDevices();
            foreach (var item in devices)
            {
                if (DeviceFoundEvent != null)
                {
                    DeviceFoundEvent(this, new DeviceFoundEventArgs(item));
                }
            }
        }

        public void StopDeviceScan()
        {
            //nothing to do
        }


        public System.Collections.Generic.List<BluetoothDeviceInfo> FindBluetoothDevices()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            // Copies the freshly generated sequence into a list.
            foreach (var item in GetDevices())
            {
                devices.Add(item);
            }
            return devices;
        }

        public System.Collections.Generic.List<BluetoothDeviceInfo> FindPairedBluetoothDevices()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
            // An ID is the prefix, then U or L, then the first four characters of a new GUID
            // string; for example, prefix "Dev" gives "DevU" followed by four hex digits.
            devices.Add(new BluetoothDeviceInfo() { DeviceId = prefix + "U"+ Guid.NewGuid().ToString().Substring(0,4), MacId = Guid.NewGuid().ToString() });
            devices.Add(new BluetoothDeviceInfo() { DeviceId = prefix + "L"+ Guid.NewGuid().ToString().Substring(0,4), MacId = Guid.NewGuid().ToString() });
            return devices;
        }

        private IEnumerable<BluetoothDeviceInfo> GetDevices()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();

            // Ten rounds of one U and one L device yield twenty devices, alternating U, L.
            for (int i = 0; i < 10; i++)
            {
                devices.Add(new BluetoothDeviceInfo() { DeviceId = prefix + "U"+Guid.NewGuid().ToString().Substring(0,4), MacId = Guid.NewGuid().ToString() });
                devices.Add(new BluetoothDeviceInfo() { DeviceId = prefix + "L"+ Guid.NewGuid().ToString().Substring(0,4), MacId = Guid.NewGuid().ToString() });
            }
            
            return devices;
        }

    }
}
