namespace RaldaRex.Devices.BioRadio.Configuration
{
    /// <summary>
    /// Configuration of the MEMS channel: a three-axis accelerometer and a three-axis gyroscope.
    /// </summary>
    public class MemsChannelConfiguration : ChannelConfiguration
    {
        public MemsChannelConfiguration()
            : base()
        {
        }

        public MemsChannelConfiguration(byte[] bytes)
            : base(bytes)
        { }

        internal override ChannelTypeCode TypeCode
        {
            get { return ChannelTypeCode.Mems; }
        }
    }
}
