/*
 * Builds signals for auxiliary-connector sensors. Raw unsigned counts are first turned into volts,
 * and then the channel's transducer preset replaces the scaling delegate, range and units with the
 * formula for that sensor.
 */
using System;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;
using static RaldaRex.Devices.Common.Signal;

namespace RaldaRex.Devices.BioRadio.Signals
{
	public class AuxiliarySignal : BioRadioSignal
	{
		private AuxiliarySignal()
		{

		}

		/// <summary>
		/// Common channel names for auxiliary channels.
		/// </summary>
		internal static string GetChannelName(AuxiliaryChannelConfiguration channel)
		{
			// The transducer description is joined to the channel name, or to the external sensor
			// pod id when the name is empty, for example "Temperature " followed by the pod id.
			return EnumHelper.GetDescription(channel.GetEnumPresetCode()) + " " + (channel.Name == string.Empty ? channel.GetExternalSensorPodId().ToString() : channel.Name);
		}

		/// <summary>
		/// Convert raw samples to volts.
		/// </summary>
		private static double ConvertRawCountsToVolts(long x)
		{
			// At 13107 counts per volt, the raw ceiling of 65535 is exactly 5.0 V, which matches
			// the default 0–5 range passed to the base. 32768 counts is about 2.5 V.
			return x / 13107.0;
		}

		internal AuxiliarySignal(SignalGroup owner, int? bufferSize, AuxiliaryChannelConfiguration channelConfig)
			: base(owner, GetChannelName(channelConfig), bufferSize, new ScaleFunction(ConvertRawCountsToVolts), 5, 0, 0, 65535, BioRadioDevice.SlowSampleRate, channelConfig)
		{
            Units = "V";

			// A preset code with no matching case keeps the plain volts scaling, the "V" units and
			// the 0–5 range set up by the base call.
			switch (channelConfig.GetEnumPresetCode())
			{
                case AuxiliaryTransducerType.BloodPressure:
                    // At 2.5 V this gives 64.64 × 2.5 − 32.32 = 129.28 mm Hg. At 0 V it gives
                    // −32.32, which is below the 0–250 display range.
                    ScalingDelegate = x =>
                    {
                        // BP = 64.64 * Vpolar – 32.32
                        return 64.64 * ConvertRawCountsToVolts(x) - 32.32;
                    };
                    MinValue = 0;
                    MaxValue = 250;
                    Units = "mm Hg";
                    break;
                case AuxiliaryTransducerType.FlowRate:
                    ScalingDelegate = x =>
                    {
                        // Flow Rate (-10.0 to 10.0)
                        // FR = 7.1869 * Vpolar – 17.9672
                        return 7.1869 * ConvertRawCountsToVolts(x) - 17.9672;
                    };
                    MinValue = -10;
                    MaxValue = 10;
                    Units = "L/s";
                    break;
                case AuxiliaryTransducerType.ForcePlate:
                    ScalingDelegate = x =>
                    {
                        // Force Plate (0 to 200)
                        // FP = 0.2500e+03 * Vpolar – 0.2500e+03
                        return 0.25e+03*ConvertRawCountsToVolts(x) - 0.25e+03;
                    };
                    MinValue = 0;
                    MaxValue = 200;
                    Units = "N";
                    break;
                case AuxiliaryTransducerType.GripStrength:
                    MinValue = 0;
                    MaxValue = 500;
                    ScalingDelegate = x =>
                    {
                        // Grip Strength (0 to 500)
                        // GS = 1.75416e+02 * Vpolar – 1.9295e+01
                        return 1.75416e+02 * ConvertRawCountsToVolts(x) - 1.9295e+01;
                    };
                    Units = "N";
                    break;
                case AuxiliaryTransducerType.Temperature:
                    Units = "°F";
                    MinValue = 0;
                    MaxValue = 212;
                    // The temperature delegate replaces the linear conversion with the thermistor
                    // chain below.
                    ScalingDelegate = ConvertRawCountsToDegreesF;
                    break;
			}
		}

        /// <summary>
        /// Convert raw counts to degrees F
        /// </summary>
        private static double ConvertRawCountsToDegreesF(long x)
        {
            double volts = ConvertRawCountsToVolts(x);

            // From schematic TempSensSch.sch, the temperature sensor has a minimum resistance of 2.6k in 15C conditions
            // http://www.digikey.com/product-search/en?KeyWords=2.6k+32-50-IT-02&pv429=19
            if (volts == 0)
            {
                // At zero volts the resistance would be 0 and the log would be undefined, so a
                // fixed −100 is returned instead.
                return -100;
            }

            // The result is the sensor resistance in kΩ. Input peaks at 5.0 V, so the denominator
            // never falls below 0.15. At 2.575 V the resistance is 2.575 × 15 / 2.575 = 15 kΩ.
            double resistance = (volts * 15) / (5.15 - volts);

            // Steinhart-Hart equation.
            double degreesC =
                                Math.Pow((((Math.Pow(Math.Log(1000 * resistance), 3)) * 1.33342E-07) + (0.000222468 * Math.Log(1000 * resistance)) + 0.00102119), -1) - 273.15;

            // For 15 kΩ (15000 Ω), ln is about 9.616. Then 1/(1.33342e-7 × 889.1 + 0.000222468 ×
            // 9.616 + 0.00102119) is about 305.0 K, which is 31.8 °C or 89.3 °F.
            return 1.8 * degreesC + 32;
        }
	}
}
