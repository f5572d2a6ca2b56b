/*
 * Numeric codes that identify device models; RecordingHeader reads the device type from a single
 * header byte and writes it back as a byte.
 */
namespace RaldaRex.Devices.Common
{
    internal enum DeviceTypeCode
    {
        BioRadio150 = 12,
        SleepScoutDaq = 0x40,
        SapphireDaq = 0x41,
        SleepScout = 0x42,
        Crystal20B = 67,
        BioCapture = 11,
        BioRadioDirect = 13,
        Crystal20S = 69,
        BioCaptureDualBand = 70,
        Sapphire = 72,
        Sapphire2400 = 0x49,
        SapphireQuadBand = 71,
        RatPak = 0,
        StepShoe = 0x17,
        PressoreStep = 0x16,
        StepPager = 0x18,
        KinetiSense2 = 0x20,
        Kinesia = 0x21,
        KinetiSense1 = 34,
        KinesiaHomeView = 35,
        SleepView = 0x3F,
        /// <summary>
        /// Unknown is the only negative code; every other code lies between 0 and 0x49.
        /// </summary>
        Unknown = -1,
        KinesiaSensor = 36
    }
}
