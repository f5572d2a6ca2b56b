/*
 * Keeps received files in memory in compressed form. Each output stream deflates into a new buffer
 * appended to a list, and reading by index inflates that buffer from its start. Indices follow
 * creation order, so the first file written is index 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace RaldaRex.Devices.Common.FileTransfer
{
    public class MemoryFileStreamProvider : IFileStreamProvider, IDisposable
    {
        List<MemoryStream> streamList;


        /// <summary>
        /// Releases every stored buffer, so streams already handed out over them can no longer be
        /// read.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in streamList)
            {
                item.Dispose();
            }
        }
        public System.IO.Stream CreateOutputStream(string fileName)
        {
            streamList.Add(new MemoryStream());
            // The buffer stays open when the returned stream is disposed; callers must dispose it
            // to flush the last compressed block before reading back.
            return new DeflateStream(streamList[streamList.Count-1], CompressionLevel.Optimal, true);
        }

        public System.IO.Stream GetReceivedFileStream(int index)
        {
            // Rewinding lets one file be read more than once; the stream returned here leaves the
            // buffer open, so disposing it keeps that stored file.
            streamList[index].Position = 0;
            return new DeflateStream(streamList[index], CompressionMode.Decompress,true);
        }

        public int StreamCount
        {
            get { return streamList.Count; }
        }

        public MemoryFileStreamProvider()
        {
            this.streamList = new List<MemoryStream>();
        }

        class NonDisposableMemoryStream : MemoryStream
        {
            protected override void Dispose(bool disposing)
            {
                //nothing to do
            }

            public void ReallyDispose(bool disposing)
            {
                base.Dispose(disposing);
            }
        }
    }

}
