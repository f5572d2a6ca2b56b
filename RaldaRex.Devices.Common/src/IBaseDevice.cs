/*
 * Defines contracts for data-acquisition devices that connect, acquire, record to a file and raise
 * communication errors, plus a manager that returns devices by enumeration, Bluetooth MAC or COM
 * port and builds a virtual device from a file. A stream-based transport interface and delegates
 * for download-status callbacks complete the set.
 */
using System;
using System.Collections.Generic;

namespace RaldaRex.Devices.Common
{
    public interface IDaqDevice
    {
        bool Connect();

        void Disconnect();

        void StartAcquisition();
        
        void StopAcquisition();

        void Dispose();

        bool IsConnected { get; }
        string Name { get; }

        void StartRecording(string fileName);
        void StopRecording();

        string FirmwareVersion { get; }
        string HardwareVersion { get; set; }

        List<SignalGroup> SignalGroups { get; }

        bool IsAcquiring { get; }

        event EventHandler<CommunicationErrorArgs> CommunicationError;
    }

    /// <summary>
    /// The out modifier makes the manager covariant, so an IDeviceManager of a concrete device type
    /// can be used as an IDeviceManager&lt;IDaqDevice&gt;.
    /// </summary>
    public interface IDeviceManager<out T> where T : IDaqDevice
    {
        VirtualDeviceAdapter CreateVirtualDevice(string fileName);
        IEnumerable<T> GetDevices();
        T GetFirstDevice();
        T GetBluetoothDevice(long macID);
        T GetDeviceByComPort(string comPort);
    }
}

namespace RaldaRex.Devices.Common.TransportLayer
{
    public interface IDeviceTransport : IDisposable {
        System.IO.Stream BaseStream { get; }
        long AvailableBytes { get; }
        bool IsOpen { get; }

        void OpenConnection();
        void CloseConnection();
    }
	
	/// <summary>
	/// Abort is passed by ref, so a handler can set it and the caller reads the changed value.
	/// </summary>
	internal delegate void DownloadProgressHandler(object source, DownloadStatus Status, ref bool Abort) ;
	/// <summary>
	/// Bytes is by ref, so a handler may replace the caller's array reference.
	/// </summary>
	internal delegate void OnWriteFileBytesHandler(object source, DownloadStatus FileName, ref byte[] Bytes);
	internal delegate void OnCreateFileHandler(object source, DownloadStatus Status, System.IO.BinaryWriter Writer);
	internal delegate void OnBeforeCloseFileHandler(object source, DownloadStatus Status, System.IO.BinaryWriter Writer);
}
