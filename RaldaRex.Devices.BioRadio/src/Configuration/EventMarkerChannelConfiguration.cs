namespace RaldaRex.Devices.BioRadio.Configuration
{
    /// <summary>
    /// Configuration of the event marker channel (the event button).
    /// </summary>
    public class EventMarkerChannelConfiguration : ChannelConfiguration
    {
        public EventMarkerChannelConfiguration()
            : base()
        {
        }

        public EventMarkerChannelConfiguration(byte[] bytes)
            : base(bytes)
        { }

        internal override ChannelTypeCode TypeCode
        {
            get { return ChannelTypeCode.EventMarker; }
        }
    }
}
