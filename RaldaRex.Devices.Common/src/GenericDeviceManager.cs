/*
 * Turns every attached FTDI chip into a GenericDevice, skipping the type probe and base station
 * sweep the base class performs. Enumeration counts the chips, fetches their info nodes and builds
 * one device per node over a transport that shares a single FTDI instance. Failures are traced and
 * yield an empty or shorter list rather than an exception.
 */
using System;
using System.Collections.Generic;
using RaldaRex.Devices.Common.TransportLayer;
using System.Diagnostics;

namespace RaldaRex.Devices.Common
{
    internal class GenericDeviceManager : DeviceManager<GenericDevice>, IDisposable
    {
        /// <summary>
        /// Every call yields a GenericDevice over the supplied handler with null for its other two
        /// arguments, whatever device type or id is requested.
        /// </summary>
        internal override GenericDevice CreateSpecificDevice(DeviceTypeCode deviceType, string deviceId, HardwareLinkHandler handler)
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "CreateSpecificDevice()");
            // Create the generic device
            GenericDevice newDevice = new GenericDevice(handler, null, null);

            TraceManager.FunctionExit();
            return newDevice;
        }
        
        /// <summary>
        /// Replaces the base iterator with an eagerly built list, so all devices exist before the
        /// caller sees any and no base station is searched.
        /// </summary>
        internal override IEnumerable<GenericDevice> EnumerateDevices()
        {
            TraceManager.FunctionEntry(TraceLevel.Info, this, "EnumerateDevices()");
            
            List<GenericDevice> result = new List<GenericDevice>();
            
            UInt32 chipCount = 0;
            FTD2XX_NET.FTDI.FT_STATUS status = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            FTD2XX_NET.FTDI master = new FTD2XX_NET.FTDI();
            status = master.GetNumberOfDevices(ref chipCount);
            if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                Trace.WriteLineIf(TraceManager.Switch.TraceInfo, "Number of FTDI devices: " + chipCount.ToString());
            }
            else
            {
                Trace.WriteLineIf(TraceManager.Switch.TraceError, "Failed to get number of devices (error " + status.ToString() + ")");
                Trace.Unindent();
                // A failed count returns an empty list at once.
                return result;
            }
            if (chipCount == 0)
            {
                Trace.WriteLineIf(TraceManager.Switch.TraceWarning, "No FTDI Devices Found");
                Trace.Unindent();
                // No chips also gives an empty list, before a zero-length node array is requested.
                return result;
            }
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[chipCount];
            
            status = master.GetDeviceList(deviceList);
            
            if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                for (UInt32 i = 0; i < chipCount; i++)
                {
                    GenericDevice device = null;
                    try
                    {
                        // All transports share the one master FTDI instance, unlike the base
                        // class, which opens a separate instance per node; the false flag also
                        // differs from the base class's true.
                        FtdiTransport transport = new FtdiTransport(master, deviceList[i].SerialNumber, false);
                        HardwareLinkHandler hardwareHandler = new HardwareLinkHandler(transport);
                        device = new GenericDevice(hardwareHandler, null, null);
                    }
                    catch (Exception ex)
                    {
                        // A node that throws is traced and skipped, so the result can hold fewer
                        // devices than chipCount.
                        Trace.WriteLineIf(TraceManager.Switch.TraceError, ex.Message);
                        device = null;
                    }
                    if (device != null)
                    {
                        result.Add(device);
                    }
                }
            }
            else
            {
                Trace.WriteLineIf(TraceManager.Switch.TraceError, "Failed to get FTDI devices (error " + status.ToString() + ")");
            }
            TraceManager.FunctionExit();
            return result;
        }

        

        #region IDisposable Members

        public void Dispose()
        {
            // Only traces entry and exit; nothing else is released here.
            TraceManager.FunctionEntry(TraceLevel.Info, this, "Dispose()");
            TraceManager.FunctionExit();
        }

        #endregion
    }
}
