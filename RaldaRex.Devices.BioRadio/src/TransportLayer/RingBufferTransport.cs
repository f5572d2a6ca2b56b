/*
 * Presents an in-memory RingBufferStream as a device transport, so data written into the ring can
 * be read as though it came from a connection. The transport always reports itself open, opening
 * does nothing, and closing or disposing acts on the current ring buffer.
 */
using System;
using System.IO;
using RaldaRex.Devices.Common;
using RaldaRex.Devices.Common.TransportLayer;

namespace RaldaRex.Devices.BioRadio.TransportLayer
{
	class RingBufferTransport : IDeviceTransport, IDisposable
    {
		private RingBufferStream ringBuffer;
		public RingBufferStream RingBuffer
		{
			get
			{
				return ringBuffer;
			}
			// Assigning a new stream does not dispose the one it replaces.
			set
			{
				ringBuffer = value;
			}
		}

		internal RingBufferTransport()
		{
			ringBuffer = new RingBufferStream();
		}

		internal RingBufferTransport(int bufferSize)
		{
			ringBuffer = new RingBufferStream(bufferSize);
		}

		public Stream BaseStream
        {
            get { return RingBuffer; }
        }

        public long AvailableBytes
        {
            // The available bytes are the ring's ActualLength, meaning the data written but not
            // yet read, not its capacity.
            get { return RingBuffer.ActualLength; }
        }

        public bool IsOpen
        {
            // There is no real link, so the transport stays open even after CloseConnection.
            get { return true; }
        }

        public void OpenConnection()
        {
        }

        public void CloseConnection()
        {
            RingBuffer.Close();
        }

		public void Dispose()
		{
			ringBuffer.Dispose();
		}
    }
}
