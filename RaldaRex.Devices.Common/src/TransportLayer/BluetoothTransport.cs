using System;
using System.IO;
using InTheHand.Net;
using System.Diagnostics;
using System.Collections.Generic;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using Microsoft.Win32;
using System.Threading;
using System.Linq;
using System.Globalization;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Class to transport data over bluetooth
    /// </summary>
    internal class BluetoothTransport : Stream, IDeviceTransport
    {
        #region Constructors

        /// <summary>
        /// Opens a bluetooth connection to a device with the specified endpoint
        /// </summary>
        /// <param name="macID">The device endpoint to connect to</param>
        internal BluetoothTransport(long macID)
        {
            // The endpoint is fixed here; the socket is only created in OpenConnection.
            IsOpen = false;
            deviceMacId = macID;
            clientAddress = new BluetoothAddress(macID);
            // Uses the serial port profile, so the device must offer that service.
            bluetoothEndpoint = new BluetoothEndPoint(clientAddress, BluetoothService.SerialPort);
        }

        /// <summary>
        /// Creates a transport without a device endpoint.
        /// </summary>
        public BluetoothTransport()
        {
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Sets whether to use software flow control. Does nothing for bluetooth as it already has flow control.
        /// </summary>
        /// <param name="UseFlowControl">Flag that when true enables software flow control. Does nothing for bluetooth</param>
        public void SetFlowControl(bool UseFlowControl)
        {
            //Bluetooth transport already has flow control built-in
            return;
        }

        /// <summary>
        /// Gets the COM port. Not used for bluetooth transport
        /// </summary>
        public String ComPort
        {
            get
            {
                throw new NotImplementedException("COM Port not defined for Bluetooth device");
            }
        }

        /// <summary>
        /// Closes the connection to the device and frees resources
        /// </summary>
        /// <param name="disposing">True if the disposer is to dispose of resources</param>
        protected override void Dispose(bool disposing)
        {
            IsOpen = false;
            //Close stream to device and free resources
            if (bluetoothStream != null)
            {
                bluetoothStream.Close();
            }
            // The client is only closed when it still has a socket; a client whose socket is
            // already gone is left alone.
            if (clientDevice != null && clientDevice.Client != null)
            {
                clientDevice.Client.Close();
                clientDevice.Close();
                clientDevice.Dispose();
            }
            connectionEventHandle.Close();
            //Call parent dispose method
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets the stream to use to read and write. For bluetooth, it is itself
        /// </summary>
        public Stream BaseStream
        {
            get { return this; }
        }

        /// <summary>
        /// Gets the number of bytes available to be read from the bluetooth connection.
        /// </summary>
        public long AvailableBytes
        {
            get
            {
                // Throws if no connection has been opened yet, since the client is only created in
                // OpenConnection.
                return clientDevice.Available;
            }
        }

        /// <summary>
        /// Gets whether the connection is open to the bluetooth device
        /// </summary>
        public Boolean IsOpen { get; private set; }

        /// <summary>
        /// Opens a connection to the bluetooth device
        /// </summary>
        public void OpenConnection()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "OpenConnection()");
            // Calling this on an open connection does nothing; otherwise any old client is torn
            // down first.
            if (clientDevice == null || !IsOpen)
            {
                CleanupPreviousDevice();
                
                Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, "Creating Bluetooth Client");
                clientDevice = new BluetoothClient();
               
                try
                {
                    //Enough time to finish powering up
                    Thread.Sleep(250);

                    Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, "Connecting to Bluetooth socket...");
                    //Pair with the device before making a connection since we automatically 
                    //handle the pairing
                    if(!IsDevicePaired(deviceMacId))
                        PairDevice();

                    //Start the connection
                    clientDevice.Connect(bluetoothEndpoint);

                    Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, "Creating Device stream...");
                    bluetoothStream = clientDevice.GetStream();
                    
                    // 500 ms timeouts stop a read or write from blocking forever when the device
                    // goes quiet.
                    if (bluetoothStream.CanTimeout)
                    {
                        bluetoothStream.ReadTimeout = 500;
                        bluetoothStream.WriteTimeout = 500;
                    }

                    IsOpen = true;
                }
                catch (Exception e)
                {
                    Trace.WriteLineIf(TraceManager.Switch.TraceError, e.Message);
                    // On failure the client is dropped, so the next call starts clean;
                    // FunctionExit keeps the trace indent balanced before rethrowing.
                    clientDevice.Dispose();
                    clientDevice = null;
                    TraceManager.FunctionExit();
                    throw e;
                }
            }
            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Closes the connection to the bluetooth device
        /// </summary>
        public void CloseConnection()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "CloseConnection()");
            IsOpen = false;
            //Close any open Bluetooth connection.
            if (bluetoothStream != null)
            {
                bluetoothStream.Close();
            }

            // Unlike Dispose, the client is not set to null here; the next OpenConnection disposes
            // it again through CleanupPreviousDevice.
            if (clientDevice != null && clientDevice.Client != null)
            {
                clientDevice.Close();
                clientDevice.Dispose();
            }
            TraceManager.FunctionExit();
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Auto-accept is switched on only for the pairing request and restored in the finally
        /// block, even when pairing throws.
        /// </summary>
        private void PairDevice()
        {
            //Setup to automatically pair (setting the registry key to 0 will automatically do it). The key won't exist on some computers until it's created at a further point
            int originalKeyValue = GetBluetoothAlertRegistrySetting();
            // A -1 means the key or value could not be read, so the key is created first so the
            // setting can be written.
            if (originalKeyValue == -1)
            {
                CreateSubKey(BluetoothAlertRegistryPath);
            }

            SetBluetoothAlertRegistrySetting(0);
            try
            {
                using (var handler = new BluetoothWin32Authentication(HandlePairingRequest))
                {
                    // A null PIN leaves the handler below to confirm the request.
                    bool success = BluetoothSecurity.PairRequest(clientAddress, null);
                    if (!success)
                    {
                        throw new Exception("Failed to pair the device");
                    }
                }
            }
            finally
            {
                //Put this setting back the way we found it
                SetBluetoothAlertRegistrySetting(originalKeyValue);
            }
        }

        private void CleanupPreviousDevice()
        {
            if (clientDevice != null)
            {
                if (clientDevice.Client != null)
                {
                    try
                    {
                        // Disconnect(true) allows the socket to be reused; an already disposed
                        // socket is ignored.
                        clientDevice.Client.Disconnect(true);
                    }
                    catch (ObjectDisposedException)
                    {
                        //If its already closed thats fine!
                    }
                }
                clientDevice.Close();
                clientDevice.Dispose();
            }
        }

        private bool IsDevicePaired(long macId)
        {
            //Grab a list of devices remembered by the computer...
            InTheHand.Net.Sockets.BluetoothDeviceInfo[] devices = clientDevice.DiscoverDevices(maxDevices: 255, authenticated: false, remembered: true, unknown: false, discoverableOnly: false);
            //...and check whether the one we're asking about is in there
            return devices.Any(x => (long.Parse(x.DeviceAddress.ToString(), NumberStyles.HexNumber) == macId));
        }

        private void HandlePairingRequest(object sender, BluetoothWin32AuthenticationEventArgs e)
        {
            e.Confirm = true;
        }

        private int GetBluetoothAlertRegistrySetting()
        {
            int result;
            try
            {
                using (RegistryKey cuKey = Registry.CurrentUser.OpenSubKey(BluetoothAlertRegistryPath, true))
                {
                    result = (int)cuKey.GetValue(BluetoothAlertRegistryKey);
                }
            }
            catch
            {
                // Any failure, such as a missing key or a non-integer value, is reported as -1.
                result = -1;
            }
            return result;
        }

        private void SetBluetoothAlertRegistrySetting(int value)
        {
            try
            {
                // Only 0 or 1 are written; anything else, including -1, becomes 1.
                if (value < 0 || value > 1)
                { 
                    value = 1; 
                }
                using (RegistryKey cuKey = Registry.CurrentUser.OpenSubKey(BluetoothAlertRegistryPath, true))
                {
                    cuKey.SetValue(BluetoothAlertRegistryKey, value, RegistryValueKind.DWord);
                }
            }
            catch
            {
                
            }
        }

        private void CreateSubKey(string subKey)
        {
            try
            {
                Registry.CurrentUser.CreateSubKey(subKey).Dispose();
            }
            catch
            {

            }
        }


        #endregion

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            //Do nothing
        }

        public override long Length
        {
            get { throw new NotSupportedException("This stream does not support seeking"); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("This stream does not support seeking");
            }
            set
            {
                throw new NotSupportedException("This stream does not support seeking");
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return bluetoothStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            bluetoothStream.Write(buffer, offset, count);
        }

        #region Private Declarations

        private const string BluetoothAlertRegistryPath = @"SOFTWARE\Microsoft\BluetoothAuthenticationAgent";
        private const string BluetoothAlertRegistryKey = "AcceptIncomingRequests";
        private BluetoothEndPoint bluetoothEndpoint;
        private BluetoothClient clientDevice;
        private BluetoothAddress clientAddress;
        private Stream bluetoothStream;
        private long deviceMacId;
        private EventWaitHandle connectionEventHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        #endregion
        //Gets a list of bluetooth devices whose name starts with the filter. Used for discovery.
        internal static List<BluetoothDeviceInfo> SearchDevices(string deviceTypeFilter, int inquiryLength = 10)
        {
            List<BluetoothDeviceInfo> deviceList = new List<BluetoothDeviceInfo>();
            using BluetoothClient deviceClient = new BluetoothClient();
            // The inquiry length is in seconds, so the default search blocks for about 10 seconds.
            deviceClient.InquiryLength = new TimeSpan(0, 0, inquiryLength);
            InTheHand.Net.Sockets.BluetoothDeviceInfo[] foundDevices = deviceClient.DiscoverDevices(maxDevices: 255, authenticated: true, remembered: true, unknown: true, discoverableOnly: true );
            foreach(InTheHand.Net.Sockets.BluetoothDeviceInfo info in foundDevices)
            {
                // An empty filter matches every name, which is what the overload without arguments
                // relies on.
                if(info.DeviceName.StartsWith(deviceTypeFilter))
                {
                    deviceList.Add(new BluetoothDeviceInfo { MacId = info.DeviceAddress.ToString(), DeviceId = info.DeviceName });
                }
            }
            return deviceList;
        }

        //Gets list of all bluetooth devices.
        internal static List<BluetoothDeviceInfo> SearchDevices()
        {
            return SearchDevices("", 10);
        }

        public static bool IsBluetoothRadioSupported
        {
            get
            {
                return BluetoothRadio.IsSupported;
            }
        }

        public static void SearchBlueToothDevices(ref List<string> sID)
        {
            List<BluetoothDeviceInfo> devices = SearchDevices();
            foreach (BluetoothDeviceInfo info in devices)
            {
                sID.Add(info.MacId);
            }
        }

        internal void BlueToothDeviceInfo(string sID, ref BluetoothDeviceInfo deviceInfo)
        {
            // Stays null when no found device has a matching MAC string.
            deviceInfo = null;
            List<BluetoothDeviceInfo> devices = SearchDevices();
            foreach (BluetoothDeviceInfo info in devices)
            {
                if (info.MacId == sID)
                {
                    deviceInfo = info;
                    break;
                }
            }
        }
    }
}
