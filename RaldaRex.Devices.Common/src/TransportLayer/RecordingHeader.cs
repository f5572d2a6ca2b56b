using System;
using System.Linq;
using System.Text;
using RaldaRex.Devices.Common;
using System.Xml;
using System.IO;

namespace RaldaRex.Devices.Common.TransportLayer
{
    /// <summary>
    /// Specify identity information stored in a disk for resuimg simulation
    /// </summary>
    class RecordingHeader
    {
        /// <summary>
        /// Binary headers are always this many bytes; GetHeaderBytes pads to it and
        /// ParseBinaryHeader reads exactly this much.
        /// </summary>
        const int HeaderLength = 512;
        string deviceId;
        DeviceTypeCode deviceType;
        string firmwareVersion;
        string hardwareVersion;
        string studyId;
        DateTime recordingTime;
        byte[] headerBytes;
        /// <summary>
        /// Identity of the device
        /// </summary>
        public String DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }
        /// <summary>
        /// Type of the device
        /// </summary>
        internal DeviceTypeCode DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }
        /// <summary>
        /// Firmware version of the device
        /// </summary>
        internal String FirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }
        /// <summary>
        /// Hardware version of the device
        /// </summary>
        internal String HardwareVersion
        {
            get { return hardwareVersion; }
            set { hardwareVersion = value; }
        }
        /// <summary>
        /// Identifying recording session via study ID
        /// </summary>
        public String StudyId
        {
            get { return studyId; }
            set { studyId = value; }
        }
        /// <summary>
        /// Start of the original recording
        /// </summary>
        public DateTime RecordingTime
        {
            get { return recordingTime; }
            set { recordingTime = value; }
        }
        /// <summary>
        /// Parse the xml header from a recording file
        /// </summary>
        /// <param name="fileName">Name of the recording</param>
        public RecordingHeader(string fileName)
        {
            // A failure before the XML root's RecordTime is read falls back to the binary layout,
            // so a file need not say which format it holds; a later one is the XML header's own
            // error and reaches the caller.
            using (var input = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    ParseXmlHeader(input);
                }
                catch (Exception) when (RecordingTime == default(DateTime))
                {
                    // The XML reader may have consumed part of the stream before failing, so the
                    // binary parse must restart at offset zero.
                    input.Position = 0;
                    ParseBinaryHeader(input);
                }
            }
        }
        /// <summary>
        /// Try to parse it like an embedded binary header
        /// </summary>
        /// <param name="stream">Input data stream</param>
        private void ParseBinaryHeader(FileStream stream)
        {
            // Disposing this reader also closes the file stream, which the constructor's using
            // block disposes again afterwards.
            using (BinaryReader reader = new BinaryReader(stream))
            {
                headerBytes = reader.ReadBytes(HeaderLength);
                // A first sync byte is the marker GetHeaderBytes writes at offset 31, so the
                // file starts directly with data and carries no header.
                if (headerBytes[0] == HardwareLinkHandler.PacketSyncByte)
                    throw new NotSupportedException("No header found in this file");
                // Only the first two bytes are read as the id, matching the two bytes
                // GetHeaderBytes writes; longer ids come back truncated.
                deviceId = Encoding.ASCII.GetString(headerBytes, 0, 2);
                deviceType = (DeviceTypeCode)headerBytes[35];
                // Each version byte becomes one dotted part, so bytes 1 and 4 give "1.4".
                firmwareVersion = String.Format("{0}.{1}", headerBytes[36], headerBytes[37]);
                hardwareVersion = String.Format("{0}.{1}", headerBytes[38], headerBytes[39]);
            }
        }
        /// <summary>
        /// Parse xml header from the file
        /// </summary>
        /// <param name="stream">Input data stream</param>
        private void ParseXmlHeader(FileStream stream)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                reader.MoveToContent();
                // The root element must carry RecordTime; a missing or unparsable value throws and
                // sends the caller to the binary fallback.
                RecordingTime = DateTime.Parse(reader.GetAttribute("RecordTime"));
                reader.ReadToDescendant("DeviceInfo");
                using (XmlReader deviceInfo = reader.ReadSubtree())
                {
                    deviceInfo.MoveToContent();
                    deviceInfo.ReadToDescendant("Type");
                    // Type must be an integer element; its value is cast to DeviceTypeCode without
                    // checking that it is a defined member.
                    DeviceType = (DeviceTypeCode)deviceInfo.ReadElementContentAsInt();
                    deviceInfo.ReadToNextSibling("ID");
                    DeviceId = deviceInfo.ReadElementContentAsString();
                }
                reader.ReadToNextSibling("VersionInfo");
                using (XmlReader versionInfo = reader.ReadSubtree())
                {
                    versionInfo.MoveToContent();
                    versionInfo.ReadToDescendant("Hardware");
                    // Hardware is read before Firmware, so the two elements must appear in that
                    // order inside VersionInfo.
                    HardwareVersion = versionInfo.ReadElementContentAsString();
                    versionInfo.ReadToNextSibling("Firmware");
                    FirmwareVersion = versionInfo.ReadElementContentAsString();
                }
                reader.ReadToNextSibling ("StudyInfo");
                using (XmlReader studyInfo = reader.ReadSubtree())
                {
                    studyInfo.MoveToContent();
                    studyInfo.ReadToDescendant("ID");
                    StudyId = studyInfo.ReadElementContentAsString();
                }
            }
        }
        /// <summary>
        /// Populate header relevant data from device information
        /// </summary>
        /// <param name="device">The device whose data is being replayed</param>
        public RecordingHeader(DaqDevice device)
        {
            DeviceId = device.Name;
            DeviceType = device.DeviceType;
            FirmwareVersion = device.FirmwareVersion;
            HardwareVersion = device.HardwareVersion;
        }
        /// <summary>
        /// Creates a new instance of RecordingHeader
        /// </summary>
        public RecordingHeader() { }
        /// <summary>
        /// Generates a serialized vresion of the header
        /// </summary>
        /// <returns> The serialized version of the header</returns>
        internal byte[] GetHeaderBytes()
        {
            // The first result is cached, including bytes read from a file, so later property
            // changes do not alter the returned header.
            if (headerBytes != null)
                return headerBytes;
            headerBytes = new byte[HeaderLength];
            for (int i = 0; i < HeaderLength; ++i)
                headerBytes[i] = 0x00;
            var stream = new MemoryStream(headerBytes);
            // Only two bytes of the id are written; an id shorter than two characters makes this
            // write throw.
            stream.Write(Encoding.ASCII.GetBytes(DeviceId), 0, 2);
            // Pads with spaces from the id length up to byte 4, so a two-character id fills bytes
            // 2 and 3.
            if (DeviceId.Length < 4)
                for (int i = DeviceId.Length; i < 4; ++i)
                    stream.WriteByte((byte)' ');
            // Byte 31 holds the sync byte marker the adapter searches for, so the type code lands at
            // byte 35 where ParseBinaryHeader expects it.
            stream.Position = 31;
            stream.WriteByte(HardwareLinkHandler.PacketSyncByte);
            stream.WriteByte(254);
            stream.WriteByte(6);
            stream.WriteByte(0);
            stream.WriteByte((byte) DeviceType);
            // Versions must look like "d.d": only characters 0 and 2 are used, so "1.4" gives
            // bytes 1 and 4 and "10.2" would not fit.
            stream.WriteByte(byte.Parse(FirmwareVersion[0].ToString()));
            stream.WriteByte(byte.Parse(FirmwareVersion[2].ToString()));
            stream.WriteByte(byte.Parse(HardwareVersion[0].ToString()));
            stream.WriteByte(byte.Parse(HardwareVersion[2].ToString()));
            stream.Close();
            return headerBytes;
        }
    }
}
