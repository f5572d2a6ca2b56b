using System;

namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// Event arguments for communication errors trigger events
    /// </summary>
    public class CommunicationErrorArgs : EventArgs
    {
        #region Data Members
        /// <summary>
        /// Which kind of failure occurred; callers may also fill Exception or Signal.
        /// </summary>
        private DaqDeviceError error;
        private Signal signal;
        private Exception exception;
        #endregion

        #region Public Properties
        /// <summary>
        /// Returns the device error which caused the communication issue
        /// </summary>
        public DaqDeviceError Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// If the device error was caused by a thrown exception, this property will contain
        /// an instance of the exception
        /// </summary>
        public Exception Exception
        {
            get { return exception; }
            set { exception = value; }
        }

        /// <summary>
        /// If the device error was caused by an issue in a specific device, will contain
        /// an reference to the issued device.
        /// </summary>
        public Signal Signal
        {
            get { return signal; }
            set { signal = value; }
        }

        #endregion

        #region Public Enums
        /// <summary>
        /// Isssue causing the communication error
        /// </summary>
        public enum DaqDeviceError
        {
            /// <summary>
            /// Device connection is broken / has disconnected
            /// </summary>
            ConnectionLost,
            /// <summary>
            /// Reported when an expected data packet did not arrive.
            /// </summary>
            PacketMissed
        };
        #endregion
    }

}
