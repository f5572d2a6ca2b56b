/*
 * Drives the BioRadio driver against a loopback simulator, a scripted transport and temporary
 * files to check acquisition, scaling, recording playback and error reporting. Most tests open a
 * connected device through BioRadioTests.OpenTcp, apply a configuration built by Configuration,
 * then call Acquire, which sleeps while the simulator streams and returns every signal's scaled
 * values keyed by name. AssertPeaks compares the extremes of those values with figures worked out
 * from the simulator's known waveform peaks. The packet-loss test skips the simulator and feeds
 * raw frames through a TestTransport, so the order there matters: configure, initialise signal
 * groups, start acquisition, feed, then process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RaldaRex.Devices.BioRadio;
using RaldaRex.Devices.BioRadio.Configuration;
using RaldaRex.Devices.Common;
using RaldaRex.Devices.Common.TransportLayer;
using RaldaRex.Devices.Common.TransportLayer.Mocks;
using StandIns;
using Xunit;

namespace RaldaRex.Devices.Tests
{
    public class AcquisitionTests
    {
        /// <summary>
        /// Enables biopotential channels 1 and 2 at different resolutions (12 bits at gain 2, and
        /// 16 bits), plus the event marker and MEMS channels. External sensors are copied into
        /// ExternalSensors slots in the order given.
        /// </summary>
        static BioRadioConfiguration Configuration(int sampleRate, params ChannelConfiguration[] externalSensors)
        {
            var config = new BioRadioConfiguration { SampleRate = sampleRate };
            config.BioPotentialChannels[0].Enabled = true;
            config.BioPotentialChannels[0].BitResolution = 12;
            config.BioPotentialChannels[0].Gain = 2;
            config.BioPotentialChannels[1].Enabled = true;
            config.BioPotentialChannels[1].BitResolution = 16;
            config.EventMarkerChannel.Enabled = true;
            config.MemsChannel.Enabled = true;
            for (int i = 0; i < externalSensors.Length; i++)
                config.ExternalSensors[i] = externalSensors[i];
            return config;
        }

        /// <summary>
        /// Subscribes to CommunicationError before starting so no error is missed. The lock is
        /// there because the handler may run on another thread. The sleep length sets how many
        /// samples arrive. ToDictionary would throw on two signals with the same name.
        /// </summary>
        static Dictionary<string, double[]> Acquire(BioRadioDevice device, int milliseconds, List<CommunicationErrorArgs> errors)
        {
            device.CommunicationError += (s, e) => { lock (errors) errors.Add(e); };
            device.StartAcquisition();
            Thread.Sleep(milliseconds);
            device.StopAcquisition();
            return device.SignalGroups.SelectMany(g => g).ToDictionary(s => s.Name, s => s.GetScaledValueArray());
        }

        /// <summary>
        /// The simulated device's waveforms peak at half the raw range for biopotential, 8000 counts
        /// for MEMS and 32767.5 ± 20000 for external sensors.
        /// </summary>
        static void AssertPeaks(double[] values, double low, double high)
        {
            Assert.NotEmpty(values);
            // The tolerance is 1% of the span between the peaks, with a 1e-6 floor so equal peaks
            // still get a margin. For BioPotential 1 the span is about 1248.5, giving a tolerance
            // near 12.5.
            double tolerance = Math.Max(1e-6, (high - low) * 0.01);
            // Taking Min and Max of low and high lets callers pass the peaks in either order.
            Assert.InRange(values.Min(), Math.Min(low, high) - tolerance, Math.Min(low, high) + tolerance);
            Assert.InRange(values.Max(), Math.Max(low, high) - tolerance, Math.Max(low, high) + tolerance);
        }

        [Fact]
        public void EveryChannelKindArrivesScaled()
        {
            var sensors = new ChannelConfiguration[]
            {
                new AuxiliaryChannelConfiguration { Enabled = true, Name = "A", PresetCode = (ushort)AuxiliaryTransducerType.BloodPressure },
                new AuxiliaryChannelConfiguration { Enabled = true, Name = "B", PresetCode = (ushort)AuxiliaryTransducerType.Temperature },
                new AuxiliaryChannelConfiguration { Enabled = true, Name = "C", PresetCode = (ushort)AuxiliaryTransducerType.ForcePlate },
                new PulseOxChannelConfiguration { Enabled = true, Name = "D" },
            };
            using (var simulator = new SimulatedBioRadio("ACQ1"))
            using (var device = BioRadioTests.OpenTcp(simulator))
            {
                device.SetConfiguration(Configuration(500, sensors));
                int available = 0;
                // Counts SignalDataAvailable raises on the biopotential group to show the event
                // fires during acquisition, not just that values pile up.
                device.SignalGroups[0].SignalDataAvailable += (s, e) => Interlocked.Increment(ref available);
                var errors = new List<CommunicationErrorArgs>();

                var values = Acquire(device, 1500, errors);

                Assert.Empty(errors);
                Assert.True(available > 0);
                // 500 samples per second for 1.5 s is about 750 samples, and the range leaves room
                // for start and stop timing.
                Assert.InRange(values["BioPotential 1"].Length, 600, 1000);
                // Each expected peak is the raw peak scaled by full scale over half the raw range.
                // Channel 1, at gain 2, gets 1250 where channel 2 gets 2500.
                AssertPeaks(values["BioPotential 1"], -1023 * 1250.0 / 2048, 1023 * 1250.0 / 2048);
                AssertPeaks(values["BioPotential 2"], -16383 * 2500.0 / 32768, 16383 * 2500.0 / 32768);
                // The event marker must only ever read 0 or 1.
                Assert.Equal(new double[] { 0, 1 }, values["Event Marker 9"].Distinct().OrderBy(v => v));
                // The MEMS raw peak of 8000 counts is scaled over 32768 by 8 for the accelerometer
                // and by 2000 for the gyro, which gives about 1.95 and 488.3.
                AssertPeaks(values["Accel X"], -8000 * 8 / 32768.0, 8000 * 8 / 32768.0);
                AssertPeaks(values["Gyro Z"], -8000 * 2000 / 32768.0, 8000 * 2000 / 32768.0);
                // These are the external sensors' raw peaks (32767.5 ± 20000, rounded) divided by
                // 13107 counts, which turns them into the volts the names imply. Each transducer's
                // linear law is then applied to them.
                double lowVolts = 12768 / 13107.0, highVolts = 52767 / 13107.0;
                AssertPeaks(values["Blood Pressure A"], 64.64 * lowVolts - 32.32, 64.64 * highVolts - 32.32);
                AssertPeaks(values["Force Plate C"], 250 * lowVolts - 250, 250 * highVolts - 250);
                Assert.True(values["Temperature B"].First() > values["Temperature B"].Skip(10).First(), "a rising thermistor voltage is a falling temperature");
                AssertPeaks(values["PPG D"], 12768 * 32 / 13107.0, 52767 * 32 / 13107.0);
            }
        }

        [Fact]
        public void LongDataPacketsTravelInThePacketLengthForm()
        {
            using (var simulator = new SimulatedBioRadio("LEN1"))
            using (var device = BioRadioTests.OpenTcp(simulator))
            {
                var config = Configuration(2000);
                // Turning on all eight biopotential channels at 2000 samples per second makes each
                // data packet too long for the short length field. That forces the form with a
                // separate length byte.
                foreach (var channel in config.BioPotentialChannels) channel.Enabled = true;
                device.SetConfiguration(config);
                var errors = new List<CommunicationErrorArgs>();
                int bad = 0;
                // Any frame the link fails to parse would bump this counter, so zero means every
                // long packet was read whole.
                device.Connection.BadPacketReceived += (s, state) => Interlocked.Increment(ref bad);

                var values = Acquire(device, 1000, errors);

                Assert.Empty(errors);
                Assert.Equal(0, bad);
                // 2000 samples per second for one second; the range allows for timing slack.
                Assert.InRange(values["BioPotential 8"].Length, 1600, 2600);
                Assert.Equal(values["BioPotential 8"].Length, values["BioPotential 1"].Length);
                Assert.NotEmpty(values["Gyro X"]);
            }
        }

        [Fact]
        public void RecordingPlaysBackTheRecordedValues()
        {
            // A unique temp name keeps runs apart. The .rec extension is one CreateVirtualDevice
            // accepts, unlike the .xyz of the last test.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rec");
            var config = Configuration(500);
            double[] live;
            using (var simulator = new SimulatedBioRadio("REC1"))
            using (var device = BioRadioTests.OpenTcp(simulator))
            {
                device.SetConfiguration(config);
                device.StartAcquisition();
                // The delay before StartRecording means the recording begins after the first live
                // samples, which the offset check at the end depends on.
                Thread.Sleep(300);
                device.StartRecording(file);
                Assert.True(device.IsRecording);
                Thread.Sleep(1500);
                device.StopRecording();
                Thread.Sleep(300);
                device.StopAcquisition();
                live = device.SignalGroups[0][1].GetScaledValueArray();
            }

            // Playback needs no simulator: a fresh manager opens the file as a virtual device.
            var manager = new BioRadioDeviceManager(new MockTransportProvider());
            using (var playback = manager.CreateVirtualDevice(file))
            {
                var device = (BioRadioDevice)playback.BaseDevice;
                Assert.Equal("RE", device.Name);
                // Applying the same configuration gives the playback device the same signal
                // layout, so SignalGroups[0][1] is the same channel as in the live run.
                device.SetConfiguration(config);
                // Feeds the file chunk by chunk until the end, after which Progress should read
                // 100.
                while (!playback.EndOfFileReached)
                    playback.FeedNextChunk();

                Assert.Equal(100, playback.Progress);
                double[] played = device.SignalGroups[0][1].GetScaledValueArray();
                Assert.InRange(played.Length, 400, 1000);
                // Searches for an offset where the played values appear as one unbroken run inside
                // the live values. The default of -1 marks no match.
                int start = Enumerable.Range(0, live.Length - played.Length + 1)
                    .FirstOrDefault(i => live.Skip(i).Take(played.Length).SequenceEqual(played), -1);
                Assert.True(start > 0, "the played back values stand in the live ones, after the first");
            }
        }

        [Fact]
        public void IndentedXmlHeaderIsReadAndItsErrorsReported()
        {
            string file = Path.GetTempFileName();
            // The header is indented and spread over lines on purpose, so the reader must skip
            // that whitespace.
            string xml = "<Recording RecordTime=\"2024-05-06T07:08:09\">\n  <DeviceInfo>\n    <Type>4</Type>\n    <ID>AB12</ID>\n  </DeviceInfo>\n" +
                "  <VersionInfo>\n    <Hardware>2.1</Hardware>\n    <Firmware>4.3</Firmware>\n  </VersionInfo>\n  <StudyInfo>\n    <ID>S7</ID>\n  </StudyInfo>\n</Recording>\n";
            File.WriteAllText(file, xml);
            var header = new RecordingHeader(file);
            Assert.Equal(("AB12", "2.1", "4.3", "S7"), (header.DeviceId, header.HardwareVersion, header.FirmwareVersion, header.StudyId));

            // Dropping the Firmware element must make the constructor throw instead of leaving the
            // field empty.
            File.WriteAllText(file, xml.Replace("<Firmware>4.3</Firmware>", ""));
            Assert.Throws<InvalidOperationException>(() => new RecordingHeader(file));
            File.Delete(file);
        }

        [Fact]
        public void MissedPacketAndFullBufferAreReported()
        {
            var transport = new TestTransport();
            // Answers every command with an empty frame. Following SimulatedDevice's framing, it
            // keeps the request's command nibble, sets the response bit (0x08) and uses length 0,
            // so each command counts as acknowledged.
            transport.Respond = frame => new byte[] { 0xF0, (byte)((frame[1] & 0xF0) | 0x08) };
            var manager = new BioRadioDeviceManager(new MockTransportProvider());
            BioRadioDevice device = manager.CreateSpecificDevice(DeviceTypeCode.BioRadio150, "TST1", new HardwareLinkHandler(transport));
            var config = new BioRadioConfiguration();
            config.EventMarkerChannel.Enabled = true;
            device.SetConfiguration(config);
            // Signal groups are set up by hand here because no connected simulator supplies them.
            device.InitializeSignalGroups(12 * 4);
            var missed = new ManualResetEventSlim();
            var overflowed = new ManualResetEventSlim();
            device.CommunicationError += (s, e) => { if (e.Error == CommunicationErrorArgs.DaqDeviceError.PacketMissed) missed.Set(); };
            device.SignalBufferOverflowed += (s, e) => overflowed.Set();
            device.StartAcquisition();

            // Sequence 2 is skipped so a PacketMissed error is raised. Five packets in all are fed
            // into the limited signal buffer.
            foreach (int sequence in new[] { 0, 1, 3, 4, 5 })
                transport.Feed(HardwareLinkHandlerTests.WithChecksum(0xF0, 0xB6, 7, 0, (byte)sequence, 1, 0, 1));
            // ProcessData is called directly to parse the fed bytes instead of waiting for them to
            // be picked up.
            device.Connection.ProcessData();

            Assert.True(missed.Wait(2000));
            Assert.True(overflowed.Wait(2000));
            // After the overflow, three event-marker readings are expected to remain.
            Assert.Equal(3, device.SignalGroups[0][0].ReadingsAvailable);
        }

        [Fact]
        public void MisusedRecordingAndUnknownFilesThrowTheirMessages()
        {
            using (var simulator = new SimulatedBioRadio("ERR1"))
            using (var device = BioRadioTests.OpenTcp(simulator))
            {
                // Recording before acquisition and stopping a recording that never began each
                // throw a plain Exception with these exact messages.
                Assert.Equal("Cannot start recording when not acquiring data", Assert.Throws<Exception>(() => device.StartRecording(Path.GetTempFileName())).Message);
                Assert.Equal("Device is not currently recording.", Assert.Throws<Exception>(() => device.StopRecording()).Message);
            }
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xyz");
            // The file only needs to exist; the expected message names just its extension.
            File.WriteAllBytes(file, new byte[] { 0xF0, 0xB6, 7 });
            var manager = new BioRadioDeviceManager(new MockTransportProvider());
            Assert.Equal("Unsupported file extension: .xyz", Assert.Throws<Exception>(() => manager.CreateVirtualDevice(file)).Message);
        }
    }
}
