/*
 * Drives an FTDI USB-serial device through the FTD2XX_NET driver and exposes it as a non-seekable
 * Stream, so BaseStream returns the transport itself. The constructor closes the driver instance
 * it is handed and calls OpenConnection, which opens the device by serial number, configures the
 * line, and on failure retries after cycling the port and replacing the driver object. Read and
 * Write pass bytes straight to the driver, copying through a temporary array when an offset is
 * given. They throw when the driver fails, when a write comes up short, or when the 0x02 modem
 * status bit is set. CloseConnection lowers RTS and DTR before closing, and Dispose calls it.
 */
using System;
using System.Diagnostics;
using System.IO;
using FTD2XX_NET;

namespace RaldaRex.Devices.Common.TransportLayer
{
    class FtdiTransport : System.IO.Stream,IDeviceTransport, IDisposable
    {
        private FTDI device;

        private string serialNumber;
        
        private string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public void CyclePort()
        {
            // Acts on whatever device object is current, which OpenConnection may have replaced.
            device.CyclePort();
        }

        private bool _UseFlowControl;


        public void SetFlowControl(bool UseFlowControl)
        {
            FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
            // Storing the flag first lets OpenConnection apply the same setting again each time it
            // reopens the device; a failed set is only traced, never thrown.
            _UseFlowControl = UseFlowControl;
            if (UseFlowControl)
                status = device.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0x00, 0x00);
            else
                status = device.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x00, 0x00);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Trace.WriteLineIf(TraceManager.Switch.TraceError,
                                  "Failed to set FlowControl (error " + status.ToString() + ")");
            }
        }
        
        public FtdiTransport(FTDI driverInstance, string serialNumber, bool useFlowControl)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "FtdiTransport()");
            Trace.WriteLineIf(TraceManager.Switch.TraceVerbose, String.Format("SerialNum:{0},UseFlowCtrl:{1}",serialNumber,useFlowControl));
            SerialNumber = serialNumber;
            device = driverInstance;
            _UseFlowControl = useFlowControl;
            // Closing first leaves the handed-in instance unopened, so OpenConnection takes its
            // full open-and-configure branch rather than the already-open one.
            device.Close();
            OpenConnection();
            // Reads the COM port name once, after opening; ComPort keeps this value even if a
            // later reopen swaps the device object.
            device.GetCOMPort(out comPort);
            TraceManager.FunctionExit();
        }

        private string comPort;

        public string ComPort
        {
            get { return comPort; }
        }

        public Stream BaseStream
        {
            get
            {
                return this;
            }
        }

        public long AvailableBytes
        {
            get 
            {
                uint bytesAvailable = 0;
                // The driver's status is ignored here, so a failed query returns the starting
                // value 0.
                device.GetRxBytesAvailable(ref bytesAvailable);
                return bytesAvailable;
            }
        }

        public bool IsOpen
        {
            get { return device.IsOpen; }
        }

        public void OpenConnection()
        {
                      
            TraceManager.FunctionEntry(TraceLevel.Info, this, "OpenConnection()");
            // Counts failed attempts; the catch throws once the count passes 3, so the device is
            // tried four times in all before the last exception escapes.
            int numAttempts = 0;
            while (true)
            {
                try
                {
                    FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
                    // An already-open device is left as it is, without being configured again, and
                    // the loop ends.
                    if (!device.IsOpen)
                    {
                        //Open DEVICE
                        status = device.OpenBySerialNumber(SerialNumber);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {

                            string msg = "Failed to open device (error " + status.ToString() + ")";
                            Trace.WriteLineIf(TraceManager.Switch.TraceError, msg);
                            throw new Exception(msg);
                        }

                        // Each setup step throws on a non-OK status, which sends control to the
                        // catch below and starts the next attempt.
                        status = device.SetBaudRate(460800);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            string msg = "Failed to set Baud rate (error " + status.ToString() + ")";
                            Trace.WriteLineIf(TraceManager.Switch.TraceError, msg);
                            throw new Exception(msg);
                        }

                        // Sets 8 data bits and passes 0 for both the stop-bit and parity
                        // arguments.
                        status = device.SetDataCharacteristics(8, 0, 0);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            string msg = "Failed to set data characteristics (error " + status.ToString() + ")";
                            Trace.WriteLineIf(TraceManager.Switch.TraceError, msg);
                            throw new Exception(msg);
                        }

                        status = device.SetLatency(2);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            string msg = "Failed to set latency (error " + status.ToString() + ")";
                            Trace.WriteLineIf(TraceManager.Switch.TraceError, msg);
                            throw new Exception(msg);
                        }


                        status = device.InTransferSize(4096);
                        if (status != FTDI.FT_STATUS.FT_OK)
                        {
                            string msg = "Failed to set InTransferSize (error " + status.ToString() + ")";
                            Trace.WriteLineIf(TraceManager.Switch.TraceError, msg);
                            throw new Exception(msg);
                        }
                        SetFlowControl(_UseFlowControl);
                        // Unlike the steps above, the statuses of these calls are not checked, so
                        // they never trigger a retry; both timeouts are 5000.
                        device.SetTimeouts(5000, 5000); //Sets both Read and Write timeouts
                        // RTS and DTR are raised only after setup, and CloseConnection lowers them
                        // again before it closes the device.
                        device.SetRTS(true);
                        device.SetDTR(true);
                        break;
                    
                    }
                    else
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    // Recovery resets the hardware and then drops the driver object for a new one,
                    // so from this point on, device is no longer the instance given to the
                    // constructor.
                    device.CyclePort();
                    device.ResetDevice();
                    device.Close();
                    device = new FTDI();
                    if (++numAttempts > 3) throw ex;
                }
            }
            TraceManager.FunctionExit();
        }

        public void CloseConnection()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "CloseConnection()");
            if (device.IsOpen)
            {
                this.device.SetRTS(false);
                this.device.SetDTR(false);
                // A failed close is only traced, so callers see no error.
                FTDI.FT_STATUS status = device.Close();
                if (status != FTDI.FT_STATUS.FT_OK)
                {
                    Trace.WriteLineIf(TraceManager.Switch.TraceError, String.Format("FTDI device.Close() Error{0}", status));
                }
            }
            TraceManager.FunctionExit();
        }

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

        /// <summary>
        /// Flush does nothing, because Write hands its bytes to the driver at once.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Length
        {
            // Length, Position, Seek and SetLength all throw NotSupportedException, since the
            // device offers a byte stream with no position.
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
            UInt32 bytesRead = 0;
            byte[] readBuffer = buffer;
            // The driver's Read takes no offset, so with an offset it reads into a temporary array
            // of count bytes. For example, offset 10 and count 4 reads up to 4 bytes and copies
            // them to buffer[10..13]; with offset 0 the driver fills buffer directly.
            if (offset > 0 && count > 0)
                readBuffer = new byte[count];
            FTDI.FT_STATUS status = device.Read(readBuffer, (UInt32)count, ref bytesRead);
            if (status != FTDI.FT_STATUS.FT_OK)
                throw new Exception(String.Format("FTDI Read error {0}", status.ToString()));
            // Only bytesRead bytes are copied, so a short read leaves the rest of the target range
            // untouched.
            if (readBuffer != buffer)
                System.Buffer.BlockCopy(readBuffer, 0, buffer, offset, (int)bytesRead);

            byte modemStatus = 0;
            // The modem status is checked after every read, including reads that returned 0 bytes,
            // and the status of this query is ignored.
            device.GetModemStatus(ref modemStatus);
            if ((modemStatus & 0x02) != 0)
            {
                //probable overrun
                throw new Exception("Buffer overrun encountered");
            }

            Trace.WriteLineIf(TraceManager.Switch.TraceVerbose && bytesRead != 0,
                              String.Format("FtdiTranport.Read() got {0} bytes", bytesRead));
            // Returns the count the driver reported, which can be less than count.
            return (int)bytesRead;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override void  Write(byte[] buffer, int offset, int count)
        {
            UInt32 bytesWritten = 0;
            // Both paths check bytesWritten against count and throw; the offset path first copies
            // into a temporary buffer.
            if (offset == 0)
            {
                FTDI.FT_STATUS status = device.Write(buffer, count, ref bytesWritten);

                // A short write throws even when the driver status is OK, and the message then
                // carries that OK status.
                if (bytesWritten != count)
                {
                    throw new Exception(String.Format("FTDI Write error {0}", status.ToString()));
                }

            }
            else
            {
                // Copies count bytes starting at offset, so offset 3 and count 5 sends
                // buffer[3..7].
                byte[] offsetbuffer = new byte[count];
                System.Buffer.BlockCopy(buffer, offset, offsetbuffer, 0, count);
                FTDI.FT_STATUS status = device.Write(offsetbuffer, count, ref bytesWritten);

                if (bytesWritten != count)
                {
                    throw new Exception(String.Format("FTDI Write error {0}", status.ToString()));
                }
            }
        }

        /// <summary>
        /// Disposing closes the device handle, as CloseConnection does.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CloseConnection();
            base.Dispose(disposing);
        }

    }
}
