/*
 * Holds a battery reading and an enumeration of status values.
 */
namespace RaldaRex.Devices.BioRadio
{
    public struct BatteryInfo
    {
        public double Voltage;
        public uint Current;
        public ushort ChargeState;
    }

    /// <summary>
    /// Members take default values from 0, so RSSI is 0 and ErrorCode is 7.
    /// </summary>
    internal enum BioRadioStatusCode
    {
        RSSI,
        SDCardRemain,
        BatteryVoltage,
        BatteryCurrent,
        BatteryChargeState,
        DCDCTemperature,
        AmbientTemperature,
        ErrorCode
    }

}
