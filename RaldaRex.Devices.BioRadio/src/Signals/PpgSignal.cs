/*
 * Builds a PPG signal from a pulse ox channel, naming it from the channel and scaling its raw
 * counts.
 */
namespace RaldaRex.Devices.BioRadio.Signals
{
    using Configuration;
    using static Common.Signal;
    using Common;

    public class PpgSignal : BioRadioSignal
    {
        private PpgSignal()
        {
        }

        internal static string GetChannelName(PulseOxChannelConfiguration channel)
        {
            string label = "PPG ";
            // An empty channel name falls back to the channel's external sensor pod id.
            return label + (channel.Name == string.Empty ? channel.GetExternalSensorPodId().ToString() : channel.Name);
        }

        internal PpgSignal(SignalGroup owner, int? bufferSize, PulseOxChannelConfiguration channelConfig )
            : base (owner, GetChannelName(channelConfig), bufferSize, ppgScale, 160,  0, 0, 65535, BioRadioDevice.SlowSampleRate, channelConfig)
        {
            this.Units = string.Empty;
        }

        /// <summary>
        /// Linear: 65535 is 5 × 13107, so the top raw count maps to 160.0, the figure passed to the
        /// base constructor.
        /// </summary>
        private static ScaleFunction ppgScale = x => x * 32.0 / 13107.0;
    }
}
