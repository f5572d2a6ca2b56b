// Stand-in for the BioRadio's USB wireless receiver (the base station): a simulated receiver
// reachable over loopback TCP and paired with one simulated BioRadio, which it reaches over TCP in
// place of the radio link. It answers the receiver's own commands, and in active mode carries the
// pass-through commands addressed to it to the BioRadio and the BioRadio's bytes back unchanged.
// It is not part of the SDK.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// A simulated base station: SetMode [13] makes it idle, SetMode [8] active; GetGlobal [0x01]
    /// gives its two id bytes, GetGlobal [0x02] the paired device's type code. A pass-through
    /// command carries the destination id low byte first, then a device command without its sync
    /// byte. Replies carry no checksum; other commands are refused.
    /// </summary>
    public class SimulatedBaseStation : SimulatedDevice
    {
        #region Constants
        const byte SetMode = 0x20, PassThroughCommand = 0xD0;
        const byte IdAttribute = 0x01, ConnectedDeviceAttribute = 0x02;
        const byte IdleMode = 13, ActiveMode = 8;
        #endregion

        #region State
        readonly byte[] id;
        readonly byte pairedType;
        volatile byte mode = IdleMode;
        #endregion

        readonly TcpClient paired;
        readonly Stream pairedStream;

        /// <summary>
        /// An idle station paired with the BioRadio at host:port; it asks the BioRadio for its type
        /// code at once.
        /// </summary>
        public SimulatedBaseStation(string id, string pairedHost, int pairedPort)
        {
            this.id = Encoding.ASCII.GetBytes((id + "  ").Substring(0, 2));
            paired = new TcpClient(pairedHost, pairedPort) { NoDelay = true };
            pairedStream = paired.GetStream();
            Send(pairedStream, Frame(GetGlobal, new byte[] { 0x00 }));
            int header;
            byte[] reply;
            do
                reply = ReadFrame(pairedStream, out header);
            while (reply != null && (header & 0xF8) != (GetGlobal | 0x08));
            if (reply == null || reply.Length < 2)
                throw new IOException("The paired BioRadio gave no type code");
            pairedType = reply[1];
            new Thread(CarryFromPaired) { IsBackground = true, Name = "Simulated base station radio" }.Start();
        }

        public override void Dispose()
        {
            base.Dispose();
            paired.Close();
        }

        #region Commands
        /// <summary>
        /// Answers the station's own commands and forwards pass-through commands until the client
        /// leaves.
        /// </summary>
        protected override void Serve(Stream stream)
        {
            int header;
            byte[] data;
            while ((data = ReadFrame(stream, out header)) != null)
            {
                if ((header & 0x08) != 0)
                    continue;
                int command = header & 0xF0;
                byte parameter = data.Length > 0 ? data[0] : (byte)0xFF;
                if (command == SetMode && data.Length == 1)
                {
                    mode = parameter;
                    Send(stream, Frame(SetMode | 0x08, new byte[0]));
                }
                else if (command == GetGlobal && parameter == IdAttribute)
                    Send(stream, Frame(GetGlobal | 0x08, new byte[] { IdAttribute, id[0], id[1] }));
                else if (command == GetGlobal && parameter == ConnectedDeviceAttribute)
                    Send(stream, Frame(GetGlobal | 0x08, new byte[] { ConnectedDeviceAttribute, pairedType }));
                else if (command == PassThroughCommand && mode == ActiveMode && data.Length > 2 && data[0] == id[1] && data[1] == id[0])
                    Send(pairedStream, Concat(new byte[] { Sync }, Tail(data, 2)));
                else
                    Send(stream, Frame(NegativeAck | 0x08, new byte[0]));
            }
        }

        /// <summary>
        /// Carries what the BioRadio sends to the client while the station is active; drops it
        /// otherwise.
        /// </summary>
        void CarryFromPaired()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = pairedStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Stream current = client;
                    if (current == null || mode != ActiveMode)
                        continue;
                    try { Send(current, buffer.AsSpan(0, count).ToArray()); }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
        #endregion
    }
}
