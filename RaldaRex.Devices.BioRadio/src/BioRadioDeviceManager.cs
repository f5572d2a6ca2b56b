using System.Diagnostics;
using RaldaRex.Devices.Common;
using RaldaRex.Devices.Common.TransportLayer;

namespace RaldaRex.Devices.BioRadio
{
    /// <summary>
    /// Finds and opens BioRadio devices; Bluetooth devices named by address go through the
    /// platform's transport provider.
    /// </summary>
    public class BioRadioDeviceManager : DeviceManager<BioRadioDevice>
    {
        private ITransportProvider transportProvider;

        public BioRadioDeviceManager(ITransportProvider transportProvider)
        {
            this.transportProvider = transportProvider;
        }

        /// <summary>
        /// A BioRadio over the provider's Bluetooth transport to the device with that address; the
        /// link opens on the first command.
        /// </summary>
        public BioRadioDevice GetBluetoothDevice(string macId)
        {
            IDeviceTransport transport = transportProvider.GetBluetoothTransport(macId);
            return CreateSpecificDevice(DeviceTypeCode.BioRadio150, macId, new HardwareLinkHandler(transport));
        }

        /// <summary>
        /// A link over the playback ring buffer makes a virtual device.
        /// </summary>
        internal override BioRadioDevice CreateSpecificDevice(DeviceTypeCode deviceType, string deviceId, HardwareLinkHandler handler)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "CreateSpecificDevice()");
            BioRadioDevice device = new BioRadioDevice(handler, deviceId, handler.TransportLayer is RingBufferTransport);
            TraceManager.FunctionExit();
            return device;
        }
    }
}
