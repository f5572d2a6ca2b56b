/*
 * Holds a biopotential channel's coupling, gain, operation mode and bit resolution. The byte
 * constructor lets the base read the common header and name, then reads these four settings from
 * just after the name. GetKindBytes writes them back in the same order, so a channel read from the
 * device and written again keeps its layout.
 */
namespace RaldaRex.Devices.BioRadio.Configuration
{
    /// <summary>
    /// Configuration of a biopotential channel. Its own settings on the device are the bytes
    /// [coupling, gain, operation mode, bit resolution].
    /// </summary>
    public class BioPotentialChannelConfiguration : ChannelConfiguration
    {
        #region Private Data Members
        private CouplingType coupling;
        /// <summary>
        /// Sets the input range as 2500 mV divided by the gain; a gain of 0 is treated as 1 when
        /// scaling.
        /// </summary>
        private byte gain = 1;
        private BioPotentialChannelMode operationMode;
        private int bitResolution = 16;
        #endregion

        public BioPotentialChannelConfiguration()
            : base()
        {
        }

        public BioPotentialChannelConfiguration(byte[] bytes)
            : base(bytes)
        {
            // The name has a variable length, so a 4-byte name puts coupling at byte 10.
            int offset = KindOffset(bytes);
            Coupling = (CouplingType)bytes[offset];
            Gain = bytes[offset + 1];
            OperationMode = (BioPotentialChannelMode)bytes[offset + 2];
            // Incoming samples use this many low bits of their two bytes, sign-extended.
            BitResolution = bytes[offset + 3];
        }

        #region Public Properties
        public CouplingType Coupling
        {
            get { return coupling; }
            set { coupling = value; }
        }

        public byte Gain
        {
            get { return gain; }
            set { gain = value; }
        }

        public BioPotentialChannelMode OperationMode
        {
            get { return operationMode; }
            set { operationMode = value; }
        }

        /// <summary>
        /// Bits per sample: 12 or 16.
        /// </summary>
        public int BitResolution
        {
            get { return bitResolution; }
            set { bitResolution = value; }
        }
        #endregion

        internal override byte[] GetKindBytes()
        {
            return new byte[] { (byte)Coupling, Gain, (byte)OperationMode, (byte)BitResolution };
        }

        internal override ChannelTypeCode TypeCode
        {
            get { return ChannelTypeCode.BioPotential; }
        }
    }
}
