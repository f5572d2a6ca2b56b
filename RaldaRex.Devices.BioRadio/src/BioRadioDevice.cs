using System;
using System.Collections.Generic;
using System.Diagnostics;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.BioRadio.Signals;
using RaldaRex.Devices.Common;
using RaldaRex.Devices.Common.TransportLayer;

namespace RaldaRex.Devices.BioRadio
{
    /// <summary>
    /// A BioRadio: configures, reads status from and acquires signals from the device.
    /// </summary>
    /// <remarks>
    /// The protocol, in the framing of HardwareLinkHandler. This is the one description that the
    /// device code and the simulated BioRadio both follow. Multi-byte values are big-endian.
    /// A reply is a response packet of the command asked; an acknowledge is a zero-length response
    /// of the same command; a refusal is a NegativeAck response.
    ///
    /// Commands (command, data -> reply):
    ///   GetGlobal [0x00]                    -> [0x00, type code (12), firmware major, minor, hardware major, minor]
    ///   GetGlobal [0x01]                    -> [0x01, four id bytes (ASCII)]
    ///   SetParam  [0x03, year(2), month, day, hour, minute, second] -> acknowledge: sets the clock
    ///   GetParam  [0x03]                    -> [0x03, year(2), month, day, hour, minute, second]: the clock
    ///   SetParam  [0x0E, 'C', 'M', 'D', 'I'] -> acknowledge: unlocks
    ///   SetParam  [0x0F]                    -> acknowledge: locks
    ///   SetParam  [0x10, settings...]       -> acknowledge: the configuration's own settings
    ///                                          (BioRadioConfiguration.GetSettingsBytes)
    ///   GetParam  [0x10]                    -> [0x10, settings...]
    ///   SetParam  [0x11, slot, channel...]  -> acknowledge: the channel in slot 0 to 13
    ///                                          (ChannelConfiguration.GetBytes)
    ///   GetParam  [0x11, slot]              -> [0x11, slot, channel...]
    ///   GetParam  [0x20, status codes...]   -> [0x20, then per code: code, value(4)]: BioRadioStatusCode
    ///                                          values; battery voltage in millivolts, current in
    ///                                          milliamperes, charge state in percent
    ///   SetState  [0x01]                    -> acknowledge, then data packets; refused while locked
    ///   SetState  [0x00]                    -> acknowledge: the data packets stop
    ///
    /// Data packets: ReceiveData, not responses, with the link's checksum; one whose data and
    /// checksum pass 255 bytes is sent in the predetermined-length form (header length 7), each
    /// preceded by its PacketLength packet, so that a recording that starts mid-stream can be
    /// parsed. Data:
    ///   [sequence(2), n, m], where the sequence grows by one a packet from 0 at SetState 1;
    ///   then n sample sets of the channels at SampleRate: each enabled biopotential channel in slot
    ///     order, 2 bytes holding a two's complement value of its BitResolution bits; then, if the
    ///     event marker is enabled, 1 byte (0 or 1);
    ///   then m sample sets of the channels at 250 per second: if MEMS is enabled, accelerometer X,
    ///     Y, Z and gyroscope X, Y, Z as signed 16-bit counts; then each enabled external sensor in
    ///     slot order, 2 bytes from 0 to 65535.
    /// </remarks>
    public class BioRadioDevice : DaqDevice
    {
        #region Protocol Constants
        internal const byte ClockParameter = 0x03;
        internal const byte SettingsParameter = 0x10;
        internal const byte ChannelParameter = 0x11;
        internal const byte StatusParameter = 0x20;
        internal const byte StopState = 0x00;
        internal const byte AcquireState = 0x01;
        internal const int SlowSampleRate = 250;
        #endregion

        #region Private Data Members
        private BioRadioConfiguration configuration;
        private int? signalBufferSize;
        private List<BioRadioSignal> fastSignals = new List<BioRadioSignal>();
        private List<BioRadioSignal> slowSignals = new List<BioRadioSignal>();
        private int lastSequence = -1;
        private uint fastSampleNumber;
        private uint slowSampleNumber;
        #endregion

