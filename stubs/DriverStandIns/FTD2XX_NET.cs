// Stand-in for the FTDI D2XX driver's .NET wrapper (FTD2XX_NET). No package serves it on this
// machine and there is no FTDI chip: each device of STANDIN_DEVICES shows as one chip (serial
// number: the device's name) whose bytes travel to the device's HOST:PORT over TCP. Only the
// members that the common library calls are here.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using StandIns;

namespace FTD2XX_NET
{
    /// <summary>
    /// One FTDI handle: enumerates the stand-in chips, opens one by serial number and moves its bytes.
    /// </summary>
    public class FTDI
    {
        #region Enums and Nested Types

        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public enum FT_FLOW_CONTROL
        {
            FT_FLOW_NONE,
            FT_FLOW_RTS_CTS
        }

        /// <summary>
        /// What the driver knows of one chip.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
        }

        #endregion

        #region Private Data Members
        private TcpClient client;
        private NetworkStream stream;
        private string comPort;
        private uint readTimeout = 5000;
        #endregion

        #region Public Properties
        public bool IsOpen
        {
            get { return client != null; }
        }
        #endregion

        #region Enumeration
        public FT_STATUS GetNumberOfDevices(ref UInt32 numDevs)
        {
            numDevs = (UInt32)StandInDevices.All().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the given array with a fresh node per chip, up to the array's length.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var devices = StandInDevices.All();
            for (int i = 0; i < devicelist.Length && i < devices.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { SerialNumber = devices[i].Name };
            return FT_STATUS.FT_OK;
        }
        #endregion

        #region Open and Close
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (IsOpen)
                Close();
            var devices = StandInDevices.All();
            int index = devices.FindIndex(d => d.Name == serialnumber);
            if (index < 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                client = devices[index].Connect();
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            stream = client.GetStream();
            comPort = "COM" + (index + 1);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            client.Close();
            client = null;
            stream = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = comPort;
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Re-enumerates the chip: the link to the device is dropped.
        /// </summary>
        public FT_STATUS CyclePort()
        {
            return Close();
        }

        public FT_STATUS ResetDevice()
        {
            return OpenStatus();
        }
        #endregion

        #region Settings
        /// <summary>
        /// The line settings have no effect on a TCP link; they succeed on an open chip.
        /// </summary>
        public FT_STATUS SetBaudRate(UInt32 BaudRate) { return OpenStatus(); }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) { return OpenStatus(); }

        public FT_STATUS SetLatency(byte Latency) { return OpenStatus(); }

        public FT_STATUS InTransferSize(UInt32 InTransferSize) { return OpenStatus(); }

        public FT_STATUS SetFlowControl(FT_FLOW_CONTROL FlowControl, byte Xon, byte Xoff) { return OpenStatus(); }

        public FT_STATUS SetRTS(bool Enable) { return OpenStatus(); }

        public FT_STATUS SetDTR(bool Enable) { return OpenStatus(); }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            readTimeout = ReadTimeout;
            return OpenStatus();
        }

        /// <summary>
        /// No modem line reports an error on a TCP link.
        /// </summary>
        public FT_STATUS GetModemStatus(ref byte ModemStatus)
        {
            ModemStatus = 0;
            return OpenStatus();
        }
        #endregion

        #region Data
        public FT_STATUS GetRxBytesAvailable(ref UInt32 RxQueue)
        {
            RxQueue = IsOpen ? (UInt32)client.Available : 0;
            return OpenStatus();
        }

        /// <summary>
        /// Reads until numBytesToRead bytes have arrived or the read timeout passes.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            numBytesRead = 0;
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                while (numBytesRead < numBytesToRead && watch.ElapsedMilliseconds < readTimeout)
                {
                    if (client.Available == 0)
                    {
                        System.Threading.Thread.Sleep(1);
                        continue;
                    }
                    numBytesRead += (UInt32)stream.Read(dataBuffer, (int)numBytesRead, (int)(numBytesToRead - numBytesRead));
                }
            }
            catch (System.IO.IOException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref UInt32 numBytesWritten)
        {
            numBytesWritten = 0;
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                stream.Write(dataBuffer, 0, numBytesToWrite);
            }
            catch (System.IO.IOException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            numBytesWritten = (UInt32)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
        #endregion

        private FT_STATUS OpenStatus()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}
