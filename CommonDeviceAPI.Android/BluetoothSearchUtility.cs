using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using RaldaRex.Devices.Common;

namespace CommonDeviceAPI.Android
{
    /// <summary>
    /// Finds Bluetooth devices whose name starts with a prefix, through Android's Bluetooth adapter.
    /// </summary>
    public class BluetoothSearchUtility : IDeviceSearchUtility
    {
        /// <summary>
        /// How long FindBluetoothDevices waits for discovery to finish.
        /// </summary>
        private static readonly TimeSpan DiscoveryTimeout = TimeSpan.FromSeconds(30);

        private string prefix;
        private DiscoveryReceiver receiver;
        private List<BluetoothDeviceInfo> found = new List<BluetoothDeviceInfo>();
        private ManualResetEvent discoveryFinished = new ManualResetEvent(false);

        public BluetoothSearchUtility(string prefix)
        {
            this.prefix = prefix;
        }

        public event EventHandler<DeviceFoundEventArgs> DeviceFoundEvent;

        /// <summary>
        /// Starts discovery; each device found whose name has the prefix is reported through
        /// DeviceFoundEvent, on the main thread.
        /// </summary>
        public void StartDeviceScan()
        {
            StopDeviceScan();
            lock (found)
                found.Clear();
            discoveryFinished.Reset();
            receiver = new DiscoveryReceiver(this);
            IntentFilter filter = new IntentFilter(BluetoothDevice.ActionFound);
            filter.AddAction(BluetoothAdapter.ActionDiscoveryFinished);
            Application.Context.RegisterReceiver(receiver, filter);
            BluetoothAdapter.DefaultAdapter.StartDiscovery();
        }

        public void StopDeviceScan()
        {
            if (receiver != null)
            {
                BluetoothAdapter.DefaultAdapter.CancelDiscovery();
                Application.Context.UnregisterReceiver(receiver);
                receiver = null;
            }
        }

        /// <summary>
        /// Discovers the devices in range and returns those whose name has the prefix, each reported
        /// through DeviceFoundEvent as well. Call it off the main thread, which delivers the results.
        /// </summary>
        public List<BluetoothDeviceInfo> FindBluetoothDevices()
        {
            StartDeviceScan();
            discoveryFinished.WaitOne(DiscoveryTimeout);
            StopDeviceScan();
            lock (found)
                return new List<BluetoothDeviceInfo>(found);
        }

        /// <summary>
        /// The bonded devices whose name has the prefix.
        /// </summary>
        public List<BluetoothDeviceInfo> FindPairedBluetoothDevices()
        {
            List<BluetoothDeviceInfo> paired = new List<BluetoothDeviceInfo>();
            foreach (BluetoothDevice device in BluetoothAdapter.DefaultAdapter.BondedDevices)
                if (HasPrefix(device))
                    paired.Add(Info(device));
            return paired;
        }

        private bool HasPrefix(BluetoothDevice device)
        {
            return device.Name != null && device.Name.StartsWith(prefix);
        }

        private static BluetoothDeviceInfo Info(BluetoothDevice device)
        {
            return new BluetoothDeviceInfo { DeviceId = device.Name, MacId = device.Address };
        }

        private void OnDeviceFound(BluetoothDevice device)
        {
            if (!HasPrefix(device))
                return;
            BluetoothDeviceInfo info = Info(device);
            lock (found)
                found.Add(info);
            if (DeviceFoundEvent != null)
                DeviceFoundEvent(this, new DeviceFoundEventArgs(info));
        }

        /// <summary>
        /// Receives the adapter's discovery broadcasts.
        /// </summary>
        private class DiscoveryReceiver : BroadcastReceiver
        {
            private BluetoothSearchUtility search;

            public DiscoveryReceiver(BluetoothSearchUtility search)
            {
                this.search = search;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                if (intent.Action == BluetoothDevice.ActionFound)
                    search.OnDeviceFound((BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice));
                else if (intent.Action == BluetoothAdapter.ActionDiscoveryFinished)
                    search.discoveryFinished.Set();
            }
        }
    }
}
