/*
 * Replays a recorded byte stream into a device as if it came from hardware. The constructor skips
 * to the first sync byte, connects the device and starts acquisition. Each FeedNextChunk call then
 * copies bytes from the input stream into the ring buffer transport and has the device's
 * connection process them. Callers keep feeding until EndOfFileReached, watching Progress along
 * the way. Dispose closes the stream and stops, disconnects and disposes the device.
 */
using System;
using System.IO;
using RaldaRex.Devices.Common.TransportLayer;
namespace RaldaRex.Devices.Common
{
    public class VirtualDeviceAdapter : IDisposable
    {
        public const int DefaultChunkSize = 32767;
        private DaqDevice baseDevice;
        private RingBufferTransport bufferTransportLayer;
        private Stream inputFile;
        public IDaqDevice BaseDevice
        {
            get { return baseDevice; }
            set { baseDevice = (DaqDevice)value; }
        }
        public double Progress
        {
            // Percentage of the input read so far: position 512 of 2048 gives 25, and an empty
            // input gives NaN.
            get { return (double)InputFile.Position / InputFile.Length * 100; }
        }
        public DateTime RecordingStartTime { get; private set; }
        internal RingBufferTransport BufferTransportLayer
        {
            get { return bufferTransportLayer; }
            set { bufferTransportLayer = value; }
        }
        internal Stream InputFile
        {
            get { return inputFile; }
            set { inputFile = value; }
        }
        /// <summary>
        /// Without an explicit start time, RecordingStartTime stays DateTime.MinValue.
        /// </summary>
        internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, Stream inputStream) : this (device, bufferTransport, inputStream, DateTime.MinValue){ }
        internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, Stream inputStream, DateTime recordingStartTime)
        {
            RecordingStartTime = recordingStartTime;
            InputFile = inputStream;
            BaseDevice = device;
            BufferTransportLayer = bufferTransport;
            int value;
            // Skips any header up to the first sync byte, then steps back so that byte is the first
            // one fed to the device.
            do { value = InputFile.ReadByte(); } while (value != HardwareLinkHandler.PacketSyncByte && value != -1);
            if (value != -1)
                InputFile.Position -= 1L;
            // The device is connected and acquiring before the first, smaller 1024-byte chunk is
            // fed in.
            BaseDevice.Connect();
            BaseDevice.StartAcquisition();
            FeedNextChunk(1024);
        }
        internal VirtualDeviceAdapter(IDaqDevice device, RingBufferTransport bufferTransport, string fileName)
            : this(device, bufferTransport, File.OpenRead(fileName))
        {
        }
        public void FeedNextChunk()
        {
            FeedNextChunk(DefaultChunkSize);
        }
        /// <summary>
        /// A short read near the end writes only the bytes actually read, and at end of input
        /// nothing is written, but ProcessData still runs either way.
        /// </summary>
        public void FeedNextChunk(int chunkSize)
        {
            byte[] buffer = new byte[chunkSize];
            // The BaseStream of a RingBufferTransport is its ring buffer, so this cast recovers
            // the ring buffer's count-based Write.
            RingBufferStream bufferStream = BufferTransportLayer.BaseStream as RingBufferStream;
            int actualLength = InputFile.Read(buffer, 0, chunkSize);
            if (actualLength > 0)
                bufferStream.Write(buffer, actualLength);
            baseDevice.Connection.ProcessData();
        }
        public bool EndOfFileReached
        {
            get
            {
                return InputFile.Length - InputFile.Position == 0;
            }
        }
        public void Dispose()
        {
            // The adapter owns the input stream, including one opened from a file name, and closes
            // it here.
            if (InputFile != null)
            {
                InputFile.Close();
                InputFile.Dispose();
            }
            if (BaseDevice != null)
            {
                BaseDevice.StopAcquisition();
                BaseDevice.Disconnect();
                BaseDevice.Dispose();
            }
        }
    }
}
