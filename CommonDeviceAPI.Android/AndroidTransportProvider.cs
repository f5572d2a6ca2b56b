using System;
using Android.Bluetooth;
using RaldaRex.Devices.Common.TransportLayer;

namespace CommonDeviceAPI.Android
{
    /// <summary>
    /// Transports on Android: Bluetooth devices through RFCOMM sockets, TCP devices through the
    /// common library's TCP transport. Android has no serial ports.
    /// </summary>
    public class AndroidTransportProvider : ITransportProvider
    {
        /// <summary>
        /// A transport to the device with that address, in its 12 hex digits.
        /// </summary>
        public IDeviceTransport GetBluetoothTransport(long macId)
        {
            string hex = macId.ToString("X12");
            string address = hex.Substring(0, 2);
            for (int i = 2; i < hex.Length; i += 2)
                address += ":" + hex.Substring(i, 2);
            return GetBluetoothTransport(address);
        }

        /// <summary>
        /// A transport to the device with that address, as Android writes it (00:A0:C6:00:00:01).
        /// </summary>
        public IDeviceTransport GetBluetoothTransport(string deviceId)
        {
            return new BluetoothSocketTransport(deviceId);
        }

        public IDeviceTransport GetSerialTransport(string comPort)
        {
            throw new NotSupportedException("Android has no serial ports");
        }

        public IDeviceTransport GetTcpTransport(string hostname, int port)
        {
            return new TcpTransport(hostname, port);
        }
    }
}
