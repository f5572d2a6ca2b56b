/*
 * Creates device transports for Bluetooth by MAC or device ID, a serial port, or a TCP endpoint.
 */
namespace RaldaRex.Devices.Common.TransportLayer
{
    public interface ITransportProvider
    {
        IDeviceTransport GetBluetoothTransport(long macId);
        IDeviceTransport GetBluetoothTransport(string deviceId);
        IDeviceTransport GetSerialTransport(string comPort);
        IDeviceTransport GetTcpTransport(string hostname, int port);
    }
}
