/*
 * Builds a fixed starting configuration for the device and returns a new object on each call, so a
 * caller can change its copy without affecting later calls. It sets the device-wide options first:
 * sample rate 500, monopolar differential termination, lead-off detection and driven patient
 * ground. It then fills all eight biopotential channels the same way and numbers the event marker
 * and Mems channels 9 and 10. Last, it puts fresh sensor objects into the four external-sensor
 * slots, numbered 11 to 14.
 */
using RaldaRex.Devices.BioRadio.Configuration;

namespace SampleProject_BioRadio_XamarinSDK
{
    public static class InitialConfiguration
    {
        /// <summary>
        /// Creates the initial configuration for the device.
        /// </summary>
        public static BioRadioConfiguration GetInitialConfiguration()
        {
            // The loop below indexes BioPotentialChannels 0 to 7 and the sensor assignments use
            // ExternalSensors 0 to 3, so this constructor must supply collections of at least
            // those sizes.
            BioRadioConfiguration initialConfig = new BioRadioConfiguration();
            initialConfig.Name = "test";
            initialConfig.PatientGroundDriven = true;
            initialConfig.PerformLeadOffDetection = true;
            initialConfig.SampleRate = 500;
            initialConfig.Termination = BioPotentialTermination.MonopolarDifferential;
            for (int i = 0; i < 8; i++)
            {
                var bioCh = initialConfig.BioPotentialChannels[i];
                // ChannelIndex is one-based while the name suffix is zero-based: for i = 0 the
                // channel gets index 1 and the name "Channel_0".
                bioCh.ChannelIndex = i+1;
                bioCh.Coupling = CouplingType.DC;
                bioCh.Enabled = true;
                bioCh.Gain = 2;
                bioCh.OperationMode = BioPotentialChannelMode.LowNoise;
                bioCh.Name = "Channel_" + i;
                // Every biopotential channel gets the same preset code; these channels are
                // streamed but not saved.
                bioCh.PresetCode = 0x007B;
                bioCh.Saved = false;
                bioCh.Streamed = true;
            }

            // The event marker and Mems channels continue the numbering after the eight
            // biopotential channels.
            var eventChannel = initialConfig.EventMarkerChannel;
            eventChannel.ChannelIndex = 9;
            eventChannel.Enabled = true;
            eventChannel.Name = "EventMarker";
            eventChannel.Saved = true;
            eventChannel.Streamed = true;

            var memsChannel = initialConfig.MemsChannel;
            memsChannel.ChannelIndex = 10;
            memsChannel.Enabled = true;
            memsChannel.Name = "Mems";
            memsChannel.Saved = false;
            memsChannel.Streamed = true;

            // Each slot is replaced by a new object, alternating auxiliary and pulse-ox types.
            // Only slot 0 sets a preset code, and slots 2 and 3 are disabled but still marked
            // streamed and saved.
            initialConfig.ExternalSensors[0] = new AuxiliaryChannelConfiguration
            {
                ChannelIndex = 11,
                PresetCode = 0x0002,
                Enabled = true,
                Streamed = true,
                Saved = true
            };
            initialConfig.ExternalSensors[1] = new PulseOxChannelConfiguration
            {
                ChannelIndex = 12,
                Enabled = true,
                Streamed = true,
                Saved = true
            };
            initialConfig.ExternalSensors[2] = new AuxiliaryChannelConfiguration
            {
                ChannelIndex = 13,
                Enabled = false,
                Streamed = true,
                Saved = true
            };
            initialConfig.ExternalSensors[3] = new PulseOxChannelConfiguration
            {
                ChannelIndex = 14,
                Enabled = false,
                Streamed = true,
                Saved = true
            };

            return initialConfig;
        }
    }
}
