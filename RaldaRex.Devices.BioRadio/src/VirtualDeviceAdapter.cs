using System;
using System.IO;
using RaldaRex.Devices.BioRadio.TransportLayer;
using RaldaRex.Devices.Common;

namespace RaldaRex.Devices.BioRadio
{
	/// <summary>
	/// Carries the size of a backward step in the packet sequence number so callers can read it
	/// from Diff and from the message.
	/// </summary>
	class PacketDecrementException : Exception
	{
		uint diff;
		public uint Diff
		{
			get { return diff; }
			set { diff = value; }
		}

		public PacketDecrementException(uint diff) : base()
		{
			this.diff = diff;
		}

		public override string Message
		{
			get
			{
				return string.Format("Packet decrement by {0}", diff);
			}
		}
	}
	/// <summary>
	/// A Virtual device adapter is in essence a class for debugging and playback of previously saved packets.
	/// </summary>
	public class VirtualDeviceAdapter : IDisposable
    {
		DaqDevice baseDevice;
        public IDaqDevice BaseDevice
        {
            get
            {
                return baseDevice;
            }
            set
            {
                baseDevice = (DaqDevice)value;
            }
        }
		RingBufferTransport bufferTransportLayer;
		Stream inputFile;

		public double Progress
		{
			get
			{
				// Percentage of the recorded stream consumed so far, 0 to 100; it needs a stream
				// that supports Length and Position.
				return (double)InputFile.Position / InputFile.Length * 100;
			}
		}

		/// <summary>
		/// DateTime.MinValue when the three-argument or file-name constructor is used.
		/// </summary>
		public DateTime RecordingStartTime { get; private set; }

		internal RingBufferTransport BufferTransportLayer
		{
			get
			{
				return bufferTransportLayer;
			}
			set
			{
				bufferTransportLayer = value;
			}
		}

		/// <summary>
		/// File containing communication between device and wireless receiver.
		/// Each "packet" starts with 0xFx byte (x = sequence mod 16).
		/// Abrupt end of second packet means storing stopped earlier than disconnect from wireless receiver.
		/// </summary>
		internal Stream InputFile
		{
			get
			{
				return inputFile;
			}
			set
			{
				inputFile = value;
			}
		}

		internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, Stream inputStream) : this(device, bufferTransport, inputStream, DateTime.MinValue)
		{
		}

		/// <summary>
		/// Specify previously recorded packet file and DAQ device configuration to play back data.
		/// </summary>
		/// <param name="inputStream">Opened file with recorded packets.</param>
		internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, Stream inputStream, DateTime recordingStartTime)
        {
			RecordingStartTime = recordingStartTime;

            InputFile = inputStream;
            BaseDevice = device;
            BufferTransportLayer = bufferTransport;
			
			// Move to the beginning of the first packet that has an id.
			int firstByte;
			// Skip any leading bytes until the first 0xF0, the start of a packet with sequence 0;
			// a stream without one is read to its end.
			do
            {
				firstByte = InputFile.ReadByte();
            } while (firstByte != 0xF0 && firstByte != -1);
			if (firstByte == 0xF0)
			{
				// Step back one byte so the 0xF0 header is fed with its packet instead of being
				// swallowed by the scan.
				InputFile.Position--;
			}
            // Start the base device's device support timer and then feed RingBufferStream with some data.
            BaseDevice.Connect();
            // The device must be connected and acquiring before the first chunk, since
            // FeedNextChunk makes it process the data at once.
            BaseDevice.StartAcquisition();
			// Prime the ring buffer with a small first chunk of 1024 bytes; later calls default to
			// DefaultChunkSize.
			FeedNextChunk(1024);
		}

        /// <summary>
        /// Specify previously recorded file name and DAQ device configuration to play back data.
        /// </summary>
        /// <param name="fileName">Name of file with recorded packets.</param>
        internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, string fileName):
            this(device, bufferTransport, File.OpenRead(fileName))
        {
		}

		public const int DefaultChunkSize = 32767;
		
        public void FeedNextChunk()
        {
            FeedNextChunk(DefaultChunkSize);
        }

        /// <summary>
        /// Copies up to chunkSize bytes from the recording into the ring buffer, then lets the
        /// device connection parse whatever is buffered. At end of file nothing is written but
        /// ProcessData still runs.
        /// </summary>
        public void FeedNextChunk(int chunkSize)
        {
			byte[] buffer = new byte[chunkSize];
            // The transport's base stream is expected to be a RingBufferStream, as
            // RingBufferTransport provides.
            RingBufferStream bufferAsRingBuffer = BufferTransportLayer.BaseStream as RingBufferStream;
            int numBytesFed = InputFile.Read(buffer, 0, chunkSize);
			if (numBytesFed > 0)
			{
				bufferAsRingBuffer.Write(buffer, numBytesFed);
			}
			baseDevice.Connection.ProcessData();
		}

        public bool EndOfFileReached
        {
            get
            {
                // True once every byte of the recording has been read; requires a seekable stream.
                return (InputFile.Length - InputFile.Position == 0);
            }
        }

        public void Dispose()
        {
            if (InputFile != null)
            {
                InputFile.Close();
                InputFile.Dispose();
            }

            // Acquisition is stopped before disconnecting, the reverse of the order used at
            // construction.
            if (BaseDevice != null)
            {
                BaseDevice.StopAcquisition();
                BaseDevice.Disconnect();
                BaseDevice.Dispose();
            }
        }
    }
}
