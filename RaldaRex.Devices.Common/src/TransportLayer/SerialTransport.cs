using System;
using System.IO.Ports;
using System.IO;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Represents the siplest transport channel using a simple data channel
    /// </summary>
    class SerialTransport : IDeviceTransport, IDisposable
    {
        SerialPort port;
        /// <summary>
        /// Gets or sets the serial port connection
        /// </summary>
        public SerialPort Port
        {
            get { return port; }
            set { port = value; }
        }
        internal SerialTransport(string portName)
        {
            try
            {
                // Tries 460800 baud first and falls back to the SerialPort default rate if that
                // constructor throws an IOException.
                Port = new SerialPort(portName, 460800);
            }
            catch (System.IO.IOException)
            {
                Port = new SerialPort(portName);
            }
        }
        /// <summary>
        /// Gets the connection state of the port
        /// </summary>
        public bool IsOpen
        {
            get { return Port.IsOpen; }
        }
        /// <summary>
        /// Gets the underlaying writable data stream
        /// </summary>
        public System.IO.Stream BaseStream
        {
            // A closed port hands out Stream.Null so callers can read and write without checking
            // the connection state.
            get { return port.IsOpen ? port.BaseStream : System.IO.Stream.Null; }
        }
        /// <summary>
        /// Opens the comm port for read/write operation
        /// </summary>
        public void OpenConnection()
        {
            if(!Port.IsOpen)
                Port.Open();
        }
        /// <summary>
        /// Closes the open port connection
        /// </summary>
        public void CloseConnection()
        {
            if(Port.IsOpen)
            {
                // HACK: To avoid IOException thrown when stream is closed
                GC.SuppressFinalize(Port.BaseStream);
                Port.Close();
                // Get GC back into the game
                try
                {
                    // Reading BaseStream after Close can throw, so any exception is ignored here.
                    GC.ReRegisterForFinalize(Port.BaseStream);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Gets the availible bytes in the buffer, returns -1 if no connection to device
        /// </summary>
        public long AvailableBytes
        {
            // -1 separates no connection from an open port with zero bytes waiting.
            get { return Port.IsOpen ? port.BytesToRead : -1; }
        }
        /// <summary>
        /// Releases the resources held by the serial channel
        /// </summary>
        public void Dispose()
        {
            // Dispose only closes the port; it does not dispose the SerialPort object.
            CloseConnection();
        }
    }
}
