using System;
using System.Collections.Generic;

namespace RaldaRex.Devices.Common.TransportLayer.Mocks
{
    /// <summary>
    /// Every transport method ignores its arguments and returns a new RingBufferTransport, so no
    /// two calls share a transport.
    /// </summary>
    public class MockTransportProvider : ITransportProvider
    {
        public MockTransportProvider()
        {
        }

        /// <summary>
        /// Creates a Bluetooth device transport for a given Mac ID.
        /// </summary>
        /// <param name="macId">The Mac ID of the device</param>
        /// <returns>Returns a transport to be used for sending data over Bluetooth</returns>
        public IDeviceTransport GetBluetoothTransport(long macId)
        {
            return new RingBufferTransport();
        }

        /// <summary>
        /// Creates a Bluetooth device transport for a given device name.
        /// </summary>
        /// <param name="deviceId">Device name used for Bluetooth connection</param>
        /// <returns>Returns a transport to be used for sending data over Bluetooth</returns>
        public IDeviceTransport GetBluetoothTransport(string deviceId)
        {
            return new RingBufferTransport();
        }

        public List<BluetoothDeviceInfo> FindBluetoothDevices(string prefix)
        {
            List<BluetoothDeviceInfo> foundDevices = new List<BluetoothDeviceInfo>();
            for (int i = 0; i < 5; i++)
            {
                // Device names are the prefix plus 0 to 4, so "Dev" gives "Dev0" to "Dev4"; the
                // MacId is the first 10 characters of a new GUID, which form no real MAC address.
                foundDevices.Add(new BluetoothDeviceInfo() { DeviceId = prefix + i, MacId = Guid.NewGuid().ToString().Substring(0, 10) });
            }
            return foundDevices;
        }

        /// <summary>
        ///  Creates a transport to be used to communicate with a serial device
        /// </summary>
        /// <param name="comPort">Serial COM port</param>
        /// <returns>Returns a transport to be used for sending data over serial port</returns>
        public IDeviceTransport GetSerialTransport(string comPort)
        {
            return new RingBufferTransport();
        }

        /// <summary>
        /// Creates a transport to be used to communicate with a device that can be reached over TCP/IP 
        /// </summary>
        /// <param name="hostname">Hostname or an IP address of a device</param>
        /// <param name="port">TCP port</param>
        /// <returns>Returns a transport to be used for sending data over TCP/IP</returns>
        public IDeviceTransport GetTcpTransport(string hostname, int port)
        {
            return new RingBufferTransport();
        }
    }
}
