using System;
using System.Linq;
using System.IO;

namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// LibKinesia OverflowableBuffer
    /// Converted from C++ code
    /// </summary>
    class RingBufferStream : Stream
    {
        #region Private Data Members (and default values)
        /// <summary>
        /// Upper limit on growth, 1 MiB by default.
        /// </summary>
        private const int DefaultBufferSize = 1024 * 1024;
        private int bufferSize = DefaultBufferSize;
        /// <summary>
        /// The array starts at one chunk and grows by this many bytes whenever a write would
        /// collide with unread data.
        /// </summary>
        const int ChunkIncrementSize = 10240;	//this is the amount the buffer is incremeneted
										// when new data is written
        int readPosition;	//this is the position in the buffer for the next read	
        int writePosition;	//this is the position in the buffer for the next write
        private byte[] dataBuffer;
        /// <summary>
        /// Every lock is taken on this, since ExpandBuffer replaces dataBuffer.
        /// </summary>
        private readonly object syncRoot = new object();
        #endregion

        #region Public Properties
        private int BufferSize
        {
            get { return bufferSize; }
            set { bufferSize = value; }
        }

        private byte[] DataBuffer
        {
            get { return dataBuffer; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// The maximum size of the buffer in bytes
        /// </summary>
        /// <param name="bufferSize"></param>
        public RingBufferStream(int bufferSize)
        {
            BufferSize = bufferSize;
                // Only one chunk is allocated; the array grows up to BufferSize as needed.
                dataBuffer = new byte[ChunkIncrementSize];//allocate space for a chunck
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public RingBufferStream() : this(DefaultBufferSize) {}
        #endregion

        #region IBuffer members
        //Methods
        //implemented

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
            get { return false; }
        }

        public override void Flush()
        {
            // Drops all unread data without clearing the bytes.
            this.readPosition = this.writePosition = 0;       
        }    
        #endregion

        public override long Length
        {
            get
            {
                lock (syncRoot)
                {
                    if (writePosition >= readPosition)
                    {
                        // Counts data plus space not yet allocated; with 10240 allocated of
                        // 1048576, 100 unread bytes report 1038436.
                        return (writePosition - readPosition + (this.BufferSize - dataBuffer.Length));
                    }
                    else
                    {
                        int BytesOnEndOfBuffer = this.BufferSize - readPosition;
                        return (BytesOnEndOfBuffer + writePosition);
                    }
                }
            }
        }

        /// <summary>
        /// Actual number of bytes in buffer
        /// </summary>
        public long ActualLength
        {
            get
            {
                lock (syncRoot)
                {
                    if (writePosition >= this.readPosition)
                    {
                        return (writePosition - readPosition);
                    }
                    else
                    {
                        // Wrapped case: bytes from read position to array end plus those before
                        // the write position.
                        int BytesOnEndOfBuffer = this.dataBuffer.Length - readPosition;
                        return (BytesOnEndOfBuffer + writePosition);
                    }
                }
            }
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
            lock (syncRoot)
            {
                long totalDataAvailable = this.ActualLength;

                if (totalDataAvailable == 0)//return immediately if there is no data in buffer
                    return 0;

                // Equal read and write positions mean empty, so one byte of the array always stays
                // unused to tell full from empty.
                if (count >= totalDataAvailable)
                {//read all of the data
                    if (readPosition < writePosition)
                    {//data is all in one chunck, but read the entire chunck
                        System.Buffer.BlockCopy(this.dataBuffer, readPosition, buffer, offset, (int)totalDataAvailable);
                    }
                    else
                    {//data has overlapped the end of the buffer, read from read position
                        //to end of this.dataBuffer and then from begining of this.dataBuffer 
                        //to the write position
                        int bytesTillEndOfBuffer = this.dataBuffer.Length - this.readPosition;
                        
                        System.Buffer.BlockCopy(this.DataBuffer, readPosition, buffer, offset, bytesTillEndOfBuffer);
                        //moved from beginning of this.dataBuffer to hit the needed byte cound
                        System.Buffer.BlockCopy(this.DataBuffer, 0, buffer, offset + bytesTillEndOfBuffer, (int)(totalDataAvailable - bytesTillEndOfBuffer));
                    }
                     //move the read position up
                    this.readPosition =  this.writePosition;
                    //indicate the number of bytes read
                    return (int)totalDataAvailable;
                }
                else
                {//read less than all of the data
                    //determine the number of bytes till the end of the
                    if (readPosition < writePosition)
                    {//data is all in one chunck, so that chunck is the whole buffer
                        System.Buffer.BlockCopy(this.DataBuffer, readPosition, buffer, offset, count);

                        readPosition += count;
                    }
                    else
                    {
                        int bytesTillEndOfBuffer = this.dataBuffer.Length - readPosition;

                        if (count <= bytesTillEndOfBuffer)
                        {
                            System.Buffer.BlockCopy(this.DataBuffer, readPosition, buffer, offset, count);
                            readPosition += count;
                        }
                        else
                        {
                            System.Buffer.BlockCopy(this.DataBuffer, readPosition, buffer, offset, bytesTillEndOfBuffer);

                            //read the rest of the buffer from the begining of the buffer
                            System.Buffer.BlockCopy(this.DataBuffer, 0, buffer, offset + bytesTillEndOfBuffer, count - bytesTillEndOfBuffer);
                            // The wrapped read ends inside the front part of the array.
                            readPosition = count - bytesTillEndOfBuffer;
                        }
                    }

                    //return the number of bytes actually read
                    return count;
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("This stream does not support seeking");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("This stream does not support writing and seeking");
        }

        public override void Write(byte[] buffer, int offset, int length)
        {
            lock (syncRoot)
            {
                // Write fits before the end of the array without wrapping.
                if (this.writePosition + length <= dataBuffer.Length)
                {
                    int theoreticalNewWriteP = this.writePosition + length;

                    //check for wrap around condition
                    if (theoreticalNewWriteP == dataBuffer.Length)
                        theoreticalNewWriteP = 0;

                    //wrap around by wrapping around but colliding 
                    if ((this.writePosition < this.readPosition && this.writePosition + length >= readPosition) || theoreticalNewWriteP == readPosition)
                    {//executed the block on first write if prepopulate read position
                    // or if buffer overflow
                        if (dataBuffer.Length < BufferSize)
                        {
                            //resize Buffer
                            this.ExpandBuffer();
                            // Retries the whole write after growth; recursion continues until it
                            // fits or BufferSize is reached.
                            this.Write(buffer, offset, length);
                        }
                        else
                        {
                            // Thrown only once the array has reached BufferSize and still cannot
                            // hold the data.
                            throw new InternalBufferOverflowException();
                        }
                    }
                    else
                    {//Normal Case executed on every write after the first write
                        Buffer.BlockCopy(buffer, offset, dataBuffer, writePosition, length);
                        writePosition += length;
                    }
                }
                else
                {//across the end of the buffer
                    int numBytesUpTillEnd = this.dataBuffer.Length - writePosition;
                    //wraps around to the begining, but go one
                    //less than the read position
                    int numBytesFromBeg = length - numBytesUpTillEnd - 1;

                    // Refuses a wrap that would reach the read position, keeping the one-byte gap,
                    // and any write to the end while unread data lies between it and the end.
                    if (this.writePosition < this.readPosition || numBytesFromBeg >= readPosition - 1)
                    {//need to resize as the buffer fills
                        if (dataBuffer.Length < BufferSize)
                        {
                            //resize Buffer
                            this.ExpandBuffer();
                            this.Write(buffer, offset, length);
                        }
                        else
                        {
                            throw new InternalBufferOverflowException();
                        }
                    }
                    else
                    {//normal case, read in two chuncks
                        //copy to the end of the buffer
                        System.Buffer.BlockCopy(buffer, offset, dataBuffer, writePosition, numBytesUpTillEnd);
                        //copy the rest of the values from the beginging of the 
                        //this.dataBuffer going up to the read position 
                        System.Buffer.BlockCopy(buffer, numBytesUpTillEnd + offset, dataBuffer, 0, numBytesFromBeg + 1);
                        //place writepointer at the next write location
                        writePosition = numBytesFromBeg + 1;
                    }
                }
            }   
        }

        public long BytesFree
        {
            get
            {
                if (readPosition == writePosition)
                    return BufferSize; //Buffer is empty
                else if (this.readPosition > this.writePosition)
                    return this.readPosition - this.writePosition + (this.BufferSize - this.dataBuffer.Length);
                else
                    return BufferSize - this.writePosition + this.readPosition;
            }
        }

        public void Write(byte[] buffer, int length)
        {
            Write(buffer, 0, length);
        }

        /// <summary>
        /// Increases the size of the data Buffer
        /// </summary>
        void ExpandBuffer()
        {
            //allocate new buffer that is larger
            byte[] tmp = new byte[dataBuffer.Length + ChunkIncrementSize];

            //read all the data from the old buffer into position 0 of the new buffer
            writePosition = Read(tmp, 0, dataBuffer.Length);
            //move the readposition to match the position of the read method call                    
            readPosition = 0;

            //replace buffer
            dataBuffer = tmp;            
        }

        protected override void Dispose(bool disposing)
        {
            // Any later access to the buffer after this fails, because every copy uses this
            // array.
            this.dataBuffer = null;
            base.Dispose(disposing);
        }
    }
}
