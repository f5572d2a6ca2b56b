/*
 * Stands in for a device connection in the handler tests: writes collect in a pending buffer, each
 * Flush turns them into one recorded frame and passes it to Respond, and any reply joins the byte
 * queue that Read drains. Feed and Read lock the queue because a handler's reader thread can read
 * while the test thread feeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RaldaRex.Devices.Common.TransportLayer;

namespace RaldaRex.Devices.Tests
{
    /// <summary>
    /// A transport with separate in and out streams that plays the device: what the link writes is
    /// kept and handed to Respond at each Flush; what Respond returns, or Feed queues, is read back.
    /// </summary>
    class TestTransport : Stream, IDeviceTransport
    {
        readonly Queue<byte> incoming = new Queue<byte>();
        MemoryStream pending = new MemoryStream();
        public readonly List<byte[]> Written = new List<byte[]>();
        public Func<byte[], byte[]> Respond = frame => null;

        public void Feed(params byte[] bytes)
        {
            lock (incoming)
                foreach (byte b in bytes) incoming.Enqueue(b);
        }

        public Stream BaseStream { get { return this; } }
        public long AvailableBytes { get { lock (incoming) return incoming.Count; } }
        public bool IsOpen { get { return true; } }
        public void OpenConnection() { }
        public void CloseConnection() { }

        public override void Write(byte[] buffer, int offset, int count) { pending.Write(buffer, offset, count); }

        public override void Flush()
        {
            // A flush with nothing written records no empty frame and does not call Respond.
            if (pending.Length == 0) return;
            byte[] frame = pending.ToArray();
            // A fresh buffer keeps the next frame's bytes separate from this one.
            pending = new MemoryStream();
            lock (Written) Written.Add(frame);
            // Respond runs on the flushing thread outside any lock, so it may call Feed itself, as
            // the reply tests do.
            byte[] reply = Respond(frame);
            if (reply != null) Feed(reply);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (incoming)
            {
                int n = 0;
                while (n < count && incoming.Count > 0) buffer[offset + n++] = incoming.Dequeue();
                return n;
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
