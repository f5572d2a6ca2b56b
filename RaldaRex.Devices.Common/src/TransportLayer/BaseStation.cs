using System;
using System.IO;
using System.Threading;
using FTD2XX_NET;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Defines the Device Connection Transport
    /// </summary>
    internal class BaseStation : IDeviceTransport
    {
        /// <summary>
        /// Gets or sets the Paired Device.
        /// </summary>
        /// <value>
        /// The paired device.
        /// </value>
        public IDaqDevice PairedDevice
        {
            // The connection code never assigns this; it is left for callers to set.
            get { return this.pairedDevice; }
            set { this.pairedDevice = value; }
        }

        /// <summary>
        /// Gets or sets the LinkHandler.
        /// </summary>
        /// <value>
        /// The link handler.
        /// </value>
        private HardwareLinkHandler LinkHandler
        {
            get { return this.linkHandler; }
            set { this.linkHandler = value; }
        }

        /// <summary>
        /// Gets or sets the FtdiLink.
        /// </summary>
        /// <value>
        /// The FTDI Link.
        /// </value>
        private FtdiTransport FtdiLink
        {
            get { return this.ftdiLink; }
            set { this.ftdiLink = value; }
        }

        /// <summary>
        /// Gets or sets the base station Id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public byte[] Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Gets the com port.
        /// </summary>
        /// <value>
        /// The com port.
        /// </value>
        internal String ComPort
        {
            get { return this.FtdiLink.ComPort; } //Forward to FtdiLink object
        }

        /// <summary>
        /// Unknown doubles as the "not yet queried" marker, so a device that truly reports Unknown
        /// is queried again on every read.
        /// </summary>
        private DeviceTypeCode pairedDeviceType = DeviceTypeCode.Unknown;
        /// <summary>
        /// Gets the type code for the paired device.
        /// </summary>
        /// <value>
        /// The type of the paired device.
        /// </value>
        public DeviceTypeCode PairedDeviceType
        {
            get
            {
                // The first read sends a command over the link, so it can throw after three failed
                // attempts and needs the link working.
                if (pairedDeviceType == DeviceTypeCode.Unknown)
                {
                    this.pairedDeviceType = (DeviceTypeCode)GetPairedDeviceType();
                }
                return pairedDeviceType;
            }
        }




        /// <summary>
        /// Initializes a new instance of the <see cref="BaseStation"/> class.
        /// </summary>
        /// <param name="driverInstance">The driver instance.</param>
        /// <param name="deviceInfoNode">The device information node.</param>
        public BaseStation(FTDI driverInstance, FTDI.FT_DEVICE_INFO_NODE deviceInfoNode)
        {
            // The transport is built closed; the constructor still sends commands through the
            // handler before Open is called.
            this.FtdiLink = new FtdiTransport(driverInstance, deviceInfoNode.SerialNumber, false);
            this.linkHandler = new HardwareLinkHandler(this.FtdiLink);

            //Revert to the default setting to not use the checksum. 
            //The base station firmware does not yet have a checksum.
            this.linkHandler.UsesChecksum = false;

            // Idle mode comes first so the station answers the Id query instead of streaming data.
            this.SetIdleMode();

            this.Id = GetDeviceId();
        }

       

        /// <summary>
        /// Puts the base station into active mode to stream data from paired device.
        /// </summary>
        public void SetActiveMode()
        {
            DeviceDataPacket modeCommand = new DeviceDataPacket();
            modeCommand.Command = DeviceDataPacket.DeviceCommand.SetMode;
            modeCommand.Data = new byte[1];
            // Mode value 8 is the streaming mode; after it the listener thread is stopped so the
            // stream is left to the caller.
            modeCommand.Data[0] = 8;
            this.linkHandler.SendCommand(modeCommand);
            this.linkHandler.StopListenerThread();
        }

        /// <summary>
        /// Puts the base station into idle mode to ignore command messages other then system commands.
        /// </summary>
        public void SetIdleMode()
        {
            DeviceDataPacket modeCommand = new DeviceDataPacket();
            modeCommand.Command = DeviceDataPacket.DeviceCommand.SetMode;
            modeCommand.Data = new byte[1];
            // Mode value 13 is idle, where only system commands are answered.
            modeCommand.Data[0] = 13;

            // Up to three attempts, 10 ms apart, since the station can miss the first command
            // while it settles; the third failure is rethrown.
            int tryCount = 0;
            while (true)
            {
                try
                {
                    this.linkHandler.SendCommand(modeCommand);
                    break;
                }
                catch (Exception ex)
                {
                    tryCount++;
                    if (tryCount == 3)
                    {
                        // Rethrowing with "throw ex" resets the stack trace to this line.
                        throw ex;
                    }
                    Thread.Sleep(10);
                    continue;
                }
            }
            // Runs only after a successful send; a thrown failure leaves the listener thread
            // running.
            this.linkHandler.StopListenerThread();
        }



        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        private byte[] GetDeviceId()
        {
            // The Id is always two bytes, however long the reply is.
            byte[] deviceId = new byte[2];
            DeviceDataPacket getIdCommand = new DeviceDataPacket();
            getIdCommand.Command = DeviceDataPacket.DeviceCommand.GetGlobal;
            getIdCommand.Data = new byte[1];
            getIdCommand.Data[0] = (byte)DeviceDataPacket.GlobalAttribute.Id;

            int tryCount = 0;

            while (true)
            {
                try
                {
                    DeviceDataPacket idResult = this.linkHandler.SendCommand(getIdCommand);
                    // The Id is read from reply bytes 1 and 2; a reply shorter than 3 bytes throws
                    // here and counts as a failed attempt.
                    Buffer.BlockCopy(idResult.Data, 1, deviceId, 0, 2);
                }
                catch (Exception ex)
                {
                    Thread.Sleep(10);
                    tryCount++;
                    if (tryCount == 3)
                    {
                        throw ex;
                    }
                    continue;
                }
                break;
            }

            return deviceId;
        }

        /// <summary>
        /// Gets the device information.
        /// </summary>
        private byte GetPairedDeviceType()
        {
            DeviceDataPacket getDeviceTypeCommand = new DeviceDataPacket();
            getDeviceTypeCommand.Command = DeviceDataPacket.DeviceCommand.GetGlobal;
            getDeviceTypeCommand.Data = new byte[1];
            getDeviceTypeCommand.Data[0] = (byte)DeviceDataPacket.GlobalAttribute.ConnectedDevice;

            int tryCount = 0;
            while (true)
            {
                try
                {
                    DeviceDataPacket deviceInfoResult = linkHandler.SendCommand(getDeviceTypeCommand);
                    // The type code is reply byte 1; a short reply throws and is retried like a
                    // failed send.
                    return deviceInfoResult.Data[1];
                }
                catch (Exception ex)
                {
                    Thread.Sleep(10);
                    tryCount++;
                    if (tryCount == 3)
                    {
                        throw ex;
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Opens the link to the base station
        /// </summary>
        public void Open()
        {
            // Order matters: the FTDI port must be open before the handler starts, and active mode
            // is set last so streaming starts on a ready link.
            this.FtdiLink.OpenConnection();
            this.linkHandler.Open();
            this.SetActiveMode();
        }

        /// <summary>
        /// Closes the link to the base station
        /// </summary>
        public void Close()
        {
            // The handler is closed before the port so it stops reading from the port first.
            this.linkHandler.Close();
            this.FtdiLink.CloseConnection();
        }

        /// <summary>
        /// Gets a value indicating whether [device uses bluetooth].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [device uses bluetooth]; otherwise, <c>false</c>.
        /// </value>
        public bool IsBlueToothDevice
        {
            get
            {
                // A TCP device uses a bluetooth line driver that should not have a bluetooth module connected.
                //Send a bluetooth query to see if the response is too short to contain bluetooth data

                bool result;

                try
                {
                    // Packet response length is 3 with a OP_SET_LOCAL_ATTRIBUTE + FAIL_NO_BT_MODULE or length of 5 if it has a BT module.

                    // One zero byte of data is sent as the local attribute query.
                    byte[] deviceCommandData = new byte[1];
                    DeviceDataPacket dataPacket = new DeviceDataPacket(
                        DeviceDataPacket.DeviceCommand.GetLocal, deviceCommandData);

                    var response = this.linkHandler.SendCommand(dataPacket);
                    // A reply of 3 bytes means no Bluetooth module and 5 means one is fitted, so
                    // anything over 4 counts as Bluetooth.
                    result = response.Length > 4;
                }
                catch(TimeoutException)
                {
                    // TCP devices will be trapped by this Timeout.
                    result = false;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the base stream.
        /// </summary>
        public Stream BaseStream
        {
            // The raw FTDI stream; reads through it bypass the link handler.
            get { return this.FtdiLink; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is open.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen 
        {
            get { return this.FtdiLink.IsOpen; }
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        void IDeviceTransport.OpenConnection()
        {
            this.Open();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void IDeviceTransport.CloseConnection()
        {
            this.Close();
        }

        /// <summary>
        /// Gets the number of bytes in the transport buffer that can be read.
        /// </summary>
        public long AvailableBytes
        {
            get
            {
                try
                {
                    // A closed port makes this throw InvalidOperationException, which is reported
                    // as 0 bytes.
                    return this.FtdiLink.AvailableBytes;
                }
                catch (InvalidOperationException)
                {
                    //Peek on closed port. No bytes ready.
                    return 0;
                }
            }
        }
        
        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources
        /// </summary>
        public void Dispose()
        {
            //Close connection if open.
            if (this.IsOpen)
                this.Close();
        }

        /// <summary>
        /// Member variable for PairedDevice
        /// </summary>
        private IDaqDevice pairedDevice;

        /// <summary>
        /// Member variable for LinkHandler
        /// </summary>
        private HardwareLinkHandler linkHandler;

        /// <summary>
        /// Member variable for FtdiLink
        /// </summary>
        private FtdiTransport ftdiLink;

        /// <summary>
        /// Member variable for Id
        /// </summary>
        private byte[] id;
    }
}
