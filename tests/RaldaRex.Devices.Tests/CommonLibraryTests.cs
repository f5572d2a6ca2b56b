/*
 * Checks the common library's test doubles and helpers: a mock device search, a mock transport
 * provider, an in-memory file stream provider and a ring buffer stream, each driven directly and
 * judged by its outputs. Tests that set the trace level, file logging or the STANDIN_DEVICES
 * environment variable sit in a nested class in the StandInDevices collection, so they never run
 * alongside each other or the sample app tests, which read the same variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RaldaRex.Devices.Common;
using RaldaRex.Devices.Common.FileTransfer;
using RaldaRex.Devices.Common.TransportLayer.Mocks;
using Xunit;

namespace RaldaRex.Devices.Tests
{
    /// <summary>
    /// Tests that change process-wide settings (STANDIN_DEVICES, the trace level) run one at a time.
    /// </summary>
    [CollectionDefinition("StandInDevices", DisableParallelization = true)]
    public class StandInDevicesCollection { }

    public class CommonLibraryTests
    {
        [Fact]
        public void MockSearchUtilityReportsEachFoundDevice()
        {
            var search = new MockDeviceSearchUtility("BioRadio");
            var found = new List<BluetoothDeviceInfo>();
            // The event fires during StartDeviceScan, so the handler must be attached before the
            // scan starts or found stays empty.
            search.DeviceFoundEvent += (s, e) => found.Add(e.DeviceInfo);

            search.StartDeviceScan();

            Assert.Equal(20, found.Count);
            // Twenty distinct MAC IDs show the mock does not repeat a device within one scan.
            Assert.Equal(20, found.Select(d => d.MacId).Distinct().Count());
            Assert.All(found, d => Assert.StartsWith("BioRadio", d.DeviceId));
            Assert.Equal(20, search.FindBluetoothDevices().Count);
            Assert.Equal(2, search.FindPairedBluetoothDevices().Count);
        }

        [Fact]
        public void MockTransportProviderGivesNewTransports()
        {
            var provider = new MockTransportProvider();

            // Each call returns a new transport even for identical arguments, so one user's
            // transport state cannot reach another.
            Assert.NotSame(provider.GetTcpTransport("localhost", 1), provider.GetTcpTransport("localhost", 1));
            Assert.NotSame(provider.GetBluetoothTransport(1L), provider.GetBluetoothTransport(1L));
            // The mock names its devices by appending 0 to 4 to the given prefix, in that order.
            Assert.Equal(new[] { "Dev0", "Dev1", "Dev2", "Dev3", "Dev4" },
                provider.FindBluetoothDevices("Dev").Select(d => d.DeviceId));
        }

        [Fact]
        public void MemoryFileStreamProviderReadsEachFileBackByIndex()
        {
            var provider = new MemoryFileStreamProvider();
            foreach (string text in new[] { "first file", "second file", "third" })
                using (var writer = new StreamWriter(provider.CreateOutputStream(text)))
                    writer.Write(text);

            // Each CreateOutputStream call adds one stream, indexed from zero in creation order.
            Assert.Equal(3, provider.StreamCount);
            using (var reader = new StreamReader(provider.GetReceivedFileStream(1)))
                Assert.Equal("second file", reader.ReadToEnd());
            using (var reader = new StreamReader(provider.GetReceivedFileStream(0)))
                Assert.Equal("first file", reader.ReadToEnd());
            // Reading index 1 a second time still gives the whole text, so each
            // GetReceivedFileStream call starts from the beginning rather than where the last
            // reader stopped.
            using (var reader = new StreamReader(provider.GetReceivedFileStream(1)))
                Assert.Equal("second file", reader.ReadToEnd());
        }

        [Fact]
        public void RingBufferKeepsUnreadBytesWhenAWriteWrapsPastItsEnd()
        {
            var ring = new RingBufferStream();
            byte[] bytes = Enumerable.Range(0, 20600).Select(i => (byte)(i * 7)).ToArray();
            ring.Write(bytes, 0, 8000);
            ring.Read(new byte[7000], 0, 7000);
            // Unread bytes now run from 7000 to the array's end (10240) and on from its start.
            ring.Write(bytes, 8000, 3000);
            // After the 3000-byte write 4000 bytes are unread; this 9600-byte write brings that to
            // 13600, more than the 10240 named above, so the test only passes if the buffer keeps
            // every unread byte instead of overwriting the oldest.
            ring.Write(bytes, 11000, 9600);

            byte[] read = new byte[13600];
            Assert.Equal(13600, ring.Read(read, 0, read.Length));
            // The bytes read must be exactly input positions 7000 to 20599, in order, across the
            // wrap.
            Assert.Equal(bytes.Skip(7000), read);
        }

        [Collection("StandInDevices")]
        public class SharedSettings
        {
            [Fact]
            public void FileLoggingWritesToItsPathUntilSwitchedOff()
            {
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
                TraceManager.Level = TraceLevel.Info;
                // A fresh file name per run means the assertions see only this test's output.
                TraceManager.FileLoggingPath = path;

                TraceManager.FileLogging = true;
                TraceManager.FunctionEntry(this, "WhileLogging");
                TraceManager.FunctionExit();
                TraceManager.FileLogging = false;
                // Written after logging is switched off, so its absence from the file shows that
                // disabling stops file output.
                Trace.WriteLine("AfterLogging");

                string log = File.ReadAllText(path);
                Assert.Contains("Trace Logging Enabled", log);
                Assert.Contains("SharedSettings.WhileLogging", log);
                Assert.Contains("Trace Logging Disabled", log);
                Assert.DoesNotContain("AfterLogging", log);
            }

            [Fact]
            public void IsBluetoothRadioEnabledAnswersFromTheRadio()
            {
                var manager = new GenericDeviceManager();
                string saved = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
                try
                {
                    Environment.SetEnvironmentVariable("STANDIN_DEVICES", null);
                    Assert.False(manager.IsBluetoothRadioEnabled);
                    // One entry in the Name@MAC=host:port form is enough for the radio to be
                    // reported as enabled.
                    Environment.SetEnvironmentVariable("STANDIN_DEVICES", "BioRadio X@00A0C6000001=127.0.0.1:1");
                    Assert.True(manager.IsBluetoothRadioEnabled);
                }
                finally
                {
                    // Restoring in finally keeps other tests in the collection from seeing this
                    // test's value even when an assertion fails.
                    Environment.SetEnvironmentVariable("STANDIN_DEVICES", saved);
                }
            }
        }
    }
}
