// Stand-in for the BioRadio hardware: a simulated device reachable over loopback TCP. It parses the
// link framing and answers the commands of the protocol described at the top of BioRadioDevice, from
// the state a device keeps (configuration, clock, lock, battery), and streams data packets made from
// its configuration while acquiring. It is not part of the SDK.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// A simulated BioRadio listening on 127.0.0.1; it serves one client at a time and the next after
    /// it leaves.
    /// </summary>
    public class SimulatedBioRadio : SimulatedDevice
    {
        #region Constants
        const byte PacketLength = 0x70, SetParam = 0x40, GetParam = 0x50, SetState = 0x60, ReceiveData = 0xB0;
        const int Slots = 14, SlowRate = 250, StreamPeriodMs = 20;
        #endregion

        #region State
        readonly object stateLock = new object();
        readonly byte[] id;
        byte[] settings;
        readonly byte[][] slots = new byte[Slots][];
        DateTime clockBase = new DateTime(2000, 1, 1);
        readonly Stopwatch clockWatch = Stopwatch.StartNew();
        bool locked = true;
        double batteryMillivolts = 3950;
        bool acquiring;
        #endregion

        /// <summary>
        /// A fresh device: every channel disabled, 250 samples per second, the clock at 2000-01-01.
        /// </summary>
        public SimulatedBioRadio(string id)
        {
            this.id = Encoding.ASCII.GetBytes((id + "    ").Substring(0, 4));
            settings = new byte[] { 0, 0, 0, 250, 0 };
            for (int slot = 0; slot < Slots; slot++)
            {
                byte type = (byte)(slot < 8 ? 0 : slot == 8 ? 1 : slot == 9 ? 2 : 3);
                slots[slot] = type == 0 ? new byte[] { 0, (byte)(slot + 1), 0, 0, 0, 0, 0, 1, 0, 16 } : new byte[] { type, (byte)(slot + 1), 0, 0, 0, 0 };
            }
        }

        protected override void ClientLeft()
        {
            lock (stateLock) acquiring = false;
        }

        #region Commands
        /// <summary>
        /// Answers each command until the client leaves.
        /// </summary>
        protected override void Serve(Stream stream)
        {
            int header;
            byte[] data;
            while ((data = ReadFrame(stream, out header)) != null)
                if ((header & 0x08) == 0)
                    Answer(stream, (byte)(header & 0xF0), data);
        }

        void Answer(Stream stream, byte command, byte[] data)
        {
            byte[] reply = null;
            bool known = true;
            bool startStream = false;
            lock (stateLock)
            {
                byte parameter = data.Length > 0 ? data[0] : (byte)0xFF;
                if (command == GetGlobal && parameter == 0x00)
                    reply = new byte[] { 0x00, 12, 1, 5, 2, 1 };
                else if (command == GetGlobal && parameter == 0x01)
                    reply = new byte[] { 0x01, id[0], id[1], id[2], id[3] };
                else if (command == SetParam && parameter == 0x03 && data.Length == 8)
                {
                    clockBase = new DateTime((data[1] << 8) | data[2], data[3], data[4], data[5], data[6], data[7]);
                    clockWatch.Restart();
                }
                else if (command == GetParam && parameter == 0x03)
                {
                    DateTime now = clockBase + clockWatch.Elapsed;
                    reply = new byte[] { 0x03, (byte)(now.Year >> 8), (byte)now.Year, (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second };
                }
                else if (command == SetParam && parameter == 0x0E && Encoding.ASCII.GetString(data, 1, data.Length - 1) == "CMDI")
                    locked = false;
                else if (command == SetParam && parameter == 0x0F)
                    locked = true;
                else if (command == SetParam && parameter == 0x10 && data.Length > 5)
                    settings = Tail(data, 1);
                else if (command == GetParam && parameter == 0x10)
                    reply = Concat(new byte[] { 0x10 }, settings);
                else if (command == SetParam && parameter == 0x11 && data.Length > 7 && data[1] < Slots)
                    slots[data[1]] = Tail(data, 2);
                else if (command == GetParam && parameter == 0x11 && data.Length == 2 && data[1] < Slots)
                    reply = Concat(new byte[] { 0x11, data[1] }, slots[data[1]]);
                else if (command == GetParam && parameter == 0x20)
                    reply = Status(data);
                else if (command == SetState && parameter == 0x01 && !locked)
                    startStream = !acquiring;
                else if (command == SetState && parameter == 0x00)
                    acquiring = false;
                else
                    known = false;
            }
            if (!known)
                Send(stream, Frame(NegativeAck | 0x08, new byte[0]));
            else
                Send(stream, Frame((byte)(command | 0x08), reply ?? new byte[0]));
            if (startStream)
            {
                lock (stateLock) acquiring = true;
                new Thread(() => StreamData(stream)) { IsBackground = true, Name = "Simulated BioRadio stream" }.Start();
            }
        }

        /// <summary>
        /// Battery voltage (mV), current (mA) and charge state (%); other status codes read 0.
        /// </summary>
        byte[] Status(byte[] codes)
        {
            List<byte> reply = new List<byte> { 0x20 };
            foreach (byte code in Tail(codes, 1))
            {
                uint value = code == 2 ? (uint)batteryMillivolts : code == 3 ? (uint)(acquiring ? 120 : 35) : code == 4 ? (uint)Math.Round((batteryMillivolts - 3300) / 9) : 0;
                reply.Add(code);
                reply.AddRange(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
            }
            return reply.ToArray();
        }
        #endregion

        #region Streaming
        /// <summary>
        /// Sends a data packet every 20 ms with the samples that have come due, until acquisition
        /// stops or the client leaves.
        /// </summary>
        void StreamData(Stream stream)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long fastSent = 0, slowSent = 0;
            int sequence = 0;
            try
            {
                while (true)
                {
                    Thread.Sleep(StreamPeriodMs);
                    byte[] payload;
                    lock (stateLock)
                    {
                        if (!acquiring) return;
                        double seconds = watch.Elapsed.TotalSeconds;
                        int rate = (settings[2] << 8) | settings[3];
                        int fast = (int)Math.Min(255, (long)(seconds * rate) - fastSent);
                        int slow = (int)Math.Min(255, (long)(seconds * SlowRate) - slowSent);
                        payload = DataPayload(sequence++, fast, slow, fastSent, slowSent, rate);
                        fastSent += fast;
                        slowSent += slow;
                        batteryMillivolts -= 0.02;
                    }
                    SendData(stream, payload);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        byte[] DataPayload(int sequence, int fast, int slow, long fastStart, long slowStart, int rate)
        {
            List<byte> data = new List<byte> { (byte)(sequence >> 8), (byte)sequence, (byte)fast, (byte)slow };
            for (long n = fastStart; n < fastStart + fast; n++)
            {
                double t = (double)n / rate;
                for (int slot = 0; slot < 8; slot++)
                    if (Enabled(slot))
                    {
                        int bits = slots[slot][KindOffset(slot) + 3];
                        int value = (int)Math.Round(((1 << (bits - 1)) - 1) * 0.5 * Math.Sin(2 * Math.PI * (5 + slot) * t));
                        data.Add((byte)(value >> 8));
                        data.Add((byte)value);
                    }
                if (Enabled(8))
                    data.Add((byte)(t % 2 < 0.5 ? 1 : 0));
            }
            for (long n = slowStart; n < slowStart + slow; n++)
            {
                double t = (double)n / SlowRate;
                if (Enabled(9))
                    for (int axis = 0; axis < 6; axis++)
                        AddUInt16(data, (int)Math.Round(8000 * Math.Sin(2 * Math.PI * (1 + axis) * t)));
                for (int slot = 10; slot < Slots; slot++)
                    if (Enabled(slot))
                        AddUInt16(data, (int)Math.Round(32767.5 + 20000 * Math.Sin(2 * Math.PI * (slot - 8) * t)));
            }
            return data.ToArray();
        }

        bool Enabled(int slot)
        {
            return (slots[slot][2] & 1) != 0;
        }

        int KindOffset(int slot)
        {
            return 6 + slots[slot][5];
        }

        static void AddUInt16(List<byte> data, int value)
        {
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }

        /// <summary>
        /// A data packet with its checksum: with a length byte when data and checksum fit in 255
        /// bytes, else with header length 7 after a PacketLength packet.
        /// </summary>
        void SendData(Stream stream, byte[] payload)
        {
            int length = payload.Length + 2;
            if (length <= 255)
            {
                Send(stream, WithChecksum(Concat(new byte[] { Sync, ReceiveData | 6, (byte)length }, payload)));
                return;
            }
            byte[] lengthPacket = WithChecksum(new byte[] { Sync, PacketLength, (byte)(length >> 8), (byte)length });
            Send(stream, Concat(lengthPacket, WithChecksum(Concat(new byte[] { Sync, ReceiveData | 7 }, payload))));
        }
        #endregion

        #region Framing
        static byte[] WithChecksum(byte[] frame)
        {
            int sum = 0;
            foreach (byte b in frame) sum += b;
            return Concat(frame, new byte[] { (byte)(sum >> 8), (byte)sum });
        }
        #endregion
    }
}
