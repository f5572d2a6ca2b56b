using System;
using RaldaRex.Devices.Common;
#if ANDROID
using Android.Bluetooth;
#endif

namespace RaldaRex.Devices.BioRadio.Configuration
{
	public class PulseOxChannelConfiguration : ChannelConfiguration
	{
		public PulseOxChannelConfiguration() : base()
		{
		}

		public PulseOxChannelConfiguration(byte[] bytes)
			: base(bytes)
		{ }

        internal override ChannelTypeCode TypeCode
        {
			get
			{
				return ChannelTypeCode.PulseOx;
			}
        }
    }
}
