/*
 * Configures a channel that reads analog values from the auxiliary connector. It reports the
 * Auxiliary type code to the shared ChannelConfiguration base, and it exposes the stored preset
 * code as an AuxiliaryTransducerType, which AuxiliarySignal uses to choose scaling, range and
 * units.
 */
using System;
using RaldaRex.Devices.Common;

namespace RaldaRex.Devices.BioRadio.Configuration
{
    /// <summary>
    /// Configuration of channel gathering analog values from Auxiliary connector
    /// </summary>
    public class AuxiliaryChannelConfiguration : ChannelConfiguration
    {
        public AuxiliaryChannelConfiguration()
            : base()
        {
        }

        public AuxiliaryTransducerType GetEnumPresetCode()
        {
            // The cast does not check the value, so a preset code outside 0–4 yields an enum value
            // with no named member.
            return (AuxiliaryTransducerType)PresetCode;
        }

        /// <summary>
        /// All byte parsing happens in the base constructor.
        /// </summary>
        public AuxiliaryChannelConfiguration(byte[] bytes)
            : base(bytes)
        { }

        internal override ChannelTypeCode TypeCode
        {
            get
            {
                return ChannelTypeCode.Auxiliary;
            }
        }
    }
}
