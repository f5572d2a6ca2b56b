/*
 * Creates an output stream for each named file and reads received files back by index.
 */
using System.IO;

namespace RaldaRex.Devices.Common.FileTransfer
{
    public interface IFileStreamProvider
    {
        Stream CreateOutputStream(string fileName);
        Stream GetReceivedFileStream(int index);
        int StreamCount { get; }
    }
}
