using System.IO;
using System.Net.Sockets;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Transport class for communication over the Internet. Uses System.Net.TcpClient.
    /// </summary>
    internal class TcpTransport : IDeviceTransport
    {
        private string _hostname;
        private int _port;
        private TcpClient _client;

        /// <summary>
        /// Initializes a new instance of a closed TcpTransport.
        /// </summary>
        /// <param name="hostname">The hostname (e.g. www.google.com).</param>
        /// <param name="port">The TCP port.</param>
        public TcpTransport(string hostname, int port)
        {
            _hostname = hostname;
            _port = port;
            // The client is made now but connects only in OpenConnection; once closed it cannot be
            // reused.
            _client = new TcpClient();
        }

        /// <summary>
        /// Initializes a new instance of a TcpTransport, for an already open tcp connection.
        /// </summary>
        /// <param name="client">The already open client.</param>
        public TcpTransport(TcpClient client)
        {
            // Host and port stay unset, so OpenConnection cannot reconnect this instance.
            _client = client;
        }

        /// <summary>
        /// Gets the base stream of the TcpClient.
        /// </summary>
        public Stream BaseStream
        {
            get
            {
                // Throws if the client is not connected.
                return _client.GetStream();
            }
        }

        /// <summary>
        /// Gets the number of bytes available in the TcpClient's read buffer.
        /// </summary>
        public long AvailableBytes
        {
            get
            {
                return _client.Available;
            }
        }

        /// <summary>
        /// Gets whether the TcpClient is connected or not.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // Connected reflects the last socket operation, so a dropped peer may still read
                // as open until the next read or write.
                return _client.Connected;
            }
        }

        /// <summary>
        /// Opens a TCP connection.
        /// </summary>
        public void OpenConnection()
        {
            _client.Connect(_hostname, _port);
        }

        /// <summary>
        /// Closes a TCP connection.
        /// </summary>
        public void CloseConnection()
        {
            // Closing disposes the client, so OpenConnection cannot be called again afterwards.
            _client.Close();
        }

        /// <summary>
        /// Disposes of unmanaged resources by closing the TcpClient.
        /// </summary>
        public void Dispose()
        {
            _client.Close();
        }
    }
}
