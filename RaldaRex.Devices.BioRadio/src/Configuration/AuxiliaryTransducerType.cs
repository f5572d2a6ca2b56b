using System.ComponentModel;

namespace RaldaRex.Devices.BioRadio.Configuration
{
	/// <summary>
	/// Auxiliary sensor type allowed for connection with the BioRadio.
	/// </summary>
    public enum AuxiliaryTransducerType : ushort
    {
        /// <summary>
        /// Description strings are used in channel names, so changing them renames channels.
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
        Temperature = 4,
    }
}
