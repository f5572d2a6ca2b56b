using System;
using System.Text;
using System.IO;
using System.Threading;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// This class abstracts the link between the Client API and the attached device
    /// </summary>
    internal class HardwareLinkHandler : IDisposable
    {
        EventWaitHandle ResponseWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        DeviceDataPacket lastResponsePacket = new DeviceDataPacket();
        EventWaitHandle StopListeningSignal = new EventWaitHandle(false, EventResetMode.AutoReset);
        internal const byte PacketSyncByte = 0xF0;
        bool usesChecksum = true;
        
        bool usesResponseBit = true;
        IDeviceTransport transportLayer;

        /// <summary>
        /// Indicates whether the Listener Thread is idle -- i.e. it received no bytes on its last read
        /// </summary>
        internal bool isListenerIdle = true;

        /// <summary>
        /// This buffer holds data read in by the ListenForData thread.
        /// </summary>
        byte[] dataBuffer = new byte[65539];
        /// <summary>
        /// This buffer will hold the raw bytes that make up the last packet received from the device.
        /// It is used for data recording
        /// </summary>
        byte[] lastRawPacket = new byte[65539];
        DeviceDataPacket currentPacket = new DeviceDataPacket() { Data = new byte[256] };			

        #region Constructor and Destructosr
        internal HardwareLinkHandler(IDeviceTransport transport)
        {
            TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "HardwareLinkHandler()");            
            this.TransportLayer = transport;
            TraceManager.FunctionExit();
        }
        #endregion

        #region Device Connection
        /// <summary>
        /// Opens a connection to the attached Silabs Device
        /// </summary>
        public void Open()
        {
            TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "Open()");
            
            if (!this.TransportLayer.IsOpen)
                this.TransportLayer.OpenConnection();

            TraceManager.FunctionExit();
        }


        /// <summary>
        /// Closes the CommPort, kills the EventListener thread.
        /// </summary>
        internal void Close()
        {
            TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "Close()");

            StopListenerThread();
            
            transportLayer.CloseConnection();
           
            TraceManager.FunctionExit();
        }
        #endregion

        #region Start/Stop Listening

        /// <summary>
        /// Starts an *instance* of the ListenForData thread. If the thread already exists and is running it does nothing.
        /// </summary>
        public void StartListening()
        {
            if (ListenThread == null || !ListenThread.IsAlive)
            {
                ListenThread = new Thread(ListenForData);
                ListenThread.Name = "HWL Listener";
                ListenThread.IsBackground = true;
                ListenThread.Priority = ThreadPriority.Highest;
                // The signal is reset before Start, so a Set left over from an earlier stop does
                // not end the new thread at once.
                StopListeningSignal.Reset();
                ListenThread.Start();

            }
            // The flush runs whether or not a new thread was started.
            transportLayer.BaseStream.Flush();
        }

        /// <summary>
        /// Stops the ListenForData thread from running and waits for it to completely stop before returning
        /// </summary>
        public void StopListenerThread()
        {
            StopListeningSignal.Set();
            if (ListenThread != null)
            {
                // This busy-waits until the thread exits. The thread checks the stop signal every
                // 5 ms between reads, so the wait is bounded by the time ProcessData takes to
                // return.
                while (ListenThread.IsAlive)
                    Thread.Sleep(1);
            }
        }
        #endregion

        #region Send Commands

        #region Properties

        /// <summary>
        /// Gets and sets a flag to indicate that this packet response check the checksum of the response packet
        /// </summary>
        public bool UsesChecksum
        {
            get { return usesChecksum; }
            set { usesChecksum = value; }
        }

        /// <summary>
        /// Gets and sets whether the packet will contain the Device Response bit in the packet header
        /// </summary>
        public bool UsesResponseBit
        {
            get { return usesResponseBit; }
            set { usesResponseBit = value; }
        }


        #endregion
        /// <summary>
        /// Sends the current command and waits for the device response or until the timeout elapses. 
        ///	Once the device responds, the response packet is returned. 
        ///	If no response is received before the timeout, a TimeoutException is thrown
        /// </summary>
        /// <param name="command">The <see cref="DeviceDataPacket"/> to send.</param>
        /// <param name="timeoutMilliseconds">The time to wait for a response, in milliseconds.</param>
        /// <returns>A <see cref="DeviceDataPacket"/> containing the response packet.</returns>
        public DeviceDataPacket SendCommand(DeviceDataPacket command, int timeoutMilliseconds)
        {
            // Both send paths read the reply with checksums off. The caller's setting is put back
            // afterwards, also when a send path throws.
            bool checksum = usesChecksum; //save its value for later, as this function should not be dependent on the value of checksum
            usesChecksum = false; //overriden by this function

            DeviceDataPacket response;
            // A BaseStation transport needs the wrapped frame built by
            // SendCommandThroughBaseStation. Every other transport gets a plain frame.
            try
            {
                if (this.TransportLayer is BaseStation)
                    response = SendCommandThroughBaseStation(command, timeoutMilliseconds);
                else
                    response = SendDirectCommand(command, timeoutMilliseconds);
            }
            finally
            {
                usesChecksum = checksum; //restore the value of checksum from before this function was called.
            }

            return response;
        }

        /// <summary>
        /// Sends the current command and waits for the device response.
        /// <seealso cref="HardwareLinkHandler.SendCommand(DeviceDataPacket,int)"/>
        /// </summary>
        /// <param name="command">The <see cref="DeviceDataPacket"/> to send.</param>
        /// <returns>A <see cref="DeviceDataPacket"/> containing the response packet.</returns>
        /// <exception cref="TimeoutException">If no response is received before the timeout.</exception>
        public DeviceDataPacket SendCommand(DeviceDataPacket command)
        {
            return SendCommand(command, 5500);
        }

        /// <summary>
        /// Same as <see cref="HardwareLinkHandler.SendCommand(DeviceDataPacket,int)"/> except that up to maxRetries attempts are
        /// made to successfully execute a command.
        /// </summary>
        /// <param name="commandPacket">The command to execute.</param>
        /// <param name="maxRetries">The maximum number of times to retry the command.</param>
        /// <param name="timeoutMilliSeconds">A timeout (in milliseconds) for each of the maxRetries attempts.</param>
        /// <returns>A <see cref="DeviceDataPacket"/> containing the device response.</returns>
        public DeviceDataPacket SendCommand(DeviceDataPacket commandPacket, int maxRetries, int timeoutMilliSeconds)
        {
            if (TraceManager.Switch.TraceVerbose)
                TraceManager.FunctionEntry(this, "SendCommand(DeviceDataPacket commandPacket, int maxRetries, int timeoutMilliSeconds)");

            int retries = 0;
            DeviceDataPacket responsePacket;
            while (true)
            {
                try
                {
                    responsePacket = SendCommand(commandPacket, timeoutMilliSeconds);

                    if (responsePacket.Command == DeviceDataPacket.DeviceCommand.NegativeAck)
                    {
                        System.Diagnostics.Trace.WriteLineIf(TraceManager.Switch.TraceError, "Device Nacked Command!");
                        throw new ApplicationException("Device Nacked Command!");
                    }
                    break;
                }
                catch (Exception)
                {
                    // Each failure waits 50 ms. With maxRetries of 0 or 1, the first failure is
                    // rethrown.
                    Thread.Sleep(50);
                    if (++retries >= maxRetries)
                    {
                        System.Diagnostics.Trace.WriteLineIf(TraceManager.Switch.TraceError, "Error: Max Retries Reached!");
                        throw;
                    }
                }
            }
            if (TraceManager.Switch.TraceVerbose)
                TraceManager.FunctionExit();

            return responsePacket;
        }

        /// <summary>
        /// Performs the real work of SendCommand
        /// </summary>
        /// <param name="command">The <see cref="HardwareLinkHandler.SendCommand(DeviceDataPacket,int)"/> parameter.</param>
        /// <param name="timeout">The <see cref="HardwareLinkHandler.SendCommand(DeviceDataPacket,int)"/> parameter.</param>
        /// <returns></returns>
        private DeviceDataPacket SendDirectCommand(DeviceDataPacket command, int timeout)
        {
            if (TraceManager.Switch.TraceVerbose)
                TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "SendDirectCommand()");

            if (TraceManager.Switch.TraceVerbose && command.Data != null)
            {
                System.Diagnostics.Trace.WriteIf(TraceManager.Switch.TraceVerbose, command.Command.ToString());
                System.Diagnostics.Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, " Cmd Data = " + BitConverter.ToString(command.Data));
            }

            // The handle is reset before the write, so a reply parsed by a listener that is
            // already running still wakes the wait below.
            ResponseWaitHandle.Reset();
            lock (TransportLayer)
            {
                if (!TransportLayer.IsOpen)
                    TransportLayer.OpenConnection();

                // Frame layout: the sync byte, then the header (command in the high nibble, length
                // in bits 0 to 2, response flag in bit 3). A single length byte follows only when
                // the header length field is 6, which happens for payloads of 6 or more bytes. The
                // length byte is a byte cast, so payloads over 255 bytes wrap.
                TransportLayer.BaseStream.WriteByte(PacketSyncByte);
                byte headerByte = (byte)command.Command;
                bool needsLongLength = false;
                if (command.Length < 6)
                    headerByte |= (byte)command.Length;
                else
                {
                    headerByte |= 0x06;
                    needsLongLength = true;
                }
                if (command.IsResponsePacket)
                    headerByte |= 0x08;
                TransportLayer.BaseStream.WriteByte(headerByte);

                if (needsLongLength)
                    TransportLayer.BaseStream.WriteByte((byte)command.Length);

                if (command.Data != null && command.Length > 0)
                    TransportLayer.BaseStream.Write(command.Data, 0, command.Length);

                TransportLayer.BaseStream.Flush();
            } //end lock(TransportLayer)

            StartListening();

            // A response packet needs no reply, so the sent packet itself is returned at once.
            if (command.IsResponsePacket)
            {
                return command;
            }

            // A timeout of 0 means send only. The caller gets null instead of a reply.
            if (timeout == 0)
                return null;

            if (!ResponseWaitHandle.WaitOne(timeout, false)) //wait until a response is received
                throw new TimeoutException("Did not receive a response to command");

            lock (LastResponsePacket)
            {
                if (TraceManager.Switch.TraceVerbose && LastResponsePacket.Data != null)
                {
                    System.Diagnostics.Trace.WriteIf(TraceManager.Switch.TraceVerbose, LastResponsePacket.Command.ToString());
                    System.Diagnostics.Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, " Resp Data = " + BitConverter.ToString(LastResponsePacket.Data));
                }
                TraceManager.FunctionExit();
                // A copy is returned, so the listener can replace LastResponsePacket without
                // changing what the caller holds.
                return new DeviceDataPacket(LastResponsePacket);
            }
        }

        private DeviceDataPacket SendCommandThroughBaseStation(DeviceDataPacket command, int timeout)
        {
            TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "SendCommandThroughBaseStation()");
            byte[] destinationId = null;
            byte headerByte = (byte)DeviceDataPacket.DeviceCommand.PassThroughCommand;
            BaseStation baseStation = this.TransportLayer as BaseStation;

            lock(TransportLayer)
            {
                if(!TransportLayer.IsOpen)
                    this.TransportLayer.OpenConnection();

                // The listener is stopped while the frame is written and restarted after, so the
                // outer frame goes out with no concurrent reader.
                StopListenerThread();

                TransportLayer.BaseStream.WriteByte(PacketSyncByte);
                // The outer length covers the two destination id bytes plus the inner header and
                // payload, and an extra length byte when the payload is 6 or more. For example, a
                // 3-byte payload gives 2 + 1 + 3 = 6, and an 8-byte payload gives 2 + 1 + 1 + 8 =
                // 12.
                int pktLength;
                if (command.Length < 6)
                    pktLength = command.Length + 3;
                else
                    pktLength = command.Length + 4;

                destinationId = (byte[])baseStation.Id.Clone();
                // A copy of the id is reversed, so the destination is the same on every command.
                // The first two bytes are then written as the destination.
                Array.Reverse(destinationId);
                // The pass-through command with length field 6 always sends an explicit outer length byte.
                headerByte |= 0x06;

                TransportLayer.BaseStream.WriteByte(headerByte);
                TransportLayer.BaseStream.WriteByte((byte)pktLength);
                TransportLayer.BaseStream.Write(destinationId, 0, 2);

                byte deviceByte = (byte)command.Command;
                if (command.Length < 6)
                    deviceByte |= (byte)command.Length;
                else
                    deviceByte |= 6;

                TransportLayer.BaseStream.WriteByte(deviceByte);

                if (command.Length >= 6)
                    TransportLayer.BaseStream.WriteByte((byte)command.Length);

                TransportLayer.BaseStream.Write(command.Data, 0, command.Length);
                TransportLayer.BaseStream.Flush();
                TraceManager.FunctionExit();
            } //end lock(TransportLayer)

            ResponseWaitHandle.Reset();
            StartListening();             

            if (!ResponseWaitHandle.WaitOne(timeout, false)) //wait until a response is received
            {
                throw new TimeoutException("Did not receive a response to command");                
            }
            lock (LastResponsePacket)
            {
                return new DeviceDataPacket(LastResponsePacket);
            }
        }

        /// <summary>
        /// Sends the current command and does not wait for the response.
        /// </summary>
        /// <param name="command">The <see cref="DeviceDataPacket"/> to send.</param>
        public void SendPredeterminedLengthPacket(DeviceDataPacket command)
        {
            lock (TransportLayer)
            {
                if (!TransportLayer.IsOpen)
                    TransportLayer.OpenConnection();

                byte headerByte = (byte)command.Command;
                // Length field 7 tells the receiver to use the length set by a previous
                // PacketLength packet, so no length byte is sent.
                headerByte |= 0x07;
                if (UsesChecksum)
                    AddChecksum(command, headerByte);

                // A new PacketLength packet is sent only when the size differs from the last one
                // sent. This avoids repeating it for every packet. The length compared is taken
                // after AddChecksum, so with checksums on it includes the 2 checksum bytes.
                if (_lastSentPredeterminedPacketLength != command.Length)
                {
                    SendPacketLength(Convert.ToUInt16(command.Length));
                    _lastSentPredeterminedPacketLength = command.Length;
                }

                TransportLayer.BaseStream.WriteByte(PacketSyncByte);
                TransportLayer.BaseStream.WriteByte(headerByte);

                if (command.Data != null && command.Length > 0)
                    TransportLayer.BaseStream.Write(command.Data, 0, command.Length);

                TransportLayer.BaseStream.Flush();
            }
        }

        private void AddChecksum(DeviceDataPacket packet, byte headerByte)
        {
            // The checksum is a 16-bit wrapping sum of the sync byte, the header and the data. It
            // is appended big-endian after the data, for example a sum of 0x0123 is appended as
            // 0x01 0x23.
            ushort checksum = 0;
            byte[] newData = new byte[packet.Data.Length + 2];
            Array.Copy(packet.Data, newData, packet.Data.Length);

            checksum += PacketSyncByte;
            checksum += headerByte;
            foreach (byte b in packet.Data)
                checksum += b;

            byte[] checksumData = BitConverter.GetBytes(checksum);
            Array.Reverse(checksumData);

            // This writes at packet.Length, which is assumed to equal Data.Length before the array
            // grows.
            Buffer.BlockCopy(checksumData, 0, newData, packet.Length, 2);

            packet.Data = newData;
        }


        /// <summary>
        /// Sends the number of bytes that 'command packets' will have
        /// </summary>
        public void SendPacketLength(ushort packetLength)
        {
            {
                TransportLayer.BaseStream.WriteByte(PacketSyncByte);
                byte headerByte = (byte)DeviceDataPacket.DeviceCommand.PacketLength;

                TransportLayer.BaseStream.WriteByte(headerByte);

                // BitConverter is little-endian on these platforms, so reversing puts the length
                // high byte first. For example, 300 is sent as 0x01 0x2C.
                byte[] lengthBytes = BitConverter.GetBytes(packetLength);
                Array.Reverse(lengthBytes);
                TransportLayer.BaseStream.Write(lengthBytes, 0, 2);

                // calculate checksum
                if (UsesChecksum)
                {
                    // The checksum is written high byte first, matching what the parser expects.
                    ushort checksum = (ushort)(PacketSyncByte + headerByte + lengthBytes[0] + lengthBytes[1]);
                    byte[] checksumBytes = BitConverter.GetBytes(checksum);
                    TransportLayer.BaseStream.WriteByte(checksumBytes[1]);
                    TransportLayer.BaseStream.WriteByte(checksumBytes[0]);
                }
            }
        }

        
        #endregion

        #region RawDataRecording

        internal bool IsRecordingRawData
        {
            get { return isRecordingRawData; }
            set { isRecordingRawData = value; }
        }

        /// <summary>
        /// Set the HWL to record every packet it reads to a file
        /// </summary>
        /// <param name="fileName">The filename to save the data into</param>     
        internal void RecordRawData(string fileName, RecordingHeader header)
        {
            if (!IsRecordingRawData)
            {
                // FileMode.Create overwrites an existing file. The header is written before any
                // packet.
                RecordingStream = new FileStream(fileName, FileMode.Create);
                RawDataWriter = new BinaryWriter(RecordingStream);
                RawDataWriter.Write(header.GetHeaderBytes());
                IsRecordingRawData = true;
            }
            else
                throw new Exception("Already recording raw device data");
        }
        #endregion        

        #region Internal Variables

        
        internal bool IsListenerIdle { get { return isListenerIdle; } }

        #endregion

        private void ListenForData(object state)
        {
            // Parser state restarts with each new listener thread, so a packet cut off by a stop
            // is discarded.
            rawPacketIndex = 0;
            receivedChecksum = 0;
            calculatedChecksum = 0;
            parserState = PacketParserState.SyncByte;


            try
            {
                while (true)
                {
                    // This polls every 5 ms. The auto-reset signal is consumed by the single wait
                    // that sees it.
                    if (StopListeningSignal.WaitOne(5, false))
                        break;
                    else
                        ProcessData();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("ListenForData threw an Exception: " + ex.ToString());
            }
        }

        internal void ProcessData()
        {
            int bytesRead = 0;
            //reads any data available on the transport, assembles and validates device messages
            //	invokes the device data callback when a message is successfully assembled
            //	invokes the bad packet handler when an invalid data message is received
            try
            {
                long availableBytes = TransportLayer.AvailableBytes;
                // The available count is clamped to the int range and to the buffer size, so a
                // single read never overflows dataBuffer.
                if (availableBytes > Int32.MaxValue)
                    availableBytes = Int32.MaxValue;
                int bytesToRead = Math.Min((int)availableBytes, dataBuffer.Length);

                if (bytesToRead > 0)
                    bytesRead = TransportLayer.BaseStream.Read(dataBuffer, 0, bytesToRead);
                
                // The listener counts as idle only when a read returned no bytes.
                isListenerIdle = (bytesRead == 0);

                System.Diagnostics.Trace.WriteLineIf(TraceManager.Switch.TraceVerbose && (!isListenerIdle),
                    "ListenForData Read = " + BitConverter.ToString(dataBuffer, 0, bytesRead));
                for (int index = 0; index < bytesRead; index++) //parse the packet byte by byte
                {
                    byte data = dataBuffer[index];
                    switch (parserState)
                    {
                        case PacketParserState.SyncByte:
                            if (data == PacketSyncByte)
                            {
                                parserState = PacketParserState.Header;
                                currentDataIndex = 0;
                                lengthTemp = 0;
                                calculatedChecksum = data;
                            }
                            // Every byte seen while hunting resets the raw capture. When a sync
                            // byte is found, it becomes the first byte of the recorded packet.
                            rawPacketIndex = 0;
                            lastRawPacket[rawPacketIndex++] = data;
                            break;

                        case PacketParserState.Header:
                            //Header byte
                            //  bit0-2   = data length
                            //      6 means a length byte follows, 7 means the predetermined packet length is used
                            //  bit3     = response packet flag
                            //  bit4-7   = command
                            //                  
                            lastRawPacket[rawPacketIndex++] = data;
                            calculatedChecksum += data;
                            // The high nibble is the command and the low nibble holds the length
                            // and response flag. This mask assumes every command value has zero
                            // low bits.
                            currentPacket.Command = (DeviceDataPacket.DeviceCommand)(data & 0xf0);
                            if (currentPacket.Command == DeviceDataPacket.DeviceCommand.PacketLength)
                                parserState = PacketParserState.GetLongLengthHigh;
                            else
                            {
                                int length = data & 0x07;
                                // When the response bit is not in use, every incoming packet is
                                // treated as a response. The flag then reverts to true after one
                                // header, so clearing UsesResponseBit affects only the next packet
                                // parsed.
                                currentPacket.IsResponsePacket = (((data & 0x08) == 0x08) || (!usesResponseBit));
                                usesResponseBit = true; //always assume true unless told otherwise by the user

                                if (length > 5)
                                {
                                    if (length == 6)
                                        parserState = PacketParserState.Length;
                                    else
                                    {   //length == 7
                                        // A header length field of 7 takes its payload size from
                                        // the last PacketLength packet, so that packet must be
                                        // parsed before any length-7 packet arrives. With
                                        // checksums on, the predetermined length includes the two
                                        // trailing checksum bytes, so the data array is two bytes
                                        // shorter: for example, 10 gives 8 data bytes.
                                        UInt32 dataLength = (UsesChecksum ? _predeterminedPacketLength - 2 : _predeterminedPacketLength);
                                        currentPacket.Data = new byte[dataLength];
                                        parserState = PacketParserState.Data;
                                    }
                                }
                                else if (length == 0)
                                {
                                    //this is an Ack/Nack response packet
                                    if (currentPacket.IsResponsePacket)
                                    {
                                        // Length 0 is an Ack/Nack with no payload and no checksum.
                                        // Only responses are kept, and parsing returns to sync at
                                        // once.
                                        lock (LastResponsePacket)
                                        {
                                            currentPacket.Data = null;
                                            LastResponsePacket = new DeviceDataPacket(currentPacket);
                                            ResponseWaitHandle.Set();
                                        }
                                    }
                                    parserState = PacketParserState.SyncByte;
                                }
                                else
                                {
                                    // A short length in the header counts the two checksum bytes
                                    // as well. So a header length of 5 gives 3 data bytes, and a
                                    // length of 1 becomes -1, which is reported as a bad packet.
                                    if (UsesChecksum)
                                        length = length - 2;
                                    if (length < 0)
                                    {
                                        OnBadPacket(parserState);
                                        parserState = PacketParserState.SyncByte;
                                    }
                                    else
                                    {
                                        currentPacket.Data = new byte[length];
                                        parserState = PacketParserState.Data;
                                    }
                                }
                            }
                            break;

                        case PacketParserState.GetLongLengthHigh:
                            calculatedChecksum += data;
                            lastRawPacket[rawPacketIndex++] = data;
                            // The packet length travels most significant byte first: bytes 0x01
                            // 0x2C give 300.
                            lengthTemp = (UInt32)(data) << 8;
                            parserState = PacketParserState.GetLongLengthLow;
                            break;

                        case PacketParserState.GetLongLengthLow:
                            calculatedChecksum += data;
                            lastRawPacket[rawPacketIndex++] = data;
                            lengthTemp |= (UInt32)(data);

                            if (UsesChecksum)
                                parserState = PacketParserState.Checksum1;
                            else
                            {
                                // Without checksums, a PacketLength packet ends after its two
                                // length bytes, so the new predetermined length applies at once.
                                _predeterminedPacketLength = lengthTemp;
                                lengthTemp = 0;
                                parserState = PacketParserState.SyncByte;
                            }
                            break;

                        case PacketParserState.Length:
                            //Length byte
                            //  bit0-7   = packet length. 
                            lastRawPacket[rawPacketIndex++] = data;
                            // The length byte, like the short length, counts the checksum bytes
                            // when checksums are on. A byte of 2 or less leaves no payload, so the
                            // packet is dropped and parsing goes back to looking for a sync byte
                            // without raising a bad-packet event.
                            int payloadLength = UsesChecksum ? data - 2 : data;
                            if (payloadLength <= 0)
                                parserState = PacketParserState.SyncByte;
                            else
                            {
                                currentPacket.Data = new byte[payloadLength];
                                parserState = PacketParserState.Data;
                                calculatedChecksum += data;

                                if (payloadLength == 0)
                                {
                                    parserState = PacketParserState.SyncByte;
                                }
                            }
                            break;

                        case PacketParserState.Data:
                            lastRawPacket[rawPacketIndex++] = data;
                            try
                            {
                                // An index past the end of the data array drops the packet
                                // silently and resumes hunting for a sync byte. The continue skips
                                // the checksum update for this byte.
                                currentPacket.Data[currentDataIndex++] = data;
                            }
                            catch (IndexOutOfRangeException)
                            {
                                parserState = PacketParserState.SyncByte;
                                continue;
                            }
                            calculatedChecksum += data;
                            if (currentDataIndex == currentPacket.Length)
                            {
                                // Response packets wake the waiting sender and do not reach
                                // DataMessageReceived. Without checksums, other packets are
                                // recorded and announced here. With checksums, that waits until
                                // Checksum2 has verified the packet.
                                if (currentPacket.IsResponsePacket)
                                {
                                    lock (LastResponsePacket)
                                    {
                                        LastResponsePacket = new DeviceDataPacket(currentPacket);
                                        // The handle is set inside the lock, so a waiting sender
                                        // copies a packet that has already been fully replaced.
                                        ResponseWaitHandle.Set();
                                    }
                                } //if (currentPacket.IsResponsePacket)                   
                                else if (!UsesChecksum)
                                {
                                    if (IsRecordingRawData)
                                        WriteRawPacket(lastRawPacket, rawPacketIndex);

                                    SendPacketNotification(currentPacket);
                                }

                                if (UsesChecksum)
                                    parserState = PacketParserState.Checksum1;
                                else
                                    parserState = PacketParserState.SyncByte;
                            }
                            break;

                        case PacketParserState.Checksum1:
                            lastRawPacket[rawPacketIndex++] = data;
                            // The checksum arrives high byte first and is compared to the 16-bit
                            // sum of every byte from the sync byte onward. That sum wraps modulo
                            // 65536.
                            receivedChecksum = (UInt16)(data << 8);
                            parserState = PacketParserState.Checksum2;
                            break;

                        case PacketParserState.Checksum2:
                            lastRawPacket[rawPacketIndex++] = data;
                            receivedChecksum |= data;
                            if (calculatedChecksum == receivedChecksum)
                            {
                                if (IsRecordingRawData)
                                    WriteRawPacket(lastRawPacket, rawPacketIndex);

                                // A nonzero lengthTemp means this checksum closed a PacketLength
                                // packet. That packet updates the predetermined length and is not
                                // passed on as data. The new length takes effect only after its
                                // checksum matches.
                                if (lengthTemp > 0)
                                {
                                    _predeterminedPacketLength = lengthTemp;
                                    lengthTemp = 0;
                                }
                                else
                                    SendPacketNotification(currentPacket);
                            } // if(calculatedChecksum == receivedChecksum)						
                            else
                                OnBadPacket(parserState);
                            parserState = PacketParserState.SyncByte;

                            break;
                        default:
                            throw new ApplicationException("Unsupported packet parse state");
                    } // switch
                } // for
            } //try
            catch (Exception)
            {
            }
        }
        private DeviceDataPacket LastResponsePacket
        {
            get { return lastResponsePacket; }
            set { lastResponsePacket = value; }
        }


        private void WriteRawPacket(byte[] lastRawPacket, int rawPacketIndex)
        {
            try
            {
                // A write failure stops recording. If no RecordingFailure handler is attached, the
                // exception is rethrown on the listener thread, where ProcessData discards it.
                lock (RawDataWriter)
                {
                    // Checked again under the lock, since StopRecording may have closed the writer.
                    if (IsRecordingRawData)
                        RawDataWriter.Write(lastRawPacket, 0, rawPacketIndex);
                }
            }
            catch (Exception ex)
            {
                //Exceptions here are possible when the calling thread has aborted due to a long timeout
                //we need to simply recover and continue

                try
                {
                    RecordingStream.Dispose();
                }
                catch (SystemException) // ExternalException, IOException and ArgumentException
                {
                    // If Dispose itself fails, the stream's finalizer is suppressed so it does not
                    // retry the failed close later.
                    GC.SuppressFinalize(RecordingStream);
                }
                KillRecording();
                if (RecordingFailure != null)
                {
                    UnhandledExceptionEventArgs args = new UnhandledExceptionEventArgs(ex, false);
                    RecordingFailure(this, args);
                }
                else
                {
                    throw ex;
                }
            }
        }

        /// <summary> 
        /// Send Packet notification if applicable
        /// </summary>	
        private void SendPacketNotification(DeviceDataPacket currentPacket)
        {
            if (DataMessageReceived != null)
                DataMessageReceived(currentPacket);
        }

        /// <summary> 
        /// A bad packet was received
        /// </summary>	
        private void OnBadPacket(PacketParserState state)
        {
            if (BadPacketReceived != null)
                BadPacketReceived(this, state.ToString());
        }

        #region Delegates
        /// <summary>
        /// Called when a packet is received.
        /// </summary>
        /// <param name="packet">The <see cref="DeviceDataPacket"/> that was received.</param>
        public delegate void DataReceivedHandler(DeviceDataPacket packet);
        /// <summary>
        /// Called when a corrupt packet is received continuing if there's an error in the received data.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="context">The state of miss-parsed packet.</param>
        public delegate void BadPacketHandler(object sender, string context);
        #endregion

        #region Events

        /// <summary>
        /// Fired when each time a packet is receievd.
        /// </summary>
        public event DataReceivedHandler DataMessageReceived;

        /// <summary>
        /// Fired when a bad packet is discarded.
        /// </summary>
        public event BadPacketHandler BadPacketReceived;

        /// <summary>
        /// An EventHandler that is invoked when an exception is encountered while recording,
        /// such as when a record file is corrupted, unexpectedly gets deleted, or the computer 
        /// storage drive is full
        /// </summary>
        public event EventHandler<UnhandledExceptionEventArgs> RecordingFailure;

        #endregion



        #region Device Parser

        internal enum PacketParserState
        {
            SyncByte,
            Header,
            Command,
            Length,
            Data,
            Checksum1,
            Checksum2,
            GetLongLengthHigh,
            GetLongLengthLow
        }

        BinaryWriter RawDataWriter;

        FileStream RecordingStream;

        bool isRecordingRawData;

        Thread ListenThread;


        int currentDataIndex;
        int rawPacketIndex;
        UInt16 receivedChecksum;
        UInt16 calculatedChecksum;

        /// <summary>
        /// Length of the packets sent with a predetermined length
        /// </summary>        
        UInt32 _predeterminedPacketLength;

        /// <summary>
        /// The length a PacketLength packet carries, kept across reads until its packet ends
        /// </summary>
        UInt32 lengthTemp;

        PacketParserState parserState;

        int _lastSentPredeterminedPacketLength;


        #endregion

        internal IDeviceTransport TransportLayer
        {
            get { return transportLayer; }
            set { transportLayer = value; }
        }



        #region Public Interface
        ~HardwareLinkHandler()
        {
            TraceManager.FunctionEntry(System.Diagnostics.TraceLevel.Info, this, "~HardwareLinkHandler()");
            // The finalizer runs on the finalizer thread, and the objects it uses may already have
            // been finalized.
            if (IsRecordingRawData)
            {
                RawDataWriter.Flush();
                RawDataWriter.Close();
            }
            Close();
            TraceManager.FunctionExit();
        }

        private void KillRecording()
        {
            IsRecordingRawData = false;
        }

        /// <summary>
        /// Stop the HWL from recording its raw data packet to a file
        /// </summary>
        internal void StopRecording()
        {
            if (IsRecordingRawData)
            {
                // The flag is cleared before the lock, so the listener stops writing new packets
                // while the writer closes.
                IsRecordingRawData = false;
                lock (RawDataWriter)
                {
                    RawDataWriter.Flush();
                    RawDataWriter.Close();
                }
            }
            else
                throw new Exception("Not currently recording.");
        }
        #endregion

        #region IDisposable Implementation
        public void Dispose()
        {
            if (ListenThread != null)
                if (ListenThread.IsAlive)
                    StopListenerThread();
            TransportLayer.Dispose();
            // Dispose stops the listener, disposes the transport and closes a recording in
            // progress.
            if (IsRecordingRawData)
                StopRecording();
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
