/*
 * Exercises the driver's connection routes against SimulatedBioRadio instances: TCP, a serial
 * pseudo-terminal bridged by socat, and device lists driven by the STANDIN_DEVICES environment
 * variable (directly, behind a SimulatedBaseStation, and by radio address). Shared helpers open a
 * connected device on a free loopback port, check the identity a connected simulator reports, and
 * build a configuration that changes every field. Describe turns a configuration into text so two
 * configurations can be compared field by field. Because a simulator serves one client at a time,
 * a test must dispose one device before another can connect to the same simulator.
 */
using System;
using System.Diagnostics;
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
    public class BioRadioTests
    {
        /// <summary>
        /// Port 0 lets the simulator take a free port, so tests can run side by side. Connect must
        /// succeed before the device is handed back.
        /// </summary>
        internal static BioRadioDevice OpenTcp(SimulatedBioRadio simulator)
        {
            int port = simulator.Start(0);
            BioRadioDevice device = new BioRadioDeviceManager(new MockTransportProvider()).GetDeviceByTcpAddress("127.0.0.1", port);
            Assert.True(device.Connect());
            return device;
        }

        /// <summary>
        /// The firmware and hardware versions are the ones every simulator in these tests is
        /// expected to report. The id is the one the simulator was built with.
        /// </summary>
        internal static void AssertConnected(BioRadioDevice device, string id)
        {
            Assert.True(device.IsConnected);
            Assert.Equal("1.05", device.FirmwareVersion);
            Assert.Equal("2.01", device.HardwareVersion);
            Assert.Equal(id, device.Name);
        }

        /// <summary>
        /// A configuration that sets every field of every channel kind away from its default.
        /// </summary>
        internal static BioRadioConfiguration FullConfiguration()
        {
            // Every global setting is moved off its default so a round trip that drops any field
            // shows up in Describe.
            var config = new BioRadioConfiguration { Name = "round trip", PatientGroundDriven = true, PerformLeadOffDetection = true, SampleRate = 1000, Termination = BioPotentialTermination.MonopolarDifferential };
            for (int i = 0; i < 8; i++)
            {
                var ch = config.BioPotentialChannels[i];
                // Only even channels are enabled, which is why just Bio0, Bio2, Bio4 and Bio6
                // become signals. Channel 2 alone is not streamed, and channels 0 to 3 use 12 bits
                // while 4 to 7 use 16.
                ch.ChannelIndex = 20 + i; ch.Enabled = i % 2 == 0; ch.Name = "Bio" + i; ch.PresetCode = (ushort)(0x0100 + i);
                ch.Saved = true; ch.Streamed = i != 2; ch.Coupling = CouplingType.AC; ch.Gain = (byte)(i + 1);
                ch.OperationMode = BioPotentialChannelMode.LowNoise; ch.BitResolution = i < 4 ? 12 : 16;
            }
            config.EventMarkerChannel.Enabled = true; config.EventMarkerChannel.Name = "Button"; config.EventMarkerChannel.Saved = true;
            config.MemsChannel.Enabled = true; config.MemsChannel.Name = "Motion"; config.MemsChannel.Streamed = true;
            // Slots 0 to 2 are enabled with channel indexes 31 to 33. Slot 3 (Finger) stays
            // disabled, so it yields no signal.
            config.ExternalSensors[0] = new AuxiliaryChannelConfiguration { ChannelIndex = 31, PresetCode = (ushort)AuxiliaryTransducerType.Temperature, Enabled = true, Name = "Skin" };
            config.ExternalSensors[1] = new PulseOxChannelConfiguration { ChannelIndex = 32, Enabled = true, Streamed = true };
            config.ExternalSensors[2] = new AuxiliaryChannelConfiguration { ChannelIndex = 33, PresetCode = (ushort)AuxiliaryTransducerType.GripStrength, Enabled = true, Saved = true };
            config.ExternalSensors[3] = new PulseOxChannelConfiguration { ChannelIndex = 34, Name = "Finger" };
            return config;
        }

        static string Describe(ChannelConfiguration ch)
        {
            var bio = ch as BioPotentialChannelConfiguration;
            // Joins the common fields with pipes. Biopotential channels add coupling, gain, mode
            // and resolution, so the strings match only when every field matches.
            return string.Join("|", ch.GetType().Name, ch.ChannelIndex, ch.Enabled, ch.Name, ch.PresetCode, ch.Saved, ch.Streamed,
                bio == null ? "" : string.Join(",", bio.Coupling, bio.Gain, bio.OperationMode, bio.BitResolution));
        }

        internal static string Describe(BioRadioConfiguration c)
        {
            // Order is fixed: eight biopotential channels, then the event marker, MEMS, then the
            // external sensors.
            var channels = c.BioPotentialChannels.Cast<ChannelConfiguration>()
                .Concat(new ChannelConfiguration[] { c.EventMarkerChannel, c.MemsChannel }).Concat(c.ExternalSensors);
            // The first line holds the global settings; each channel then adds one line.
            return string.Join("\n", new[] { string.Join("|", c.Name, c.PatientGroundDriven, c.PerformLeadOffDetection, c.SampleRate, c.Termination) }
                .Concat(channels.Select(Describe)));
        }

        [Fact]
        public void OpenByTcpAddressReadsVersionsAndId()
        {
            using (var simulator = new SimulatedBioRadio("AYA1"))
            using (var device = OpenTcp(simulator))
                AssertConnected(device, "AYA1");
        }

        [Fact]
        public void OpenByComPortThroughAPseudoTerminal()
        {
            using (var simulator = new SimulatedBioRadio("COM1"))
            {
                int port = simulator.Start(0);
                string link = Path.Combine(Path.GetTempPath(), "bioradio-" + port);
                // socat links a pseudo-terminal at a temp path to the simulator's TCP port, so the
                // driver reaches it as a serial port. socat must be on the PATH.
                var socat = Process.Start("socat", $"pty,link={link},raw,echo=0 tcp:127.0.0.1:{port}");
                try
                {
                    // Waits up to 100 × 50 ms, or 5 s, for socat to create the link. The test then
                    // goes on even if the link never appears.
                    for (int i = 0; i < 100 && !File.Exists(link); i++) Thread.Sleep(50);
                    using (var device = new BioRadioDeviceManager(new MockTransportProvider()).GetDeviceByComPort(link))
                    {
                        Assert.True(device.Connect());
                        AssertConnected(device, "COM1");
                    }
                }
                finally
                {
                    // Kill sits in finally so socat stops even when an assertion fails.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void ConfigurationRoundTripsOverEveryChannelKind()
        {
            using (var simulator = new SimulatedBioRadio("CFG1"))
            using (var device = OpenTcp(simulator))
            {
                // Read before any SetConfiguration; the test checks that signal groups only exist
                // after a configuration is set.
                var fresh = device.GetConfiguration();
                Assert.Empty(device.SignalGroups);
                var config = FullConfiguration();

                device.SetConfiguration(config);
                var readBack = device.GetConfiguration();

                Assert.NotSame(config, readBack);
                Assert.Equal(Describe(config), Describe(readBack));
                // Shows the round trip actually changed the device, not just echoed the defaults.
                Assert.NotEqual(Describe(fresh), Describe(readBack));
                // One group per channel kind that has enabled channels, in this order.
                Assert.Equal(new[] { "BioPotential", "EventMarker", "Mems", "Auxiliary", "PulseOx" }, device.SignalGroups.Select(g => g.Name));
                Assert.Equal(new[] { "Bio0", "Bio2", "Bio4", "Bio6" }, device.SignalGroups[0].Select(s => s.Name));
                // The MEMS channel yields six signals.
                Assert.Equal(6, device.SignalGroups[2].Count);
                // A signal's name is the transducer's preset name followed by the channel name, or
                // by the channel index when it has no name, as Grip Strength 33 and PPG 32 show.
                Assert.Equal(new[] { "Temperature Skin", "Grip Strength 33" }, device.SignalGroups[3].Select(s => s.Name));
                Assert.Equal("PPG 32", device.SignalGroups[4][0].Name);
                Assert.Equal(1000, device.SignalGroups[0][0].SamplesPerSecond);
                Assert.All(device.SignalGroups.SelectMany(g => g), s => Assert.IsAssignableFrom<BioRadioSignal>(s));
            }
        }

        [Fact]
        public void BatteryAndClockComeFromTheDevice()
        {
            using (var simulator = new SimulatedBioRadio("BAT1"))
            using (var device = OpenTcp(simulator))
            {
                BatteryInfo battery = device.GetBatteryInfo();
                // The voltage is compared to three decimal places. Current and charge state are
                // exact values the simulator reports.
                Assert.Equal(3.95, battery.Voltage, 3);
                Assert.Equal(35u, battery.Current);
                Assert.Equal(72, battery.ChargeState);

                // A fresh simulator's clock reads year 2000. After SetDeviceTime, the read-back
                // may run up to two seconds ahead while the clock keeps running.
                Assert.Equal(2000, device.GetDeviceTime().Year);
                var time = new DateTime(2026, 12, 14, 10, 20, 30);
                device.SetDeviceTime(time);
                DateTime read = device.GetDeviceTime();
                Assert.InRange(read, time, time.AddSeconds(2));
            }
        }

        [Fact]
        public void LockedDeviceRefusesAcquisitionUntilUnlocked()
        {
            using (var simulator = new SimulatedBioRadio("LCK1"))
            using (var device = OpenTcp(simulator))
            {
                // A raw SetState command with value 1, sent straight through Connection so nothing
                // in the driver unlocks the device first.
                var start = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetState, new byte[] { 1 });
                var stop = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetState, new byte[] { 0 });
                Assert.True(device.UnlockDevice());
                Assert.False(device.IsDeviceLocked);
                Assert.True(device.LockDevice());
                Assert.True(device.IsDeviceLocked);
                // While locked, the raw start command is expected to be refused with an
                // ApplicationException.
                Assert.Throws<ApplicationException>(() => device.Connection.SendCommand(start, 2, 1000));

                // StartAcquisition succeeds on a locked device and leaves it unlocked.
                device.StartAcquisition();
                Assert.False(device.IsDeviceLocked);
                Assert.True(device.IsAcquiring);
                device.StopAcquisition();
                Assert.False(device.IsAcquiring);
            }
        }

        /// <summary>
        /// Every test here changes the process-wide STANDIN_DEVICES variable. Putting them in one
        /// xUnit collection keeps them from running in parallel.
        /// </summary>
        [Collection("StandInDevices")]
        public class OverDriverStandIns
        {
            /// <summary>
            /// Sets STANDIN_DEVICES for the action and restores the earlier value afterwards, even
            /// on failure. A null value removes the variable.
            /// </summary>
            static void WithDevices(string devices, Action action)
            {
                string saved = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
                Environment.SetEnvironmentVariable("STANDIN_DEVICES", devices);
                try { action(); }
                finally { Environment.SetEnvironmentVariable("STANDIN_DEVICES", saved); }
            }

            [Fact]
            public void GetDevicesAndGetFirstDeviceOverFtdi()
            {
                using (var simulator = new SimulatedBioRadio("FTD1"))
                {
                    int port = simulator.Start(0);
                    // Each entry is a description, an @ and an address, then = and the simulator's
                    // host and port. Entries are separated by commas.
                    WithDevices($"BioRadio FTD1@00A0C6000001=127.0.0.1:{port}", () =>
                    {
                        var manager = new BioRadioDeviceManager(new MockTransportProvider());
                        var device = manager.GetDevices().Single();
                        Assert.True(device.Connect());
                        AssertConnected(device, "FTD1");
                        // Disposed before GetFirstDevice because the simulator serves only one
                        // client at a time.
                        device.Dispose();
                        using (var first = manager.GetFirstDevice())
                        {
                            Assert.True(first.Connect());
                            AssertConnected(first, "FTD1");
                        }
                    });
                }
            }

            [Fact]
            public void GetDevicesOpensEachDirectDeviceOnItsOwnChip()
            {
                using (var first = new SimulatedBioRadio("AAA1"))
                using (var second = new SimulatedBioRadio("BBB2"))
                {
                    int firstPort = first.Start(0), secondPort = second.Start(0);
                    WithDevices($"BioRadio AAA1@00A0C6000001=127.0.0.1:{firstPort},BioRadio BBB2@00A0C6000002=127.0.0.1:{secondPort}", () =>
                    {
                        var devices = new BioRadioDeviceManager(new MockTransportProvider()).GetDevices().ToList();
                        try
                        {
                            Assert.Equal(2, devices.Count);
                            Assert.True(devices[0].Connect());
                            Assert.True(devices[1].Connect());
                            AssertConnected(devices[0], "AAA1");
                            AssertConnected(devices[1], "BBB2");
                            // Reading the battery proves the first device talks to its own
                            // simulator, not just that both connected.
                            Assert.Equal(3.95, devices[0].GetBatteryInfo().Voltage, 3);
                        }
                        finally { devices.ForEach(d => d.Dispose()); }
                    });
                }
            }

            [Fact]
            public void GetDevicesFindsABioRadioBehindABaseStation()
            {
                using (var direct = new SimulatedBioRadio("AAA1"))
                using (var remote = new SimulatedBioRadio("BBB2"))
                {
                    int directPort = direct.Start(0);
                    // The base station is pointed at the remote simulator's port and forwards to
                    // it.
                    using (var station = new SimulatedBaseStation("ST", "127.0.0.1", remote.Start(0)))
                    {
                        int stationPort = station.Start(0);
                        WithDevices($"BioRadio AAA1@00A0C6000001=127.0.0.1:{directPort},Receiver@00A0C6000003=127.0.0.1:{stationPort}", () =>
                        {
                            var devices = new BioRadioDeviceManager(new MockTransportProvider()).GetDevices().ToList();
                            try
                            {
                                // Before Connect, the direct device's name is empty, while the
                                // device found behind the station already carries the station's
                                // name.
                                Assert.Equal(new[] { "", "ST" }, devices.Select(d => d.Name));
                                var device = devices[1];
                                Assert.True(device.Connect());
                                AssertConnected(device, "ST");
                                var query = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.GetGlobal, new byte[] { 0x00 });
                                // Two GetGlobal queries in a row must each get a GetGlobal reply
                                // through the station.
                                Assert.All(new[] { device.Connection.SendCommand(query), device.Connection.SendCommand(query) },
                                    reply => Assert.Equal(DeviceDataPacket.DeviceCommand.GetGlobal, reply.Command));
                                var config = FullConfiguration();
                                device.SetConfiguration(config);
                                Assert.Equal(Describe(config), Describe(device.GetConfiguration()));

                                device.StartAcquisition();
                                Thread.Sleep(500);
                                device.StopAcquisition();
                                // Every signal must have received data through the station during
                                // the 500 ms acquisition.
                                Assert.All(device.SignalGroups.SelectMany(g => g), s => Assert.NotEmpty(s.GetScaledValueArray()));
                            }
                            finally { devices.ForEach(d => d.Dispose()); }
                        });
                    }
                }
            }

            [Fact]
            public void GetBluetoothDeviceByAddressOverTheRadio()
            {
                using (var simulator = new SimulatedBioRadio("BT01"))
                {
                    int port = simulator.Start(0);
                    WithDevices($"BioRadio BT01@00A0C6000002=127.0.0.1:{port}", () =>
                    {
                        // The address given matches the one in the STANDIN_DEVICES entry, which is
                        // how the device is found.
                        using (var device = new BioRadioDeviceManager(new MockTransportProvider()).GetBluetoothDevice(0x00A0C6000002L))
                        {
                            Assert.True(device.Connect());
                            AssertConnected(device, "BT01");
                        }
                    });
                }
            }

            [Fact]
            public void GetFirstDeviceWithNoDeviceThrows()
            {
                // A null value clears STANDIN_DEVICES, so no device is listed and GetFirstDevice
                // throws with a message naming the device type.
                WithDevices(null, () =>
                {
                    var error = Assert.Throws<Exception>(() => new BioRadioDeviceManager(new MockTransportProvider()).GetFirstDevice());
                    Assert.Equal("There are no devices of type \"RaldaRex.Devices.BioRadio.BioRadioDevice\" connected", error.Message);
                });
            }
        }
    }
}
