/*
 * Provides a DaqDevice whose acquisition, packet handling and signal-group setup do nothing. The
 * constructor opens the link with checksums off and records KinesiaSensor as the type. It then
 * restores the checksum setting and closes the link unless it is to be left open. Dispose closes
 * the link under the same condition. FriendlyName asks the device for its ID the first time Name
 * is null.
 */
using System;
using System.Diagnostics;
using RaldaRex.Devices.Common.TransportLayer;

namespace RaldaRex.Devices.Common
{
    internal class GenericDevice : DaqDevice
    {
        /// <summary>
        /// Device Type
        /// </summary>
        private DeviceTypeCode deviceType;
        private bool leaveTransportOpen;

        /// <summary>
        /// Display name made of the device type and the device name
        /// </summary>
        public string FriendlyName
        {
            get
            {
                TraceManager.FunctionEntry(TraceLevel.Info, this, "FriendlyName.get");
                if (Name == null)
                {
                    // Fills Name from the device's ID reply, so later reads skip the query; that
                    // call rethrows after three failed attempts.
                    GetDeviceId();
                }
                TraceManager.FunctionExit();
                // The type comes first: type KinesiaSensor and Name "AB12" give "KinesiaSensor
                // (AB12)".
                return String.Format("{1} ({0})", Name, deviceType);
            }
        }
        /// <summary>
        /// Whether the connection is left open after construction and on dispose
        /// </summary>
        private bool LeaveTransportOpen
        {
            get { return leaveTransportOpen; }
            set { leaveTransportOpen = value; }
        }


        /// <summary>
        /// Passes false, so the link is closed again once construction ends.
        /// </summary>
        internal GenericDevice(HardwareLinkHandler linkHandler, string id, int? signalBufferSize)
            : this(linkHandler, id, signalBufferSize, false)
        {}


        internal GenericDevice(HardwareLinkHandler linkHandler, string id, int? signalBufferSize, bool leaveTransportOpen) :base(linkHandler, id, signalBufferSize)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "GenericDevice()");
            this.LeaveTransportOpen = leaveTransportOpen;
            this.deviceType = DeviceTypeCode.Unknown;

            // Saved so the finally block can put back the caller's checksum setting after it is
            // switched off below.
            bool usesCheckSum = Connection.UsesChecksum;
            Connection.Open();
            Connection.UsesChecksum = false;
                try
                {
                    deviceType = DeviceTypeCode.KinesiaSensor;
                }
                finally
                {
                    if (!this.LeaveTransportOpen)
                    {
                        Connection.Close();
                    }
                    //restore checksum usage
                    Connection.UsesChecksum = usesCheckSum;
                }
            Trace.Unindent();
        }

        #region Non implemented functionality
        internal override void ProcessPacketForStatusData(DeviceDataPacket packet)
        {
        }

        internal override void ProcessPacketForSignalData(DeviceDataPacket packet)
        {
        }

        /// <summary>
        /// Returning true lets the base Connect mark the device connected without waiting for
        /// status data.
        /// </summary>
        internal override bool WaitForStatusInitialization()
        {
            return true;
        }

        public override void StartAcquisition()
        {
        }

        public override void StopAcquisition()
        {
        }

        internal override void InitializeSignalGroups(int? signalBufferSize)
        {
        }
        #endregion

        internal override DeviceTypeCode DeviceType
        {
            get 
            {
                return this.deviceType;
            }
        }

        /// <summary>
        /// Closes the link only when it is not to be left open; unlike the base Dispose, it does
        /// not dispose the link or the signal groups.
        /// </summary>
        public override void Dispose()
        {
            if (!this.LeaveTransportOpen)
            {
                Connection.Close();
            }
        }
    }
}
