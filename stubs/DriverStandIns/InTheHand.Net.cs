// Stand-in for the Windows Bluetooth library (InTheHand.Net). There is no Bluetooth radio on this
// machine: the radio is present while STANDIN_DEVICES is set, it sees one device per entry (that
// name and address), and a device's RFCOMM stream is a TCP link to its HOST:PORT. Only the members
// that the common library calls are here.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using StandIns;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly long address;

        public BluetoothAddress(long address)
        {
            this.address = address;
        }

        internal long ToInt64()
        {
            return address;
        }

        /// <summary>
        /// Twelve hex digits, most significant first.
        /// </summary>
        public override string ToString()
        {
            return address.ToString("X12");
        }
    }

    /// <summary>
    /// A device address with the service to connect to on it.
    /// </summary>
    public class BluetoothEndPoint
    {
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
        {
            Address = address;
            Service = service;
        }

        public BluetoothAddress Address { get; private set; }
        public Guid Service { get; private set; }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothService
    {
        /// <summary>
        /// The serial port profile.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public static class BluetoothRadio
    {
        public static bool IsSupported
        {
            get { return StandInDevices.IsPresent; }
        }
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothWin32AuthenticationEventArgs(BluetoothAddress address)
        {
            Address = address;
        }

        public BluetoothAddress Address { get; private set; }
        public bool Confirm { get; set; }
    }

    /// <summary>
    /// While it lives, pairing requests are put to its handler.
    /// </summary>
    public class BluetoothWin32Authentication : IDisposable
    {
        internal static EventHandler<BluetoothWin32AuthenticationEventArgs> Handler;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            Handler = handler;
        }

        public void Dispose()
        {
            Handler = null;
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Devices this machine has paired with.
        /// </summary>
        internal static readonly HashSet<long> Remembered = new HashSet<long>();

        /// <summary>
        /// Pairs with a device in range; without a PIN the authentication handler must confirm.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            if (StandInDevices.ByMac(device.ToInt64()) == null)
                return false;
            if (pin == null)
            {
                var args = new BluetoothWin32AuthenticationEventArgs(device);
                var handler = BluetoothWin32Authentication.Handler;
                if (handler != null)
                    handler(null, args);
                if (!args.Confirm)
                    return false;
            }
            lock (Remembered)
                Remembered.Add(device.ToInt64());
            return true;
        }
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress { get; internal set; }
        public string DeviceName { get; internal set; }
    }

    /// <summary>
    /// An RFCOMM client; its stream is a TCP link to the device's HOST:PORT.
    /// </summary>
    public class BluetoothClient : IDisposable
    {
        private TcpClient tcp;

        public TimeSpan InquiryLength { get; set; }

        public Socket Client
        {
            get { return tcp == null ? null : tcp.Client; }
        }

        public int Available
        {
            get { return tcp.Available; }
        }

        public void Connect(BluetoothEndPoint remoteEP)
        {
            StandInDevice device = StandInDevices.ByMac(remoteEP.Address.ToInt64());
            if (device == null)
                throw new SocketException((int)SocketError.HostNotFound);
            tcp = device.Connect();
        }

        public NetworkStream GetStream()
        {
            return tcp.GetStream();
        }

        /// <summary>
        /// Lists the devices in range: paired ones when remembered or authenticated is asked for,
        /// the others when unknown is.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            List<BluetoothDeviceInfo> result = new List<BluetoothDeviceInfo>();
            foreach (StandInDevice device in StandInDevices.All())
            {
                bool paired;
                lock (BluetoothSecurity.Remembered)
                    paired = BluetoothSecurity.Remembered.Contains(device.Mac);
                if (result.Count < maxDevices && (paired ? (remembered || authenticated) : unknown))
                    result.Add(new BluetoothDeviceInfo { DeviceAddress = new BluetoothAddress(device.Mac), DeviceName = device.Name });
            }
            return result.ToArray();
        }

        public void Close()
        {
            if (tcp != null)
                tcp.Close();
            tcp = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
