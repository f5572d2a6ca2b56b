/*
 * Stands in as an IDeviceTransport with no connection behind it: it reports closed with no bytes
 * waiting, its open, close and dispose calls do nothing, and asking for its stream throws
 * NotImplementedException.
 */
using System;
using System.IO;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Used for worker threads that require a stream, but don't actually need one.
    /// </summary>
    class NullTransport : IDeviceTransport
    {
        public Stream BaseStream
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public long AvailableBytes
        {
            get
            {
                return 0;
            }
        }

        public bool IsOpen
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Opening changes no state, so IsOpen still reads false after this returns.
        /// </summary>
        public void OpenConnection()
        {
            return;
        }

        public void CloseConnection()
        {
            return;
        }

        void IDisposable.Dispose()
        {
            return;
        }
    }
}
