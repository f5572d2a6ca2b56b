/*
 * Carries download progress: DownloadStatus holds byte counters for the current file and the whole
 * transfer plus finished and aborted flags, and DownloadProgressEventArgs wraps one status object
 * for an event. Both percentages are computed from the counters on each read rather than stored.
 */
using System;

namespace RaldaRex.Devices.Common
{
    public class DownloadProgressEventArgs : EventArgs
    {
        private DownloadStatus status;
        
        public DownloadStatus Status
        {
            get { return status; }
        }
        
        /// <summary>
        /// DownloadStatus is a class, so the args keep a reference and a handler sees later changes
        /// made to that status object.
        /// </summary>
        internal DownloadProgressEventArgs(DownloadStatus Status)
        {
            status = Status;
        }
    }

    public class DownloadStatus
    {
        #region Fields

        private int bytesReceived;
        private string currentFileName = "";
        private readonly object currentFileNameLock = new object();
        private int currentFileSize;
        private int fileBytesReceived;
        private uint totalFileBytes;
        private bool finished;
        private bool aborted;


        #endregion

        #region Properties

        public Int32 BytesReceived
        {
            get { return bytesReceived; }
            internal set { bytesReceived = value; }
        }

        /// <summary>
        /// The lock object is this instance's own, so a reader and a writer exclude each other.
        /// </summary>
        public string CurrentFileName
        {
            get { lock (currentFileNameLock) { return currentFileName; }}
            internal set { lock (currentFileNameLock) { currentFileName = value; } }
        }

        public Int32 CurrentFileSize
        {
            get { return currentFileSize; }
            internal set { currentFileSize = value; }
        }

        public Int32 FileCompletionPercent
        {
            get {
                // Returns 0 while the file size is zero; otherwise the result truncates, so 2047
                // of 2048 bytes reads 99, not 100.
                if (currentFileSize == 0) return 0;
                return (Int32)(((double)FileBytesReceived / (double)currentFileSize) * 100);
            }
        }

        public Int32 FileBytesReceived
        {
            get { return fileBytesReceived; }
            set { fileBytesReceived = value; }
        }

        public UInt32 TotalFileBytes
        {
            get { return totalFileBytes; }
            internal set { totalFileBytes = value; }
        }

        public Int32 TotalCompletionPercent
        {
            get
            {
                // Same rule over the whole transfer, comparing BytesReceived with TotalFileBytes:
                // 500 of 2000 gives 25, and a zero total gives 0 instead of dividing.
                if (totalFileBytes == 0) return 0;
                return (Int32)(((double)bytesReceived / (double)totalFileBytes) * 100);
            }
        }

        public bool Finished
        {
            get { return finished; }
            set { finished = value; }
        }

        public bool Aborted
        {
            get { return aborted; }
            internal set { aborted = value; }
        }

        #endregion


    }
}
