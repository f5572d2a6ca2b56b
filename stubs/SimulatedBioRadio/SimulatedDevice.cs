// Stand-in support: what the simulated BioRadio and the simulated base station share, a loopback
// TCP listener that serves one client at a time and the link framing. It is not part of the SDK.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// A simulated device listening on 127.0.0.1; it serves one client at a time and the next after
    /// it leaves.
    /// </summary>
    public abstract class SimulatedDevice : IDisposable
    {
        #region Constants
        protected const byte Sync = 0xF0;
        protected const byte NegativeAck = 0x00, GetGlobal = 0xF0;
        #endregion

        TcpListener listener;
        Thread acceptThread;
        /// <summary>
        /// The client being served, or null.
        /// </summary>
        protected Stream client;
        readonly object writeLock = new object();

        /// <summary>
        /// Starts listening; port 0 takes a free one. Returns the port.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            acceptThread = new Thread(AcceptClients) { IsBackground = true, Name = GetType().Name };
            acceptThread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public virtual void Dispose()
        {
            listener.Stop();
            Stream current = client;
            if (current != null)
                current.Dispose();
        }

        void AcceptClients()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                tcp.NoDelay = true;
                using (tcp)
                using (client = tcp.GetStream())
                {
                    try { Serve(client); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
                client = null;
                ClientLeft();
            }
        }

        /// <summary>
        /// Reads commands from the client until it leaves.
        /// </summary>
        protected abstract void Serve(Stream stream);

        /// <summary>
        /// Called after a client has left.
        /// </summary>
        protected virtual void ClientLeft()
        {
        }

        #region Framing
        /// <summary>
        /// Reads the next frame: sync, header (command, response bit 3, length bits 0 to 2, 6
        /// meaning a length byte follows), data. Returns its data, or null when the stream ends
        /// before a sync byte.
        /// </summary>
        internal static byte[] ReadFrame(Stream stream, out int header)
        {
            header = 0;
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != Sync) { }
            if (b < 0) return null;
            header = ReadByteOrThrow(stream);
            int length = header & 0x07;
            if (length == 6) length = ReadByteOrThrow(stream);
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++) data[i] = (byte)ReadByteOrThrow(stream);
            return data;
        }

        static int ReadByteOrThrow(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0) throw new IOException("Client left");
            return b;
        }

        protected static byte[] Frame(int header, byte[] data)
        {
            if (data.Length < 6)
                return Concat(new byte[] { Sync, (byte)(header | data.Length) }, data);
            return Concat(new byte[] { Sync, (byte)(header | 6), (byte)data.Length }, data);
        }

        protected void Send(Stream stream, byte[] bytes)
        {
            lock (writeLock)
                stream.Write(bytes, 0, bytes.Length);
        }

        protected static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] result = new byte[a.Length + b.Length];
            a.CopyTo(result, 0);
            b.CopyTo(result, a.Length);
            return result;
        }

        protected static byte[] Tail(byte[] data, int start)
        {
            byte[] result = new byte[data.Length - start];
            Array.Copy(data, start, result, 0, result.Length);
            return result;
        }
        #endregion
    }
}