        #region Constructors
        /// <summary>
        /// A device on the given link; a virtual one plays back a recording and sends nothing.
        /// </summary>
        internal BioRadioDevice(HardwareLinkHandler linkHandler, string name, bool isVirtual)
            : base(isVirtual)
        {
            Connection = linkHandler;
            Name = name;
            InitializeSignalGroups(null);
        }
        #endregion

        #region Configuration
        /// <summary>
        /// Writes the configuration to the device and makes it the one in force. A virtual device
        /// only keeps it.
        /// </summary>
        public void SetConfiguration(BioRadioConfiguration configuration)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "SetConfiguration()");
            if (!IsVirtualMode)
            {
                SendParameter(DeviceDataPacket.DeviceCommand.SetParam, SettingsParameter, configuration.GetSettingsBytes());
                ChannelConfiguration[] slots = configuration.GetSlots();
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    byte[] channel = slots[slot].GetBytes();
                    byte[] data = new byte[channel.Length + 1];
                    data[0] = (byte)slot;
                    channel.CopyTo(data, 1);
                    SendParameter(DeviceDataPacket.DeviceCommand.SetParam, ChannelParameter, data);
                }
            }
            this.configuration = configuration;
            InitializeSignalGroups(signalBufferSize);
            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Reads the configuration from the device and makes it the one in force. A virtual device
        /// gives the one it keeps.
        /// </summary>
        public BioRadioConfiguration GetConfiguration()
        {
            if (IsVirtualMode)
                return configuration;
            TraceManager.FunctionEntry(TraceLevel.Info, this, "GetConfiguration()");
            byte[] settings = SendParameter(DeviceDataPacket.DeviceCommand.GetParam, SettingsParameter);
            byte[][] slots = new byte[BioRadioConfiguration.SlotCount][];
            for (int slot = 0; slot < slots.Length; slot++)
            {
                byte[] reply = SendParameter(DeviceDataPacket.DeviceCommand.GetParam, ChannelParameter, (byte)slot);
                slots[slot] = new byte[reply.Length - 1];
                Array.Copy(reply, 1, slots[slot], 0, slots[slot].Length);
            }
            configuration = new BioRadioConfiguration(settings, slots);
            InitializeSignalGroups(signalBufferSize);
            TraceManager.FunctionExit();
            return configuration;
        }
        #endregion

        #region Status
        public BatteryInfo GetBatteryInfo()
        {
            byte[] reply = SendParameter(DeviceDataPacket.DeviceCommand.GetParam, StatusParameter,
                (byte)BioRadioStatusCode.BatteryVoltage, (byte)BioRadioStatusCode.BatteryCurrent, (byte)BioRadioStatusCode.BatteryChargeState);
            BatteryInfo info = new BatteryInfo();
            for (int i = 0; i + 4 < reply.Length; i += 5)
            {
                uint value = (uint)((reply[i + 1] << 24) | (reply[i + 2] << 16) | (reply[i + 3] << 8) | reply[i + 4]);
                switch ((BioRadioStatusCode)reply[i])
                {
                    case BioRadioStatusCode.BatteryVoltage:
                        info.Voltage = value / 1000.0;
                        break;
                    case BioRadioStatusCode.BatteryCurrent:
                        info.Current = value;
                        break;
                    case BioRadioStatusCode.BatteryChargeState:
                        info.ChargeState = (ushort)value;
                        break;
                }
            }
            return info;
        }

        /// <summary>
        /// Reads the device's clock, laid out as SetDeviceTime writes it.
        /// </summary>
        public DateTime GetDeviceTime()
        {
            byte[] t = SendParameter(DeviceDataPacket.DeviceCommand.GetParam, ClockParameter);
            return new DateTime((t[0] << 8) | t[1], t[2], t[3], t[4], t[5], t[6]);
        }

        /// <summary>
        /// Sends a parameter command and gives the reply's data after its parameter byte.
        /// </summary>
        private byte[] SendParameter(DeviceDataPacket.DeviceCommand command, byte parameter, params byte[] data)
        {
            byte[] payload = new byte[data.Length + 1];
            payload[0] = parameter;
            data.CopyTo(payload, 1);
            DeviceDataPacket reply = Connection.SendCommand(new DeviceDataPacket(command, payload), _NUM_OF_RETRY, _TIMEOUT_MS);
            if (command == DeviceDataPacket.DeviceCommand.SetParam)
                return null;
            if (reply.Length == 0 || reply.Data[0] != parameter)
                throw new Exception(string.Format("Unexpected reply to parameter 0x{0:X2}", parameter));
            byte[] result = new byte[reply.Length - 1];
            Array.Copy(reply.Data, 1, result, 0, result.Length);
            return result;
        }
        #endregion

        #region Acquisition
        /// <summary>
        /// Starts the stream of data packets; a locked device is unlocked first.
        /// </summary>
        public override void StartAcquisition()
        {
            if (IsAcquiring)
                return;
            TraceManager.FunctionEntry(TraceLevel.Info, this, "StartAcquisition()");
            lastSequence = -1;
            Connection.DataMessageReceived += ProcessPacketForSignalData;
            if (!IsVirtualMode)
            {
                try
                {
                    if (IsDeviceLocked)
                        UnlockDevice();
                    Connection.SendCommand(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetState, new byte[] { AcquireState }), _NUM_OF_RETRY, _TIMEOUT_MS);
                }
                catch
                {
                    Connection.DataMessageReceived -= ProcessPacketForSignalData;
                    throw;
                }
            }
            IsAcquiring = true;
            TraceManager.FunctionExit();
        }

        public override void StopAcquisition()
        {
            if (!IsAcquiring)
                return;
            TraceManager.FunctionEntry(TraceLevel.Info, this, "StopAcquisition()");
            if (!IsVirtualMode)
                Connection.SendCommand(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetState, new byte[] { StopState }), _NUM_OF_RETRY, _TIMEOUT_MS);
            Connection.DataMessageReceived -= ProcessPacketForSignalData;
            IsAcquiring = false;
            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Puts each sample of a data packet into its signal. Packets that arrive before a
        /// configuration is known are passed over.
        /// </summary>
        internal override void ProcessPacketForSignalData(DeviceDataPacket packet)
        {
            if (configuration == null || packet.IsResponsePacket || packet.Command != DeviceDataPacket.DeviceCommand.ReceiveData || packet.Length < 4)
                return;
            byte[] data = packet.Data;
            int sequence = (data[0] << 8) | data[1];
            if (lastSequence >= 0 && sequence != ((lastSequence + 1) & 0xFFFF))
                OnCommuncationError(new CommunicationErrorArgs { Error = CommunicationErrorArgs.DaqDeviceError.PacketMissed });
            lastSequence = sequence;

            int offset = 4;
            for (int set = 0; set < data[2]; set++, fastSampleNumber++)
                foreach (BioRadioSignal signal in fastSignals)
                {
                    BioPotentialChannelConfiguration bio = signal.ChannelConfiguration as BioPotentialChannelConfiguration;
                    long raw;
                    if (bio == null)
                        raw = data[offset++];
                    else
                    {
                        // Sign-extends the low BitResolution bits of the two bytes.
                        int shift = 32 - bio.BitResolution;
                        raw = (((data[offset] << 8) | data[offset + 1]) << shift) >> shift;
                        offset += 2;
                    }
                    AddSample(signal, fastSampleNumber, raw);
                }
            for (int set = 0; set < data[3]; set++, slowSampleNumber++)
                foreach (BioRadioSignal signal in slowSignals)
                {
                    int value = (data[offset] << 8) | data[offset + 1];
                    offset += 2;
                    AddSample(signal, slowSampleNumber, signal.RawMinValue < 0 ? (short)value : value);
                }
        }

        /// <summary>
        /// A full signal buffer raises SignalBufferOverflowed and the sample is dropped.
        /// </summary>
        private void AddSample(BioRadioSignal signal, uint sampleNumber, long raw)
        {
            try
            {
                signal.AddSample(sampleNumber, raw);
            }
            catch (Exception)
            {
                OnSignalBufferOverflow(new SignalDataEventArgs(signal.Owner, signal));
            }
        }

        /// <summary>
        /// The BioRadio sends no status packets of its own: its status values are asked for
        /// (GetBatteryInfo), so a data packet carries nothing for this handler.
        /// </summary>
        internal override void ProcessPacketForStatusData(DeviceDataPacket packet)
        {
        }

        /// <summary>
        /// Reads the device's id when the manager did not name it, so that a recording can carry it.
        /// </summary>
        internal override bool WaitForStatusInitialization()
        {
            if (!IsVirtualMode && string.IsNullOrEmpty(Name))
                GetDeviceId();
            return true;
        }
        #endregion

        #region Signals
        /// <summary>
        /// Rebuilds SignalGroups from the configuration in force: a named group per channel kind
        /// with enabled channels.
        /// </summary>
        internal override void InitializeSignalGroups(int? signalBufferSize)
        {
            this.signalBufferSize = signalBufferSize;
            foreach (SignalGroup old in SignalGroups)
                old.Dispose();
            SignalGroups.Clear();
            fastSignals.Clear();
            slowSignals.Clear();
            if (configuration == null)
                return;

            SignalGroup bioGroup = new SignalGroup { Name = "BioPotential" };
            foreach (BioPotentialChannelConfiguration channel in configuration.BioPotentialChannels)
                if (channel.Enabled)
                {
                    double fullScale = BioPotentialFullScale(channel);
                    long rawMax = (1L << (channel.BitResolution - 1)) - 1;
                    fastSignals.Add(new BioRadioSignal(bioGroup, ChannelName(channel, "BioPotential"), signalBufferSize,
                        raw => raw * fullScale / (rawMax + 1), fullScale, -fullScale, -rawMax - 1, rawMax, configuration.SampleRate, channel) { Units = "mV" });
                }
            AddGroup(bioGroup);

            SignalGroup eventGroup = new SignalGroup { Name = "EventMarker" };
            EventMarkerChannelConfiguration eventChannel = configuration.EventMarkerChannel;
            if (eventChannel.Enabled)
                fastSignals.Add(new BioRadioSignal(eventGroup, ChannelName(eventChannel, "Event Marker"), signalBufferSize,
                    null, 1, 0, 0, 1, configuration.SampleRate, eventChannel));
            AddGroup(eventGroup);

            SignalGroup memsGroup = new SignalGroup { Name = "Mems" };
            if (configuration.MemsChannel.Enabled)
            {
                for (int axis = 0; axis < 3; axis++)
                    slowSignals.Add(new AccelerometerSignal(memsGroup, signalBufferSize, SlowSampleRate, axis, configuration.MemsChannel));
                for (int axis = 0; axis < 3; axis++)
                    slowSignals.Add(new GyroscopeSignal(memsGroup, signalBufferSize, SlowSampleRate, axis, configuration.MemsChannel));
            }
            AddGroup(memsGroup);

            SignalGroup auxiliaryGroup = new SignalGroup { Name = "Auxiliary" };
            SignalGroup pulseOxGroup = new SignalGroup { Name = "PulseOx" };
            foreach (ChannelConfiguration sensor in configuration.ExternalSensors)
                if (sensor.Enabled)
                {
                    if (sensor is AuxiliaryChannelConfiguration)
                        slowSignals.Add(new AuxiliarySignal(auxiliaryGroup, signalBufferSize, (AuxiliaryChannelConfiguration)sensor));
                    else
                        slowSignals.Add(new PpgSignal(pulseOxGroup, signalBufferSize, (PulseOxChannelConfiguration)sensor));
                }
            AddGroup(auxiliaryGroup);
            AddGroup(pulseOxGroup);
        }

        /// <summary>
        /// Biopotential scale: the input range is ±2500 mV divided by the channel's gain (a gain
        /// of 0 counts as 1), and a raw value of 2^(BitResolution-1) is its full scale. So at gain
        /// 2, 12-bit 1024 and 16-bit 16384 are both 625 mV.
        /// </summary>
        internal static double BioPotentialFullScale(BioPotentialChannelConfiguration channel)
        {
            return 2500.0 / Math.Max((int)channel.Gain, 1);
        }

        private static string ChannelName(ChannelConfiguration channel, string kind)
        {
            return channel.Name == string.Empty ? kind + " " + channel.ChannelIndex : channel.Name;
        }

        private void AddGroup(SignalGroup group)
        {
            if (group.Count > 0)
                SignalGroups.Add(group);
        }
        #endregion

        internal override DeviceTypeCode DeviceType
        {
            get { return DeviceTypeCode.BioRadio150; }
        }
    }
}
