namespace RaldaRex.Devices.BioRadio.Configuration
{
    #region Using Directives

    using System;
    using System.ComponentModel;

    using Signals;
    using Common;
    using Common.Signal;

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
        Vernier,
        Nonin,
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
        RIP
    }

    /// <summary>
    /// Bio Potential termination mode
    /// </summary>
    public enum BioPotentialTermination
    {
        SingleEnded,
        Differential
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
}
