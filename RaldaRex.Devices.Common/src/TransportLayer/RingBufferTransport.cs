using System;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Marks a transport channel that just buffers its input
    /// </summary>
    class RingBufferTransport : IDeviceTransport, IDisposable
    {
        RingBufferStream ringBuffer;
        /// <summary>
        /// Gets or sets the ring buffer stream
        /// </summary>
        public RingBufferStream RingBuffer
        {
            get { return ringBuffer; }
            set { ringBuffer = value; }
        }
        /// <summary>
        /// Constructs an new ring buffer
        /// </summary>
        internal RingBufferTransport() 
        {
            ringBuffer = new RingBufferStream();
        }
        /// <summary>
        /// Constructs an new ring buffer
        /// </summary>
        /// <param name="bufferSize">Size of the buffer in number of bytes</param>
        internal RingBufferTransport(int bufferSize) 
        {
            // Without a size argument the ring buffer stream picks its own default capacity.
            ringBuffer = new RingBufferStream(bufferSize);
        }
        /// <summary>
        /// Gets the underlaying data stream
        /// </summary>
        public System.IO.Stream BaseStream
        {
            get { return RingBuffer; }
        }
        /// <summary>
        /// Gets the amount of available data in bytes
        /// </summary>
        public long AvailableBytes
        {
            // Reports the bytes currently held in the buffer rather than its capacity.
            get { return RingBuffer.ActualLength; }
        }
        /// <summary>
        /// Gets a value indicating whether comm port is open
        /// </summary>
        public bool IsOpen
        {
            // Always reports open, because an in-memory buffer has no connection to establish.
            get { return true; }
        }
        /// <summary>
        /// Opens the comm port for read/write operation
        /// </summary>
        public void OpenConnection()
        {
        }
        /// <summary>
        /// Closes the open port connection
        /// </summary>
        public void CloseConnection()
        {
            // Closing the buffer ends the channel; OpenConnection does nothing, so the channel
            // cannot be reopened afterwards.
            RingBuffer.Close();
        }
        /// <summary>
        /// Releases the ring buffer resources
        /// </summary>
        public void Dispose()
        {
            ringBuffer.Dispose();
        }

    }
}
