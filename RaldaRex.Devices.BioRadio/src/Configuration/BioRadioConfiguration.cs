namespace RaldaRex.Devices.BioRadio.Configuration
{
    #region Using Directives

    using System;
    using System.ComponentModel;

    using Signals;
    using Common;
    using static Common.Signal;

    #endregion Using Directives

    #region Flags and Enums

    /// <summary>
    /// Compatible with BioRadio firmware
    /// </summary>
    internal enum ChannelTypeCode
    {
        BioPotential,
        EventMarker,
        Mems,
        Auxiliary,
        PulseOx,
        /// <summary>
        /// Set to 0xff apart from the sequential codes 0 to 4, which follow declaration order.
        /// </summary>
        NotConnected = 0xff
    }

    /// <summary>
    /// Compatible with BioRadio firmware
    /// </summary>
    [Flags]
    internal enum BioRadioConfigFlags
    {
        ConnCheck = 1,
        DrvGround = 2,
        SingleEnded = 4
    }

    /// <summary>
    /// BioPotential operating mode
    /// </summary>
    public enum BioPotentialChannelMode
    {
        Normal,
        GSR,
        TestSignal,
        RIP,
        LowNoise
    }

    /// <summary>
    /// Bio Potential termination mode
    /// </summary>
    public enum BioPotentialTermination
    {
        SingleEnded,
        Differential,
        MonopolarDifferential
    }

    /// <summary>
    /// Event button polarity
    /// </summary>
    public enum EventButtonPolarity
    {
        ActiveHigh,
        ActiveLow
    }

    /// <summary>
    /// User event transition sensitivity
    /// </summary>
    public enum TransitionSensitivity
    {
        Edge,
        Level
    }

    /// <summary>
    /// AC is 1 and DC is 0 explicitly, so DC is the default value of an unset field.
    /// </summary>
    public enum CouplingType
    {
        AC = 1,
        DC = 0
    }

    /// <summary>
    /// Vernier sensor type
    /// </summary>
    public enum VernierTransducerType
    {
        /// <summary>
        /// The Description text gives a readable label while the numeric values stay fixed.
        /// </summary>
        [Description("Blood Pressure")]
        BloodPressure = 0,
        [Description("Flow Rate")]
        FlowRate = 1,
        [Description("Force Plate")]
        ForcePlate = 2,
        [Description("Grip Strength")]
        GripStrength = 3,
        [Description("Temperature")]
        Temperature = 4
    }
    /// <summary>
    /// MEMS range
    /// </summary>
    public enum MemsRange
    {
        /// <summary>
        /// Explicit values 0 to 2 are set so the range order stays fixed.
        /// </summary>
        FiveG = 0,
        EightG = 1,
        SixteenG = 2
    }

    #endregion Flags and Enums

    /// <summary>
    /// The whole configuration of a BioRadio: its own settings and its fourteen channels, held on
    /// the device in slots 0 to 7 (biopotential), 8 (event marker), 9 (MEMS) and 10 to 13 (external
    /// sensors). Its own settings on the device are the bytes
    /// [BioRadioConfigFlags, termination, sample rate high, low, name length, name (UTF-8)...].
    /// </summary>
    public class BioRadioConfiguration
    {
        #region Constants
        internal const int BioPotentialChannelCount = 8;
        internal const int ExternalSensorCount = 4;
        internal const int SlotCount = BioPotentialChannelCount + 2 + ExternalSensorCount;
        #endregion

        #region Private Data Members
        private string name = string.Empty;
        private bool patientGroundDriven;
        private bool performLeadOffDetection;
        private int sampleRate = 250;
        private BioPotentialTermination termination;
        private BioPotentialChannelConfiguration[] bioPotentialChannels = new BioPotentialChannelConfiguration[BioPotentialChannelCount];
        private EventMarkerChannelConfiguration eventMarkerChannel;
        private MemsChannelConfiguration memsChannel;
        private ChannelConfiguration[] externalSensors = new ChannelConfiguration[ExternalSensorCount];
        #endregion

        #region Constructors
        /// <summary>
        /// A configuration with every channel disabled, numbered 1 to 14 in slot order.
        /// </summary>
        public BioRadioConfiguration()
        {
            for (int i = 0; i < BioPotentialChannelCount; i++)
                bioPotentialChannels[i] = new BioPotentialChannelConfiguration { ChannelIndex = i + 1 };
            eventMarkerChannel = new EventMarkerChannelConfiguration { ChannelIndex = BioPotentialChannelCount + 1 };
            memsChannel = new MemsChannelConfiguration { ChannelIndex = BioPotentialChannelCount + 2 };
            for (int i = 0; i < ExternalSensorCount; i++)
                externalSensors[i] = new AuxiliaryChannelConfiguration { ChannelIndex = BioPotentialChannelCount + 3 + i };
        }

        /// <summary>
        /// Reads a configuration from the device's bytes: its own settings and each slot's channel.
        /// </summary>
        internal BioRadioConfiguration(byte[] settings, byte[][] slots)
        {
            BioRadioConfigFlags flags = (BioRadioConfigFlags)settings[0];
            PerformLeadOffDetection = flags.HasFlag(BioRadioConfigFlags.ConnCheck);
            PatientGroundDriven = flags.HasFlag(BioRadioConfigFlags.DrvGround);
            Termination = (BioPotentialTermination)settings[1];
            SampleRate = (settings[2] << 8) | settings[3];
            Name = System.Text.Encoding.UTF8.GetString(settings, 5, settings[4]);
            for (int i = 0; i < BioPotentialChannelCount; i++)
                bioPotentialChannels[i] = (BioPotentialChannelConfiguration)ChannelConfiguration.FromBytes(slots[i]);
            eventMarkerChannel = (EventMarkerChannelConfiguration)ChannelConfiguration.FromBytes(slots[BioPotentialChannelCount]);
            memsChannel = (MemsChannelConfiguration)ChannelConfiguration.FromBytes(slots[BioPotentialChannelCount + 1]);
            for (int i = 0; i < ExternalSensorCount; i++)
                externalSensors[i] = ChannelConfiguration.FromBytes(slots[BioPotentialChannelCount + 2 + i]);
        }
        #endregion

        #region Public Properties
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool PatientGroundDriven
        {
            get { return patientGroundDriven; }
            set { patientGroundDriven = value; }
        }

        public bool PerformLeadOffDetection
        {
            get { return performLeadOffDetection; }
            set { performLeadOffDetection = value; }
        }

        /// <summary>
        /// Samples per second of the biopotential and event marker channels.
        /// </summary>
        public int SampleRate
        {
            get { return sampleRate; }
            set { sampleRate = value; }
        }

        public BioPotentialTermination Termination
        {
            get { return termination; }
            set { termination = value; }
        }

        public BioPotentialChannelConfiguration[] BioPotentialChannels
        {
            get { return bioPotentialChannels; }
        }

        public EventMarkerChannelConfiguration EventMarkerChannel
        {
            get { return eventMarkerChannel; }
        }

        public MemsChannelConfiguration MemsChannel
        {
            get { return memsChannel; }
        }

        /// <summary>
        /// The four external sensor ports, each an auxiliary or a pulse ox channel.
        /// </summary>
        public ChannelConfiguration[] ExternalSensors
        {
            get { return externalSensors; }
        }
        #endregion

        #region Device Bytes
        /// <summary>
        /// The configuration's own settings as the device holds them.
        /// </summary>
        internal byte[] GetSettingsBytes()
        {
            BioRadioConfigFlags flags = 0;
            if (PerformLeadOffDetection) flags |= BioRadioConfigFlags.ConnCheck;
            if (PatientGroundDriven) flags |= BioRadioConfigFlags.DrvGround;
            if (Termination == BioPotentialTermination.SingleEnded) flags |= BioRadioConfigFlags.SingleEnded;
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(Name ?? string.Empty);
            byte[] bytes = new byte[5 + nameBytes.Length];
            bytes[0] = (byte)flags;
            bytes[1] = (byte)Termination;
            bytes[2] = (byte)(SampleRate >> 8);
            bytes[3] = (byte)SampleRate;
            bytes[4] = (byte)nameBytes.Length;
            nameBytes.CopyTo(bytes, 5);
            return bytes;
        }

        /// <summary>
        /// The channels in slot order.
        /// </summary>
        internal ChannelConfiguration[] GetSlots()
        {
            ChannelConfiguration[] slots = new ChannelConfiguration[SlotCount];
            bioPotentialChannels.CopyTo(slots, 0);
            slots[BioPotentialChannelCount] = eventMarkerChannel;
            slots[BioPotentialChannelCount + 1] = memsChannel;
            externalSensors.CopyTo(slots, BioPotentialChannelCount + 2);
            return slots;
        }
        #endregion
    }
}
