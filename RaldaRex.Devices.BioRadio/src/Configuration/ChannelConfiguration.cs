using System;
using System.Text;

namespace RaldaRex.Devices.BioRadio.Configuration
{
    /// <summary>
    /// Settings every BioRadio channel has. On the device a channel is the bytes
    /// [type code, channel index, flags (1 enabled, 2 saved, 4 streamed), preset code high, low,
    /// name length, name (UTF-8)...] followed by the settings of its own kind.
    /// </summary>
    public abstract class ChannelConfiguration
    {
        #region Private Data Members
        private const byte EnabledFlag = 1;
        private const byte SavedFlag = 2;
        private const byte StreamedFlag = 4;

        private int channelIndex;
        private bool enabled;
        private string name = string.Empty;
        private ushort presetCode;
        private bool saved;
        private bool streamed;
        #endregion

        #region Constructors
        protected ChannelConfiguration()
        {
        }

        /// <summary>
        /// Reads the common settings from a channel's bytes as the device holds them.
        /// </summary>
        protected ChannelConfiguration(byte[] bytes)
        {
            ChannelIndex = bytes[1];
            Enabled = (bytes[2] & EnabledFlag) != 0;
            Saved = (bytes[2] & SavedFlag) != 0;
            Streamed = (bytes[2] & StreamedFlag) != 0;
            PresetCode = (ushort)((bytes[3] << 8) | bytes[4]);
            Name = Encoding.UTF8.GetString(bytes, 6, bytes[5]);
        }
        #endregion

        #region Public Properties
        public int ChannelIndex
        {
            get { return channelIndex; }
            set { channelIndex = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public ushort PresetCode
        {
            get { return presetCode; }
            set { presetCode = value; }
        }

        public bool Saved
        {
            get { return saved; }
            set { saved = value; }
        }

        public bool Streamed
        {
            get { return streamed; }
            set { streamed = value; }
        }
        #endregion

        /// <summary>
        /// An external sensor pod is addressed by the channel index it reports on.
        /// </summary>
        public int GetExternalSensorPodId()
        {
            return ChannelIndex;
        }

        internal abstract ChannelTypeCode TypeCode { get; }

        /// <summary>
        /// The settings of the channel's own kind, written after the common ones.
        /// </summary>
        internal virtual byte[] GetKindBytes()
        {
            return new byte[0];
        }

        /// <summary>
        /// Where the settings of the channel's own kind start in its bytes.
        /// </summary>
        protected static int KindOffset(byte[] bytes)
        {
            return 6 + bytes[5];
        }

        /// <summary>
        /// The channel as the device holds it.
        /// </summary>
        internal byte[] GetBytes()
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(Name ?? string.Empty);
            byte[] kindBytes = GetKindBytes();
            byte[] bytes = new byte[6 + nameBytes.Length + kindBytes.Length];
            bytes[0] = (byte)TypeCode;
            bytes[1] = (byte)ChannelIndex;
            bytes[2] = (byte)((Enabled ? EnabledFlag : 0) | (Saved ? SavedFlag : 0) | (Streamed ? StreamedFlag : 0));
            bytes[3] = (byte)(PresetCode >> 8);
            bytes[4] = (byte)PresetCode;
            bytes[5] = (byte)nameBytes.Length;
            nameBytes.CopyTo(bytes, 6);
            kindBytes.CopyTo(bytes, 6 + nameBytes.Length);
            return bytes;
        }

        /// <summary>
        /// Makes the configuration of the kind that a channel's type code names.
        /// </summary>
        internal static ChannelConfiguration FromBytes(byte[] bytes)
        {
            switch ((ChannelTypeCode)bytes[0])
            {
                case ChannelTypeCode.BioPotential:
                    return new BioPotentialChannelConfiguration(bytes);
                case ChannelTypeCode.EventMarker:
                    return new EventMarkerChannelConfiguration(bytes);
                case ChannelTypeCode.Mems:
                    return new MemsChannelConfiguration(bytes);
                case ChannelTypeCode.Auxiliary:
                    return new AuxiliaryChannelConfiguration(bytes);
                case ChannelTypeCode.PulseOx:
                    return new PulseOxChannelConfiguration(bytes);
                default:
                    throw new NotSupportedException("Unknown channel type " + bytes[0]);
            }
        }
    }
}
