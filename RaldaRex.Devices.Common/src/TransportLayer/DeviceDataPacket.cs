/*
 * Holds one packet for the device transport layer: a DeviceCommand code, a byte payload and a flag
 * that marks it as a response. A packet is built directly, deep-copied with the copy constructor,
 * or made from a request through CreateResponsePacket, which keeps the request's command and gives
 * it a zero-filled payload.
 */
using System;

namespace RaldaRex.Devices.Common.TransportLayer
{
    public class DeviceDataPacket
    {
        public int Length
        {
            // Reports 0 for a null payload, since the Data setter and the copy constructor can
            // both leave Data null.
            get { return Data == null ? 0 : Data.Length; }
        }

        private byte[] data = new byte[0];

        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// The codes rise in steps of 0x10 from 0x20 to 0xF0, and NegativeAck is 0, which is also
        /// the value an unset Command holds.
        /// </summary>
        public enum DeviceCommand:int
        {
            NegativeAck = 0x00,
            SetMode = 0x20,
            GetMode = 0x30,
            SetParam = 0x40,
            GetParam = 0X50,
            SetState = 0x60,
            PacketLength = 0x70,
            WriteEEProm = 0x80,
            ReadEEProm = 0x90,
            TransmitData = 0xA0,
            ReceiveData = 0xB0,
            MiscData = 0xC0,
            PassThroughCommand = 0XD0,
            GetLocal = 0xE0,
            GetGlobal = 0XF0
        }

        /// <summary>
        /// The first data byte of a GetGlobal query: which attribute is asked for.
        /// </summary>
        public enum GlobalAttribute : byte
        {
            Id = 0x01,
            ConnectedDevice = 0x02
        }
        
        private DeviceCommand command = new DeviceCommand();

        public DeviceCommand Command
        {
            get { return command; }
            set { command = value; }
        }

        private bool isResponsePacket = false;

        public bool IsResponsePacket
        {
            get { return isResponsePacket; }
            set { isResponsePacket = value; }
        }

        /// <summary>
        /// One shared instance with a public, writable Data array, so a change to its payload is
        /// seen by every user of Nack.
        /// </summary>
        public static DeviceDataPacket Nack = new DeviceDataPacket((DeviceCommand.NegativeAck), new byte[] { 0x00 }, true);

        public DeviceDataPacket(DeviceCommand command, byte[] data)
            : this(command, data, false)
        {
        }

        public DeviceDataPacket(DeviceCommand command, byte[] data, bool isResponse)
        {
            this.Data = data;
            this.Command = command;
            this.IsResponsePacket = isResponse;
        }

        public DeviceDataPacket(DeviceDataPacket otherPacket)
        {
            this.IsResponsePacket = otherPacket.IsResponsePacket;
            // Allocates a fresh array and block-copies the payload into it, so the copy shares no
            // bytes with otherPacket; a null source payload gives a null copy.
            this.Data = new byte[otherPacket.Length];
            if (otherPacket.Data == null)
                this.Data = null;
            else
                System.Buffer.BlockCopy(otherPacket.Data, 0, this.Data, 0, otherPacket.Length);
            this.Command = otherPacket.Command;
        }


        public DeviceDataPacket()
        {
        }

        public static DeviceDataPacket CreateResponsePacket(DeviceDataPacket packet, int responseLength)
        {
            // Only the command carries over from the request; the payload is responseLength zero
            // bytes, so 4 gives {0,0,0,0}, and a negative length makes the allocation throw.
            return new DeviceDataPacket() { Command = packet.Command, IsResponsePacket = true, Data = new byte[responseLength] };
        }
    }
}
