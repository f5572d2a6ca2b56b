using System;
using System.IO;
using Android.Bluetooth;
using Android.Runtime;
using Java.Util;
using RaldaRex.Devices.Common.TransportLayer;

namespace CommonDeviceAPI.Android
{
    /// <summary>
    /// An RFCOMM socket to a Bluetooth device, opened on OpenConnection; reads come from the
    /// socket's input stream and writes go to its output stream.
    /// </summary>
    internal class BluetoothSocketTransport : Stream, IDeviceTransport
    {
        /// <summary>
        /// The serial port profile.
        /// </summary>
        private static readonly UUID SerialPortService = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        private string address;
        private BluetoothSocket socket;

        internal BluetoothSocketTransport(string address)
        {
            this.address = address;
        }

        public Stream BaseStream
        {
            get { return this; }
        }

        /// <summary>
        /// Bytes that can be read without blocking; none while closed.
        /// </summary>
        public long AvailableBytes
        {
            get { return IsOpen ? ((InputStreamInvoker)socket.InputStream).BaseInputStream.Available() : 0; }
        }

        public bool IsOpen
        {
            get { return socket != null && socket.IsConnected; }
        }

        public void OpenConnection()
        {
            BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter;
            // Discovery slows a connection down, so it is stopped first.
            adapter.CancelDiscovery();
            BluetoothSocket newSocket = adapter.GetRemoteDevice(address).CreateRfcommSocketToServiceRecord(SerialPortService);
            newSocket.Connect();
            socket = newSocket;
        }

        /// <summary>
        /// Closes the socket; closing a closed transport does nothing.
        /// </summary>
        public void CloseConnection()
        {
            if (socket != null)
            {
                socket.Close();
                socket = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            CloseConnection();
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return socket.InputStream.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            socket.OutputStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            socket.OutputStream.Flush();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException("This stream does not support seeking"); } }
        public override long Position
        {
            get { throw new NotSupportedException("This stream does not support seeking"); }
            set { throw new NotSupportedException("This stream does not support seeking"); }
        }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException("This stream does not support seeking"); }
        public override void SetLength(long value) { throw new NotSupportedException("This stream does not support seeking"); }
    }
}
