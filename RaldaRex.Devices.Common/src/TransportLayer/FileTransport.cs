/*
 * Serves a file, opened read-only, as a device transport and hands its FileStream to callers
 * through BaseStream. OpenConnection does nothing, CloseConnection and Dispose close the stream,
 * and AvailableBytes only returns a value set from inside the assembly.
 */
using System;
using System.IO;

namespace RaldaRex.Devices.Common.TransportLayer
{
    class FileTransport : IDeviceTransport, IDisposable
    {
        private FileStream inputFileStream;

        private FileStream InputFileStream
        {
            get { return inputFileStream; }
            set { inputFileStream = value; }
        }

        private long availableBytes;
        

        public FileTransport(string fileName)
        {
            // FileShare.Read lets other readers open the same file at the same time; with
            // FileMode.Open a missing file makes the constructor throw.
            this.InputFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// The finalizer closes and disposes the stream again, which also happens after Dispose
        /// because finalization is not suppressed. A constructor that threw left no stream.
        /// </summary>
        ~FileTransport()
        {
            if (InputFileStream != null)
            {
                InputFileStream.Close();
                InputFileStream.Dispose();
            }
        }
        
        public Stream BaseStream
        {
            get { return InputFileStream; }
        }

        public long AvailableBytes
        {
            get { return this.availableBytes; }
            internal set { this.availableBytes = value; }
        }

        public bool IsOpen 
        {
            // Stays true even after CloseConnection has closed the stream.
            get { return true;  }
        }

        public void OpenConnection()
        {
        }

        public void CloseConnection()
        {
            InputFileStream.Close();
        }

        public void Dispose()
        {
            InputFileStream.Close();
            InputFileStream.Dispose();
        }
    }
}
