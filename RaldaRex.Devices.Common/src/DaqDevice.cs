using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using RaldaRex.Devices.Common.TransportLayer;
using System.Diagnostics;
using System.Xml.Serialization;

namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// Represents a device able to acquire data from an EMG sensor.
    /// </summary>
    public abstract class DaqDevice : IDisposable, IDaqDevice
    {
        #region File Constants

        /// <summary>
        /// Retry count passed to every SendCommand call that takes one.
        /// </summary>
        internal const int _NUM_OF_RETRY = 5;

        /// <summary>
        /// Per-attempt timeout in milliseconds for SendCommand.
        /// </summary>
        internal const int _TIMEOUT_MS = 1000;

        #endregion

        #region Private Data Members
        private bool isConnected;
        /// <summary>
        /// Starts locked, so acquisition needs an UnlockDevice call first.
        /// </summary>
        private bool isDeviceLocked = true;
        private bool isAcquiring;
        private bool _isRecording;
        private List<SignalGroup> _signalGroups = new List<SignalGroup>();
        #endregion

        #region Public Events

        public event EventHandler<SignalDataEventArgs> SignalBufferOverflowed;
        public event EventHandler<CommunicationErrorArgs> CommunicationError;
        public event EventHandler<UnhandledExceptionEventArgs> GeneralOperationError;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Processes command responses from the device
        /// </summary>
        /// <param name="packet">The received command response packet</param>
        internal abstract void ProcessPacketForStatusData(DeviceDataPacket packet);

        /// <summary>
        /// Processes signal data packets from the device
        /// </summary>
        /// <param name="packet">A device data packet containing signal samples</param>
        internal abstract void ProcessPacketForSignalData(DeviceDataPacket packet);

        /// <summary>
        /// Waits until the device finished initializing the sensors (internal)
        /// </summary>
        /// <returns>True - if the device is initialized successfully</returns>
        internal abstract bool WaitForStatusInitialization();

        /// <summary>
        /// Starts data acquisition
        /// </summary>
        public abstract void StartAcquisition();

        /// <summary>
        /// Stops data acquisition
        /// </summary>
        public abstract void StopAcquisition();

        /// <summary>
        /// Create and initialize all signal objects
        /// </summary>
        /// <param name="signalBufferSize">Default signal buffer size - in milliseconds worth of samples, or null
        /// for default size</param>
        internal abstract void InitializeSignalGroups(int? signalBufferSize);

        /// <summary>
        /// Returns the device type code corresponding to the device
        /// </summary>
        internal abstract DeviceTypeCode DeviceType { get; }
        #endregion

        #region Protected Methods
        protected DaqDevice(bool isVirtualMode = false)
        {
            IsVirtualMode = isVirtualMode;
        }        
        #endregion

        #region Protected Properties
        protected internal bool IsVirtualMode { get; private set; }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the connection status of the device.
        /// </summary>
        public virtual bool IsConnected
        {
            get { return isConnected; }
            protected set { isConnected = value; }
        }

        /// <summary>
        /// Specifies whether unlocking the device is required in order to acquire signals from it
        /// </summary>
        public bool IsDeviceLocked
        {
            get { return isDeviceLocked; }
            set { isDeviceLocked = value; }
        }

        /// <summary>
        /// Returns whether the device is acquiring data
        /// </summary>
        public bool IsAcquiring
        {
            get { return isAcquiring; }
            protected set { isAcquiring = value; }
        }

        /// <summary>
        /// Returns whether the device is saving the data to a file
        /// </summary>
        public bool IsRecording
        {
            get { return _isRecording; }
            set { _isRecording = value; }
        }

        #endregion

        #region EventHandler Caller Methods
        internal void OnSignalBufferOverflow(SignalDataEventArgs args)
        {
            EventHandler<SignalDataEventArgs> handler = this.SignalBufferOverflowed;
            if (handler != null)
            {
                // Handlers run on a thread-pool thread, so they never block the caller and may run
                // after this method returns; the ones attached now run even if removed meanwhile.
                ThreadPool.QueueUserWorkItem((o) => { handler(this, args); });
            }
        }       

        internal void OnGeneralOperationError(UnhandledExceptionEventArgs args)
        {
            Trace.WriteLineIf(TraceManager.Switch.TraceWarning, string.Format("!!General Operation Error!!{0}", args.ToString()));
            EventHandler<UnhandledExceptionEventArgs> handler = this.GeneralOperationError;
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem((o) => { handler(this, args); });
            }
        }
        /// <summary>
        /// Traces the exception message when one is attached, otherwise the args' own text, then
        /// raises the event on a thread-pool thread.
        /// </summary>
        internal void OnCommuncationError(CommunicationErrorArgs args)
        {
            string errorMessage = args.ToString();
            if(args.Exception != null)
                errorMessage = args.Exception.Message;
            Trace.WriteLineIf(TraceManager.Switch.TraceWarning, string.Format("!!Communications Error!!{0}", errorMessage));
            EventHandler<CommunicationErrorArgs> handler = this.CommunicationError;
            if (handler != null)
            {
                ThreadPool.QueueUserWorkItem((o) => { handler(this, args); });
            }
        }

        #endregion

        /// <summary>
        /// Connects to the DAQ device
        /// </summary>
        public virtual bool Connect()
        {
            // Calling Connect again while connected does nothing and returns true.
            if (!IsConnected)
            {
                TraceManager.FunctionEntry(this, "Connect");

                //open the link
                Connection.Open();

                // Virtual mode skips the firmware query and listening, since no real device
                // answers.
                if (!IsVirtualMode)
                {
                    //get firmware version
                    GetFirmwareVersion();
                    //start listening
                    Connection.StartListening();
                }
                //wait for the device to initialize itself
                if (WaitForStatusInitialization())
                    IsConnected = true;

                Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, "Subscribing to DataMessageReceived - ProcessPacketForStatusData");
                // Subscribed after initialization, so status packets arriving during the wait are
                // not passed to ProcessPacketForStatusData; a failed one subscribes nothing, so a
                // repeated Connect adds no second handler.
                if (IsConnected)
                    Connection.DataMessageReceived += new HardwareLinkHandler.DataReceivedHandler(ProcessPacketForStatusData);
                TraceManager.FunctionExit();
            }
            //success
            return IsConnected;
        }

        /// <summary>
        /// Disconnects from the DAQ device causing it to enter its low-power mode.
        /// </summary>
        public virtual void Disconnect()
        {
            TraceManager.FunctionEntry(this, "Disconnect");

            Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, "Unsubscribing from DataMessageReceived - ProcessPacketForStatusData");

            // A new delegate over the same method and target removes the one added in Connect.
            Connection.DataMessageReceived -= new HardwareLinkHandler.DataReceivedHandler(ProcessPacketForStatusData);

            // Stopping acquisition must come before closing, while the link can still carry the
            // stop command.
            if (isAcquiring)
            {
                //In case the user forgot to stop acquisition, make sure the device
                //doesn't assume acquisition is still ongoing
                StopAcquisition();
            }

            //close the link
            Connection.Close();

            IsConnected = false;

            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Unlocks the device allowing data acquisition
        /// the device will turn on when data is received on the link buffer
        /// </summary>
        public virtual bool UnlockDevice()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "UnlockDevice()");
            // Unlock command payload sent with SetParam; the device expects these exact bytes.
            byte[] dataBytes = new byte[] { 0x0E, (byte)'C', (byte)'M', (byte)'D', (byte)'I' };
            try
            {
                DeviceDataPacket command = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, dataBytes);
                this.Connection.SendCommand(command, _NUM_OF_RETRY, _TIMEOUT_MS);
                // The flag changes only after SendCommand returns without throwing.
                this.IsDeviceLocked = false;
                // Balances the indent opened by FunctionEntry on both the success and failure
                // paths.
                Trace.Unindent();
                return true;
            }
            catch (Exception ex)
            {
                //cannot do much if unlock fails
                Trace.WriteLineIf(TraceManager.Switch.TraceError, ex.ToString());
                Trace.Unindent();
                return false;
            }
        }

        /// <summary>
        /// Locks the device preventing data acquisition
        /// the device will only unlock when receiving the unlock command over the link
        /// or if it is connected to the USB line
        /// </summary>
        public virtual bool LockDevice()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "LockDevice()");
            // Single-byte lock command payload for SetParam.
            byte[] dataBytes = new byte[] { 0x0F };

            try
            {
                DeviceDataPacket command = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, dataBytes);
                this.Connection.SendCommand(command, _NUM_OF_RETRY, _TIMEOUT_MS);
                this.IsDeviceLocked = true;
                Trace.Unindent();
                return true;
            }
            catch (Exception ex)
            {
                //cannot do much if lock fails
                Trace.WriteLineIf(TraceManager.Switch.TraceError, ex.ToString());
                Trace.Unindent();
                return false;
            }
        }

        /// <summary>
        /// Sets local timestamps of the device
        /// </summary>
        public virtual void SetDeviceTime()
        {
            this.SetDeviceTime(DateTime.Now);
        }

        /// <summary>
        /// Sets local timestamps of the device
        /// </summary>
        public virtual void SetDeviceTime(DateTime time)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "SetDeviceTime()" + time.ToString());
            // Year is sent big-endian in two bytes, then one byte each for month to second; 2024
            // becomes 0x07, 0xE8.
            byte[] data = new byte[] { 0x03, (byte)(time.Year >> 8), (byte)(time.Year & 0xff), (byte)time.Month, (byte)time.Day, (byte)time.Hour, (byte)time.Minute, (byte)time.Second };
            DeviceDataPacket packet = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.SetParam, data);

            this.Connection.SendCommand(packet, _NUM_OF_RETRY, _TIMEOUT_MS);

            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Retrieves the firmware version string from the device
        /// </summary>
        internal virtual void GetFirmwareVersion()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "GetFirmwareVersion()");
            try
            {
                byte[] data = new byte[] { 0x0 };
                DeviceDataPacket packet = new DeviceDataPacket(DeviceDataPacket.DeviceCommand.GetGlobal, data);

                // Up to 3 commands, each with its own retries; a response that is not a 6-byte
                // response packet is discarded and the command sent again.
                for (int tries = 0; tries < 3; tries++)
                {
                    DeviceDataPacket response = this.Connection.SendCommand(packet, _NUM_OF_RETRY, _TIMEOUT_MS);

                    if (response.IsResponsePacket && response.Length == 6)
                    {
                        // Major and minor version bytes; minor is zero-padded, so 1 and 5 give
                        // "1.05".
                        this.firmwareVersion = string.Format("{0}.{1:D2}", response.Data[2], response.Data[3]);
                        this.hardwareVersion = string.Format("{0}.{1:D2}", response.Data[4], response.Data[5]);

                        return;
                    }
                }

                // Thrown after three unusable responses; it is not caught here and reaches the
                // caller of Connect.
                throw new Exception("Get Firmware Version command failed");
            }
            catch (NotSupportedException)
            {
                //do nothing
            }

            TraceManager.FunctionExit();
        }

        #region Data Members
        private string hardwareVersion;
        private string firmwareVersion;
        private string name;
        #endregion

        #region Public Properties
        public string HardwareVersion
        {
            get { return hardwareVersion; }
            set { hardwareVersion = value; }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }

        /// <returns>Unique ID number (MAC) of the device.</returns>
        public string Name
        {
            get { return name; }
            internal set { name = value; }
        }

        /// <summary>
        /// Returns all the signal groups associated with the device
        /// </summary>
        public List<SignalGroup> SignalGroups
        {
            get { return _signalGroups; }
        }
        #endregion

        #region Internal Properties
        private HardwareLinkHandler connection;

        [XmlIgnore()]
        internal HardwareLinkHandler Connection
        {
            get { return connection; }
            set { connection = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes all device variables
        /// </summary>
       
        internal DaqDevice(HardwareLinkHandler hardwareLink, string name, int? signalBufferSize)
        {
            try
            {
                this.Connection = hardwareLink;
                this.Name = name;
                // InitializeSignalGroups is abstract, so it runs before the derived constructor
                // body has set any of its own fields.
                this.InitializeSignalGroups(signalBufferSize);

            }
            catch
            {
                // Releases the connection and signal groups if construction fails, then rethrows
                // the original exception.
                Dispose();
                throw;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Begins recording device data to a file
        /// </summary>
        /// <param name="fileName">File where data will be recorded</param>
        public void StartRecording(string fileName)
        {
            //start forwarding data to file
            if (this.IsAcquiring)
            {
                RecordingHeader header = new RecordingHeader(this);
                // Subscribed before recording begins so a failure at start is still seen; the
                // handler removes itself.
                this.Connection.RecordingFailure += new EventHandler<UnhandledExceptionEventArgs>(Connection_RecordingFailure);
                this.Connection.RecordRawData(fileName, header);
                IsRecording = true;
            }
            else
                throw new Exception("Cannot start recording when not acquiring data");
        }

        /// <summary>
        /// Handles Recording failures
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Connection_RecordingFailure(object sender, UnhandledExceptionEventArgs e)
        {
            // Clears the flag and unsubscribes first, so a repeated failure does not raise the
            // error twice.
            this.IsRecording = false;
            this.Connection.RecordingFailure -= Connection_RecordingFailure;
            if (GeneralOperationError != null)
                this.GeneralOperationError(this, e);
            else
                throw (Exception)e.ExceptionObject;    //We don't know what thread the exception occurred on,
                                                        //however if there is no general operations error
                                                        //listeners we want the exception to propagate up to the threads top
                                                        //level exception handler.
        }

        /// <summary>
        /// Stops recording device data
        /// </summary>
        public void StopRecording()
        {
            //stop recording to file
            if (this.IsRecording)
            {
                this.Connection.StopRecording();
                IsRecording = false;
            }
            else
                throw new Exception("Device is not currently recording.");
            
        }
        #endregion

        #region Internal Device Methods
        /// <summary>
        /// Gets the device name using the internal command set.
        /// </summary>
        internal void GetDeviceId()
        {
            TraceManager.FunctionEntry(this, "GetDeviceID()");
            byte[] deviceIDBytes = new byte[4];       //name serial number
            DeviceDataPacket idPacket = new DeviceDataPacket();
            idPacket.Command = DeviceDataPacket.DeviceCommand.GetGlobal;
            idPacket.Data = new byte[1];
            idPacket.Data[0] = (byte)DeviceDataPacket.GlobalAttribute.Id;

            //retry up to 3 times
            for (int i = 0; ; )
            {

                //send packet to device           
                try
                {
                    DeviceDataPacket response = this.Connection.SendCommand(idPacket);
                    //zero out data bytes
                    deviceIDBytes = new byte[4];
                    //copy the data bytes written to buffer and exclude the response byte
                    Buffer.BlockCopy(response.Data, 1, deviceIDBytes, 0, response.Data.Length - 1);
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(10);

                    if (++i == 3)
                        //rethrow exception after 3 retries
                        throw;
                }
            }
            //convert bytes to device id string
            Name = Encoding.ASCII.GetString(deviceIDBytes);

            TraceManager.FunctionExit();
        }

        /// <summary>
        /// Gets the device type code using the internal command set.
        /// </summary>
        internal DeviceTypeCode GetDeviceType()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "GetDeviceType()");

            DeviceDataPacket idPacket = new DeviceDataPacket();
            idPacket.Command = DeviceDataPacket.DeviceCommand.GetGlobal;
            idPacket.Data = new byte[1];
            idPacket.Data[0] = 0x00;

            //retry up to 3 times
            for (int i = 0; ; )
            {
                try
                {
                    //send packet to device        
                    DeviceDataPacket response = this.Connection.SendCommand(idPacket, _NUM_OF_RETRY, _TIMEOUT_MS);
                    // The second response byte holds the type code; no check is made that the
                    // value is defined in DeviceTypeCode.
                    DeviceTypeCode typeCode = (DeviceTypeCode)response.Data[1];
                    Trace.Unindent();
                    return typeCode;
                }
                catch (Exception e)
                {
                    Trace.WriteLineIf(TraceManager.Switch.TraceWarning, e.ToString());
                    Thread.Sleep(10);

                    if (++i == 3)
                    {
                        //rethrow exception after 3 retries
                        Trace.WriteLineIf(TraceManager.Switch.TraceError, e.ToString());
                        // The indent is reduced once, on the return or on this final rethrow.
                        Trace.Unindent();
                        throw;
                    }
                }
            }
        }
        #endregion

        #region IDisposable Members
        public virtual void Dispose()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "Dispose()");

            // Closes and disposes the link before the signal groups are disposed.
            this.Connection.Close();
            this.Connection.Dispose();

            foreach (SignalGroup g in this.SignalGroups)
            {
                g.Dispose();
            }

            
            TraceManager.FunctionExit();
        }
        #endregion
    }
}
