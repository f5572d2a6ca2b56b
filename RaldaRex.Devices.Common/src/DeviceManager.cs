/*
 * Finds data acquisition devices over FTDI USB, serial ports, TCP, Bluetooth and paired base
 * stations, and builds virtual devices that replay recorded files. The live paths follow one
 * pattern: wrap a transport in a HardwareLinkHandler, probe it with a short-lived GenericDevice to
 * learn the device name and usually the type, dispose that probe, then hand the same handler to
 * the abstract CreateSpecificDevice so the subclass returns its concrete T. Enumeration lists
 * directly attached FTDI devices first and passes their serial numbers on, so the base station
 * sweep does not probe the same chips again.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;
using RaldaRex.Devices.Common.TransportLayer;
using System.IO;
using System.Diagnostics;

namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// Generic over T so each device family's manager returns its own device class while sharing
    /// the discovery logic; CreateSpecificDevice is the one member a subclass must supply.
    /// </summary>
    public abstract class DeviceManager<T> : IDeviceManager<T> where T : DaqDevice
    {

        #region IDeviceManager Members

        public virtual IEnumerable<T> GetDevices()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "GetDevices()");
            // The whole enumeration is drained into a list, so every FTDI probe and the base
            // station sweep have finished before the caller gets the result.
            List<T> deviceList = new List<T>();
            foreach (T device in EnumerateDevices())
            {
                deviceList.Add(device);
            }
            TraceManager.FunctionExit();
            return deviceList;

        }

        public virtual T GetBluetoothDevice(Int64 macID)
        {
            BluetoothTransport transport = new BluetoothTransport(macID);
            HardwareLinkHandler hardwareHandler = new HardwareLinkHandler(transport);
            DeviceTypeCode type;
            string name;
            // The probe is disposed before CreateSpecificDevice runs, but the handler outlives it
            // and is passed on; the type is set to KinesiaSensor rather than read back, and only
            // the name comes from the probe.
            using (GenericDevice tempGenericDevice = new GenericDevice(hardwareHandler, string.Empty, null, true))
            {
                type = DeviceTypeCode.KinesiaSensor;
                name = tempGenericDevice.Name;
            }
            return CreateSpecificDevice(type, name, hardwareHandler);
        }

        public virtual T GetDeviceByComPort(string comPort)
        {
            SerialTransport serialTransport = new SerialTransport(comPort);
            HardwareLinkHandler hwHandler =  new HardwareLinkHandler(serialTransport);
            DeviceTypeCode type;
            string name;
            // Same probe-then-build sequence as the Bluetooth path, except that the type is read
            // from the device; if the probe throws, the exception reaches the caller and no device
            // is built.
            using (GenericDevice tempDevice = new GenericDevice(hwHandler, string.Empty, null))
            {
                type = tempDevice.GetDeviceType();
                name = tempDevice.Name;
            }
            return this.CreateSpecificDevice(type, name, hwHandler);
        }

        public virtual T GetDeviceByTcpAddress(string hostname, int port){
            TcpTransport tcp = new TcpTransport(hostname, port);
            HardwareLinkHandler hw = new HardwareLinkHandler(tcp);
            DeviceTypeCode type;
            string name;
            // The probe uses the four-argument GenericDevice constructor with true, as the
            // Bluetooth path does, but reads the type from the device.
            using (GenericDevice tempDevice = new GenericDevice(hw, string.Empty, null, true))
            {
                type = tempDevice.GetDeviceType();
                name = tempDevice.Name;
            }
            return this.CreateSpecificDevice(type, name, hw);
        }

        internal virtual IEnumerable<T> EnumerateDevices()
        {
            // Being an iterator, none of this runs until the first MoveNext; the trace level is
            // set to Off at that point and is not restored here.
            TraceManager.Level = TraceLevel.Off;

            List<string> ftdiDirectSerials;
            // All direct devices are probed before the first is yielded, because GetDirectDevices
            // returns a finished list; the base station sweep below runs only if the consumer
            // keeps iterating past them, which GetFirstDevice does not do when a direct device
            // exists.
            foreach (T device in GetDirectDevices(out ftdiDirectSerials))
                yield return device;

            List<BaseStation> baseStations = FindAllBaseStations(ftdiDirectSerials);
            List<string> baseStationPorts = new List<string>();
            
            foreach (BaseStation station in baseStations)
            {
                baseStationPorts.Add(station.ComPort);

                HardwareLinkHandler handler = new HardwareLinkHandler(station);

                string id = "";
                // The station id becomes a string at one character per byte, so bytes 0x41, 0x42
                // give "AB".
                foreach (byte b in station.Id)
                {
                    id += (char)b;
                }

                T device = CreateSpecificDevice(station.PairedDeviceType, id, handler);
                // The station keeps a link to the device built over it, set before the device is
                // handed out.
                station.PairedDevice = device;
                yield return device;
            }
        }

        /// <summary>
        /// Opens each FTDI node by serial number with its own FTDI instance and probes it; on
        /// success the built device is added and the serial recorded in ftdiDevices. Nodes that
        /// fail to open or throw while probing add nothing and leave their serial unrecorded, so
        /// the base station sweep may still try them.
        /// </summary>
        private List<T> GetDirectDevices(out List<string> ftdiDevices)
        {
            FTDI ftdiMaster = new FTDI();
            UInt32 numDevs = 0;
            ftdiMaster.GetNumberOfDevices(ref numDevs);
            FTDI.FT_DEVICE_INFO_NODE[] nodeList = new FTDI.FT_DEVICE_INFO_NODE[numDevs];
            ftdiMaster.GetDeviceList(nodeList);

            string comPort;
            List<T> result = new List<T>();
            ftdiDevices = new List<string>();
            
            foreach (FTDI.FT_DEVICE_INFO_NODE node in nodeList)
            {
                // Each device keeps a handle of its own, so several can be open at once.
                ftdiMaster = new FTDI();
                FTDI.FT_STATUS opStat = ftdiMaster.OpenBySerialNumber(node.SerialNumber);
                if (opStat == FTDI.FT_STATUS.FT_OK)
                {
                    ftdiMaster.GetCOMPort(out comPort);

                    FtdiTransport masterTransport = new FtdiTransport(ftdiMaster, node.SerialNumber, true);
                    HardwareLinkHandler hardwareHandler = new HardwareLinkHandler(masterTransport);

                    try
                    {
                        DeviceTypeCode type;
                        string name;
                        using (var genericDevice = new GenericDevice(hardwareHandler, string.Empty, null))
                        {
                            type = genericDevice.GetDeviceType();
                            name = genericDevice.Name;
                        }
                        result.Add(CreateSpecificDevice(type, name, hardwareHandler));
                        // Recorded only after CreateSpecificDevice returns, so a node that fails
                        // during creation stays open to the base station sweep.
                        ftdiDevices.Add(node.SerialNumber);
                    }
                    catch { }
                        
                    finally 
                    { 
                        // The handle opened above is closed whether the probe succeeded or threw.
                        ftdiMaster.Close(); 
                    }
                }
            }

            return result;
        }

        public virtual T GetFirstDevice()
        {
            foreach (T dev in EnumerateDevices())
            {
                return dev;
            }
            // Reached only when the full sweep yields nothing; the message names T, for example
            // RaldaRex.Devices.Common.GenericDevice.
            throw new Exception(string.Format("There are no devices of type \"{0}\" connected", typeof(T)));
        }

        /// <summary>
        /// Reads device type, id and firmware and hardware versions from the recording header. Only
        /// NotSupportedException falls back to guessing the type from the extension, leaving both
        /// versions as "?.?"; any other header exception reaches the caller. The device is built
        /// over a RingBufferTransport, and the adapter receives the device, that same transport and
        /// the file name.
        /// </summary>
        public virtual VirtualDeviceAdapter CreateVirtualDevice(string fileName)
        {
            // Create a device of the appropriate type
            DeviceTypeCode deviceType = DeviceTypeCode.RatPak;
            string deviceId = null;
            string fwVer = "?.?";
            string hwVer = "?.?";
            try
            {
                RecordingHeader header = new RecordingHeader(fileName);
                fwVer = header.FirmwareVersion;
                hwVer = header.HardwareVersion;
                deviceId = header.DeviceId;
                deviceType = header.DeviceType;
            }
            catch (NotSupportedException)
            {
                // This version of the software does not yet support headers
                // Try to determine the file type
                deviceType = DetermineFileDeviceType(fileName);
                // For a .ksr file this gives the id "Virtual_KinesiaSensor".
                deviceId = "Virtual_" + deviceType.ToString();
            }

            RingBufferTransport transport = new RingBufferTransport();
            HardwareLinkHandler linkHandler = new HardwareLinkHandler(transport);
            T device = CreateSpecificDevice(deviceType, deviceId, linkHandler);

            // Versions are assigned on the finished device rather than passed to the factory.
            device.FirmwareVersion = fwVer;
            device.HardwareVersion = hwVer;

            VirtualDeviceAdapter virtualDevice = new VirtualDeviceAdapter(device, transport, fileName);

            return virtualDevice;
        }

        /// <summary>
        /// The extension is lowercased, so "run.KSR" gives KinesiaSensor and "run.csv" throws. A
        /// dot anywhere in the path passes the first check, so "data.d/run" gets an empty extension
        /// and fails in the default case instead.
        /// </summary>
        internal DeviceTypeCode DetermineFileDeviceType(string fileName)
        {
            // First, check is there is an extension. If not reject
            if (!fileName.Contains(".")) throw new Exception("Input file name format incorrect.  No extension detected.");

            // Extract the extension (everything after the last .)
            string ext = Path.GetExtension(fileName).ToLower();

            // Use the extension to determine the file type and return the corresponding device type
            switch (ext)
            {
                case ".ksr":
                    return DeviceTypeCode.KinesiaSensor;

                // If we fall through all of the types, the file extension is not recognized
                default:
                    throw new Exception("Unsupported file extension: " + ext);
            }
        }

        /// <summary>
        /// A device filter of Unknown accepts every paired type. Any node that throws while probing
        /// is skipped rather than failing the sweep, and its FTDI handle is closed.
        /// </summary>
        internal static List<BaseStation> FindAllBaseStations(DeviceTypeCode deviceFilter, List<string> ftdiSerialNumbersToExclude)
        {
            List<BaseStation> result = new List<BaseStation>();

            FTDI ftdiSweeper = new FTDI();

            ftdiSweeper.CyclePort();

            UInt32 numDevs = 0;
            ftdiSweeper.GetNumberOfDevices(ref numDevs);
            FTDI.FT_DEVICE_INFO_NODE[] nodeList = new FTDI.FT_DEVICE_INFO_NODE[numDevs];
            ftdiSweeper.GetDeviceList(nodeList);

            try
            {
                foreach (FTDI.FT_DEVICE_INFO_NODE node in nodeList)
                {
                    try
                    {
                        // A null exclusion list throws here for every node, so every node is
                        // skipped and the result is empty.
                        if (ftdiSerialNumbersToExclude.Contains(node.SerialNumber)) continue;

                        // Each station keeps a handle of its own, as each direct device does.
                        ftdiSweeper = new FTDI();
                        // Each station is opened, put into idle mode and asked for its paired
                        // type, then closed, so the stations in the result are returned closed.
                        BaseStation baseStation = new BaseStation(ftdiSweeper, node);
                        baseStation.Open();
                        baseStation.SetIdleMode();
                        DeviceTypeCode cur = baseStation.PairedDeviceType;
                        baseStation.Close();

                        // For example, a filter of KinesiaSensor keeps only stations that report
                        // that paired type.
                        if (deviceFilter == DeviceTypeCode.Unknown || deviceFilter == cur)
                        {
                            result.Add(baseStation);
                        }
                    }
                    catch (Exception)
                    {
                        ftdiSweeper.Close();
                        continue;
                    }
                }
                return result;
            }
            finally 
            { 
                ftdiSweeper.Close(); 
            }
        }

        /// <summary>
        /// Exclusion-only overload used by EnumerateDevices; passing Unknown returns stations
        /// paired with any device type.
        /// </summary>
        private static List<BaseStation> FindAllBaseStations(List<string> exludeFtdiSerials)
        {
            return FindAllBaseStations(DeviceTypeCode.Unknown, exludeFtdiSerials);
        }

        public bool IsBluetoothRadioEnabled{
            // Forwards BluetoothTransport's static flag, so the answer is the same for every
            // manager instance.
            get { return BluetoothTransport.IsBluetoothRadioSupported; }
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Factory that every acquisition path in this class ends in; the handler it receives has
        /// already served the probe and becomes the new device's link.
        /// </summary>
        internal abstract T CreateSpecificDevice(DeviceTypeCode deviceType, string deviceId, HardwareLinkHandler handler);

        #endregion
    }
}
