/*
 * Builds accelerometer axis signals from a MEMS channel. Each axis has a name by index, converts
 * signed 16-bit raw counts to g over a ±8 g full scale, and always uses the device's slow sample
 * rate.
 */
using System;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;
using static RaldaRex.Devices.Common.Signal;

namespace RaldaRex.Devices.BioRadio.Signals
{
	public class AccelerometerSignal : BioRadioSignal
	{
		private AccelerometerSignal()
		{

		}

		/// <summary>
		///	Scaling function for units with "Gs"
		/// </summary>
		private static double ConvertRawCountsToGs(long x)
		{
			// Full scale maps 32768 counts to 8 g, so 16384 counts gives 0.5 × 8 = 4 g, and
			// Int16.MinValue gives exactly −8 g.
			return ((x) / 32768.0) * 8.0;
		}

		/// <summary>
		/// Common channel names for accelerometer channels.
		/// </summary>
		internal static string GetChannelName(int accelIndex)
		{
			switch (accelIndex)
			{
				case 0:
					return "Accel X";
				case 1:
					return "Accel Y";
				case 2:
					return "Accel Z";
				default:
					// Indices other than 0–2 get an empty name.
					return "";
			}
		}

		internal AccelerometerSignal(SignalGroup owner, int? bufferSize, int sampleRate, int indexMems, MemsChannelConfiguration channelConfig)
			: base(owner, GetChannelName(indexMems), bufferSize, 
			new ScaleFunction(ConvertRawCountsToGs), 8, -8, Int16.MinValue, Int16.MaxValue, BioRadioDevice.SlowSampleRate, channelConfig)
		{
            Units = "g";
		}
	}
}
