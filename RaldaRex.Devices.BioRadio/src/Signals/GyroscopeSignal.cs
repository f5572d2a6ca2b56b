/*
 * Builds gyroscope axis signals from a MEMS channel. Each axis has a name by index, converts
 * signed 16-bit raw counts to degrees per second over a ±2000 °/s full scale, and always uses the
 * device's slow sample rate.
 */
using System;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;
using static RaldaRex.Devices.Common.Signal;

namespace RaldaRex.Devices.BioRadio.Signals
{
	public class GyroscopeSignal : BioRadioSignal
	{
		private GyroscopeSignal()
		{

		}

		/// <summary>
		///	Scaling function for degrees/s values from the gyroscope.
		/// </summary>
		private static double ConvertRawCountToDegreesPerSecond(long x)
		{
			// Full scale maps 32768 counts to 2000 °/s, so 16384 counts gives 1000 °/s, and
			// Int16.MinValue gives exactly −2000 °/s.
			return ((x / 32768.0) * 2000.0);
		}

		/// <summary>
		/// Common channel name for gyroscope channels.
		/// </summary>
		internal static string GetChannelName(int gyroIndex)
		{
			switch (gyroIndex)
			{
				case 0:
					return "Gyro X";
				case 1:
					return "Gyro Y";
				case 2:
					return "Gyro Z";
				default:
					// Indices other than 0–2 get an empty name.
					return "";
			}
		}

		internal GyroscopeSignal(SignalGroup owner, int? bufferSize, int sampleRate, int gyroIndex,  MemsChannelConfiguration channelConfig)
			: base(owner, GetChannelName(gyroIndex), bufferSize, 
			new ScaleFunction(ConvertRawCountToDegreesPerSecond), 2000, -2000, Int16.MinValue, Int16.MaxValue, BioRadioDevice.SlowSampleRate, channelConfig)
		{
            Units = "°/s";
		}
	}
}
