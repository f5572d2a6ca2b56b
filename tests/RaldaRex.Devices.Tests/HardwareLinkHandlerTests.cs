/*
 * Tests the hardware link handler's framing, command-response matching, checksum checking,
 * length-prefixed packets, retries and raw recording against TestTransport, which stores each
 * flushed frame and hands back bytes queued by Feed or returned by its Respond callback. Some
 * tests run the handler inside a using block and wait for its replies, while others feed bytes and
 * call ProcessData themselves. WithChecksum builds frames with the link's trailing checksum, so
 * fed data can be made to pass or fail that check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RaldaRex.Devices.Common.TransportLayer;
using Xunit;

namespace RaldaRex.Devices.Tests
{
    public class HardwareLinkHandlerTests
    {
        /// <summary>
        /// A frame with the link's checksum: the 16-bit sum of every byte, high byte first.
        /// </summary>
        internal static byte[] WithChecksum(params byte[] frame)
        {
            // For F0 B5 0A 14 1E the sum is 481, or 0x01E1, so the frame gains 0x01 then 0xE1; the
            // byte casts drop any bits above 16.
            int sum = frame.Sum(b => (int)b);
            return frame.Concat(new[] { (byte)(sum >> 8), (byte)sum }).ToArray();
        }

        [Fact]
        public void CommandIsFramedWithShortOrLongLength()
        {
            var transport = new TestTransport();
            using (var link = new HardwareLinkHandler(transport))
            {
                link.SendCommand(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, new byte[] { 0x0F }), 0);
                link.SendCommand(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, new byte[] { 1, 2, 3, 4, 5, 6, 7 }), 0);
            }

            // The one-byte payload follows the two leading bytes directly, with no length byte.
            Assert.Equal(new byte[] { 0xF0, 0x41, 0x0F }, transport.Written[0]);
            // The seven-byte payload is preceded by a length byte of 7 after the two leading
            // bytes.
            Assert.Equal(new byte[] { 0xF0, 0x46, 7, 1, 2, 3, 4, 5, 6, 7 }, transport.Written[1]);
        }

        [Fact]
        public void ResponseWakesSendCommandAndComesBackAsACopy()
        {
            var transport = new TestTransport();
            byte next = 1;
            // The reply comes while the command is still being written, so a listener that is
            // already running parses it before SendCommand waits.
            transport.Respond = frame =>
            {
                // Each reply carries data 0, next, next+1 after its two leading bytes, and next
                // advances, so the first call sees 0 1 2 and the second sees 0 2 3.
                transport.Feed(0xF0, 0xFB, 0x00, next, (byte)(next++ + 1));
                Thread.Sleep(50);
                // Null tells Flush to feed nothing more, since the reply was already fed above.
                return null;
            };
            using (var link = new HardwareLinkHandler(transport))
            {
                var query = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.GetGlobal, new byte[] { 0 });
                DeviceDataPacket first = link.SendCommand(query, 5, 1000);
                DeviceDataPacket second = link.SendCommand(query, 5, 1000);

                Assert.True(first.IsResponsePacket);
                Assert.Equal(DeviceDataPacket.DeviceCommand.GetGlobal, first.Command);
                Assert.Equal(new byte[] { 0, 1, 2 }, first.Data);
                // Differing data shows the first result was not overwritten by the second reply.
                Assert.Equal(new byte[] { 0, 2, 3 }, second.Data);
            }
        }

        [Fact]
        public void DataPacketIsCheckedByItsChecksum()
        {
            var transport = new TestTransport();
            var link = new HardwareLinkHandler(transport);
            var received = new List<DeviceDataPacket>();
            var bad = new List<string>();
            link.DataMessageReceived += p => received.Add(new DeviceDataPacket(p));
            link.BadPacketReceived += (s, state) => bad.Add(state);

            transport.Feed(WithChecksum(0xF0, 0xB5, 10, 20, 30));
            byte[] corrupt = WithChecksum(0xF0, 0xB5, 10, 20, 30);
            // Flipping byte 3, the 20, changes the sum, so this frame fails its checksum while the
            // one before it passes.
            corrupt[3] ^= 0xFF;
            transport.Feed(corrupt);
            // One ProcessData call parses both queued frames.
            link.ProcessData();

            Assert.Single(received);
            Assert.Equal(DeviceDataPacket.DeviceCommand.ReceiveData, received[0].Command);
            Assert.Equal(new byte[] { 10, 20, 30 }, received[0].Data);
            // The corrupt frame raises BadPacketReceived once and never reaches
            // DataMessageReceived.
            Assert.Single(bad);
        }

        [Fact]
        public void PacketLengthSetsTheLengthOfFollowingPackets()
        {
            var wire = new TestTransport();
            var sender = new HardwareLinkHandler(wire);
            // Both handlers share one transport: the sender's frames land in Written and are fed
            // back to the receiver by hand.
            var receiver = new HardwareLinkHandler(wire);
            var received = new List<byte[]>();
            receiver.DataMessageReceived += p => received.Add(p.Data.ToArray());
            // 300 bytes cannot fit a one-byte length, which is why the packet carries the high
            // length byte that the split below cuts after.
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

            sender.SendPredeterminedLengthPacket(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.ReceiveData, payload));
            sender.SendPredeterminedLengthPacket(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.ReceiveData, payload.Reverse().ToArray()));
            // The first PacketLength packet is split across two reads, after its high length byte.
            byte[] bytes = wire.Written.SelectMany(f => f).ToArray();
            wire.Feed(bytes.Take(3).ToArray());
            // This call sees only part of the packet and must keep those three bytes for the next
            // call, or the count below would fall short.
            receiver.ProcessData();
            wire.Feed(bytes.Skip(3).ToArray());
            receiver.ProcessData();

            Assert.Equal(2, received.Count);
            Assert.Equal(payload, received[0]);
            // The second packet's data is reversed, so this check shows the receiver did not mix
            // up the two packets' bytes.
            Assert.Equal(payload.Reverse(), received[1]);
        }

        [Fact]
        public void TimedOutCommandLeavesChecksumsOnForDataAndItsRecording()
        {
            var transport = new TestTransport();
            var sender = new TestTransport();
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            // The frame bytes come from a separate handler so they match what the link itself
            // sends for a 300-byte packet.
            new HardwareLinkHandler(sender).SendPredeterminedLengthPacket(new DeviceDataPacket(DeviceDataPacket.DeviceCommand.ReceiveData, payload));
            byte[] bytes = sender.Written.SelectMany(f => f).ToArray();
            string file = Path.GetTempFileName();
            var received = new BlockingCollection<byte[]>();
            using (var link = new HardwareLinkHandler(transport))
            {
                link.DataMessageReceived += p => received.Add(p.Data.ToArray());
                var query = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.GetGlobal, new byte[] { 0 });
                // The default Respond never replies, so one attempt with a 50 ms wait times out.
                Assert.Throws<TimeoutException>(() => link.SendCommand(query, 1, 50));

                link.RecordRawData(file, new RecordingHeader { DeviceId = "AB", FirmwareVersion = "1.0", HardwareVersion = "1.0" });
                transport.Feed(bytes);
                // With no ProcessData call here, the up to two-second wait gives the handler time
                // to parse the fed bytes on its own.
                Assert.True(received.TryTake(out byte[] data, 2000));
                Assert.Equal(payload, data);
                link.StopRecording();
            }
            // The file holds the recording header in its first 512 bytes, followed by exactly the
            // raw bytes that arrived.
            Assert.Equal(bytes, File.ReadAllBytes(file).Skip(512));
            File.Delete(file);
        }

        [Fact]
        public void NegativeAckThrowsAfterTheRetries()
        {
            var transport = new TestTransport();
            // Every flushed command gets the same two-byte reply, so each attempt fails.
            transport.Respond = frame => new byte[] { 0xF0, 0x08 };
            using (var link = new HardwareLinkHandler(transport))
            {
                var command = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, new byte[] { 0x0F });
                Assert.Throws<ApplicationException>(() => link.SendCommand(command, 3, 1000));
            }
            // Three written frames show that each of the three attempts resends the command before
            // the exception.
            Assert.Equal(3, transport.Written.Count);
        }
    }
}
