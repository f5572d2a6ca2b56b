using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using CommonDeviceAPI.Android;
using RaldaRex.Devices.BioRadio;
using SampleProject_BioRadio_XamarinSDK;
using StandIns;
using Xunit;

namespace RaldaRex.Devices.Tests
{
    /// <summary>
    /// Drives the sample app through the Android stand-in host, as its start script does, against
    /// two simulated BioRadios.
    /// </summary>
    [Collection("StandInDevices")]
    public class SampleAppTests : IDisposable
    {
        readonly SimulatedBioRadio first = new SimulatedBioRadio("AYA1");
        readonly SimulatedBioRadio second = new SimulatedBioRadio("AVB2");
        readonly string savedDevices = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
        readonly StandInHost host = new StandInHost(typeof(MainActivity).Assembly);

        public SampleAppTests()
        {
            // Entries follow Name@MAC=host:port, with each BioRadio's port taken from its
            // simulator's Start, and the variable is set before Launch.
            Environment.SetEnvironmentVariable("STANDIN_DEVICES",
                $"BioRadio AYA@00A0C6000001=127.0.0.1:{first.Start(0)},Other X@00A0C6000003=127.0.0.1:1,BioRadio AVB@00A0C6000002=127.0.0.1:{second.Start(0)}");
            host.Launch();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STANDIN_DEVICES", savedDevices);
            first.Dispose();
            second.Dispose();
        }

        [Fact]
        public void ScanListsEachBioRadioOnce()
        {
            host.Execute("scan");
            // Two scans still give two entries, so a repeat scan adds no duplicates; the Other X
            // entry is left out and the order follows the variable.
            string screen = host.Execute("scan");

            Assert.Contains("[pairedSensorIdText] Select a device!", screen);
            Assert.Contains("[lstDevices]\n  0: BioRadio AYA\n  1: BioRadio AVB\n[pb] Invisible", screen);
            Assert.Contains("Select a BioRadio device!", screen);
        }

        [Fact]
        public void SelectShowsTheDevice()
        {
            host.Execute("scan");
            string screen = host.Execute("select 1");

            // Index 1 is BioRadio AVB, whose MAC 00A0C6000002 is shown split into colon-separated
            // pairs.
            Assert.Contains("[toast] BioRadio AVB  :  00:A0:C6:00:00:02", screen);
            Assert.Contains("[pairedSensorIdText] Device selected: BioRadio AVB", screen);
        }

        [Fact]
        public void ConnectShowsWhatTheDeviceHolds()
        {
            host.Execute("scan");
            host.Execute("select 0");
            string screen = host.Execute("connect");

            Assert.Contains("Device Connected: BioRadio AYA\nVoltage: 3.95\nCurrent Device Time: ", screen);
            Assert.Contains("Termination: MonopolarDifferential\nName: test\nPatientGroundDriven: True\nPerformLeadOffDetection: True\nSampleRate: 500", screen);
            Assert.Equal(new[] { "BioPotential", "EventMarker", "Mems", "Auxiliary", "PulseOx" },
                Regex.Matches(screen, "Signal_ (\\w+)").Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void StartAcquiresFromTheEnabledChannels()
        {
            host.Execute("scan");
            host.Execute("select 1");
            host.Execute("connect");
            string screen = host.Execute("start");

            var channels = Regex.Matches(screen, "From: (.+?) - Value_ (\\d+) : ").Select(m => m.Groups[1].Value).ToList();
            Assert.InRange(channels.Count, 3001, 3100);
            // Only these eight channel names may appear, and sorting them lets the check ignore
            // the order in which values arrive.
            Assert.Equal(new[] { "Accel X", "Accel Y", "Accel Z", "Channel_0", "Channel_1", "Gyro X", "Gyro Y", "Gyro Z" }, channels.Distinct().OrderBy(c => c));
            Assert.Contains("[toast] Please wait ... starting acquisition! ", screen);
            Assert.Contains("[pb] Invisible", screen);
        }

        [Fact]
        public void ConnectOrStartBeforeSelectAsksForADevice()
        {
            // Without a scan and a select, both commands stop at the same prompt.
            Assert.Contains("Select a BioRadio device first!", host.Execute("connect"));
            Assert.Contains("Select a BioRadio device first!", host.Execute("start"));
        }

        [Fact]
        public void AndroidBluetoothDeviceOpensByAddressAndClosesTwice()
        {
            // The colon form of the address matches the second simulator's STANDIN_DEVICES entry.
            var device = new BioRadioDeviceManager(new AndroidTransportProvider()).GetBluetoothDevice("00:A0:C6:00:00:02");
            Assert.True(device.Connect());
            BioRadioTests.AssertConnected(device, "00:A0:C6:00:00:02");
            device.Dispose();
            // Disconnecting after Dispose must not throw, and the device must then report itself
            // disconnected.
            device.Disconnect();
            Assert.False(device.IsConnected);
        }
    }
}
