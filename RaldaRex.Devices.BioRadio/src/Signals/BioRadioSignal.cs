using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;

namespace RaldaRex.Devices.BioRadio
{
    /// <summary>
    /// A signal of one BioRadio channel; biopotential and event marker channels are plain
    /// BioRadioSignals, the other kinds have their own subclasses.
    /// </summary>
    public class BioRadioSignal : Signal
    {
        private ChannelConfiguration channelConfiguration;

        protected BioRadioSignal()
        {
        }

        internal BioRadioSignal(SignalGroup owner, string name, int? bufferSize, ScaleFunction scaleDelegate,
            double scaledMaxValue, double scaledMinValue, double rawMinValue, double rawMaxValue, int sampleRate,
            ChannelConfiguration channelConfiguration)
            : base(owner, name, bufferSize, scaleDelegate, scaledMaxValue, scaledMinValue, rawMinValue, rawMaxValue, sampleRate)
        {
            this.channelConfiguration = channelConfiguration;
        }

        /// <summary>
        /// The configuration of the channel this signal comes from.
        /// </summary>
        public ChannelConfiguration ChannelConfiguration
        {
            get { return channelConfiguration; }
        }
    }
}
