/*
 * Buffers the samples of one measurement channel and hands them out raw or scaled. AddSample
 * writes each sample as a 12-byte record, a 4-byte timestamp then an 8-byte raw value, into a ring
 * buffer stream and raises ReadingsAvailable; the read methods take records out through one
 * BinaryReader in the same order and lower the count. Writers and readers lock the stream object,
 * and every stored sample is reported to the owning SignalGroup, which paces the data-available
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;

namespace RaldaRex.Devices.Common
{
    public class Signal : IDisposable
    {
        /// <summary>
        /// At 12 bytes per record the default buffer holds 87,381 samples (1,048,576 / 12, rounded
        /// down).
        /// </summary>
        private const int DefaultSignalBufferSize = 1024 * 1024;  // One megabyte

        private SignalGroup owner;

        private int sampleRate;
        private TimeSpan? sampleInterval;
        private double maxValue;
        private double minValue;
        private double rawMinValue;
        private double rawMaxValue;
        private string name;
        private RingBufferStream rawDataStream;
        private int readingsAvailable;
        private string units = string.Empty;
        private bool subscribed = true;
        private ScaleFunction scalingDelegate;
        private BinaryReader internalReader;

        [XmlIgnore]
        public SignalGroup Owner
        {
            get { return owner; }
            private set { owner = value; }
        }

        protected Signal(){        
        }

        internal Signal(SignalGroup owner, string name, int? bufferSize, ScaleFunction scaleDelegate,
            double scaledMaxValue, double scaledMinValue, double rawMinValue, double rawMaxValue, int sampleRate)
        {
            // Registration comes first, so construction order fixes each signal's index in the
            // group, and the first signal built becomes the group's reference signal.
            Owner = owner;
            Owner.Add(this);

            Name = name;
            
            // A null bufferSize selects the one-megabyte default.
            if (bufferSize.HasValue)
            {
                RawDataStream = new RingBufferStream(bufferSize.Value);
            }
            else
            {
                RawDataStream = new RingBufferStream(DefaultSignalBufferSize);
            }

            this.ScalingDelegate = scaleDelegate;
            
            this.MinValue = scaledMinValue;
            this.MaxValue = scaledMaxValue;
            
            this.RawMaxValue = rawMaxValue;
            this.RawMinValue = rawMinValue;

            SamplesPerSecond = sampleRate;

            // This one reader serves every read method, so all reads share a single position in
            // the stream.
            InternalReader = new BinaryReader(RawDataStream);
        }

        public int SamplesPerSecond
        {
            get { return sampleRate; }
            set { sampleRate = value; }
        }

        [XmlIgnore]
        public TimeSpan SampleInterval
        {
            get
            {
                // If no interval was set, derive it from the sample rate
                if (sampleInterval == null)
                {
                    // One second is 10,000,000 ticks, so 100 samples per second gives 100,000
                    // ticks (10 ms). The division is integer, so a rate of zero throws
                    // DivideByZeroException; the result is not kept, so it follows
                    // SamplesPerSecond.
                    return new TimeSpan(TimeSpan.TicksPerSecond / SamplesPerSecond);
                }
                // An explicitly set interval takes precedence over the sample rate.
                return sampleInterval.Value;
            }
            set { sampleInterval = value; }
        }
    
        public double MaxValue
        {
            get { return maxValue; }
            set { maxValue = value; }
        }

        public double MinValue
        {
            get { return minValue; }
            set { minValue = value; }
        }

        public double RawMinValue
        {
            get { return rawMinValue; }
            set { rawMinValue = value; }
        }

        public double RawMaxValue
        {
            get { return rawMaxValue; }
            set { rawMaxValue = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        
        public string Units
        {
            get { return units; }
            set { units = value; }
        }
        
        internal Stream RawDataStream
        {
            get { return rawDataStream; }
            set { rawDataStream = (RingBufferStream)value; }
        }

        public int ReadingsAvailable
        {
            get { return readingsAvailable; }
            set { readingsAvailable = value; }
        }

        public bool Enabled
        {
            get { return subscribed; }
            set { subscribed = value; }
        }

        protected internal virtual ScaleFunction ScalingDelegate
        {
            get
            {
                // Return an instance of the default, one-to-one scale function
                if (scalingDelegate == null) return DefaultScaleFunction;
                return scalingDelegate;
            }

            set{
                scalingDelegate = value;
            }

        }

        internal static double DefaultScaleFunction(Int64 unscaledValue)
        {
            // Identity mapping: a raw 1234 becomes 1234.0.
            return unscaledValue;
        }

        public void Reset()
        {
            // The counter and the stream are reset under the lock the writer uses, so no sample
            // can land between the two steps.
            lock (RawDataStream)
            {
                this.ReadingsAvailable = 0;
                this.RawDataStream.Flush();
            }
        }

        internal void AddSample(uint timeStamp, Int64 rawValue)
        {
            // Samples for a disabled signal are dropped without error and do not notify the owner.
            if (Enabled)
            {
                lock (RawDataStream)
                {
                    // Free space is tested against the 12-byte record size; when the test fails
                    // nothing is written and the exception goes to the producer.
                    if (rawDataStream.BytesFree > 12)
                    {
                        rawDataStream.Write(BitConverter.GetBytes(timeStamp), 4);
                        rawDataStream.Write(BitConverter.GetBytes(rawValue), 8);
                        this.ReadingsAvailable += 1;
                        // The owner is notified while the stream lock is still held; it only
                        // counts and queues, so subscribers run later on a pool thread.
                        Owner.OnDataArrived(new SignalDataEventArgs(Owner, this));
                    }
                    else
                    {
                        throw new Exception("Insufficient free space in buffer");
                    }
                }
            }
        }

        private BinaryReader InternalReader
        {
            get { return internalReader; }
            set { internalReader = value; }
        }

        private void ExtractNextReadingFromStream(out uint ticks, out Int64 value)
        {

            // Uses the same lock as AddSample; the reads must stay in timestamp-then-value order
            // to match the writes, or every later record is misread.
            lock (RawDataStream)
            {
                ticks = InternalReader.ReadUInt32();
                value = InternalReader.ReadInt64();
                this.ReadingsAvailable--;
            }
        }

        public Int64 GetNextRawValue()
        {
            uint dummy;
            Int64 rawVal;
            // The timestamp is read to advance the stream and then discarded.
            ExtractNextReadingFromStream(out dummy, out rawVal);
            return rawVal;
        }

        public double[] GetScaledValueArray()
        {
            // Drains the count seen at the call; samples arriving during the loop stay buffered.
            return GetScaledValueArray(this.ReadingsAvailable);
        }

        /// <summary>
        /// Reads exactly count readings; like GetRawValues(int count), more than ReadingsAvailable
        /// throws before any is read.
        /// </summary>
        public double[] GetScaledValueArray(int count)
        {
            // A negative count passes this check and then throws OverflowException when the array
            // is allocated.
            if (count > ReadingsAvailable) throw new ArgumentOutOfRangeException("count", "Count is greater than available number of samples");
            double[] result = new double[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = ScalingDelegate.Invoke(GetNextRawValue());
            }
            return result;
        }

        public IEnumerable<double> GetScaledValues()
        {
            if (ScalingDelegate != null)
            {
                // The loop re-reads ReadingsAvailable on each pass, so samples added while a
                // caller iterates are yielded too.
                while (ReadingsAvailable > 0)
                {
                    yield return ScalingDelegate.Invoke(GetNextRawValue());
                }
            }
            else
            {
                // Since a scaling delegate is unavailable, just return the raw values
                foreach (long value in GetRawValues())
                    yield return value;
            }
        }

        public Int64[] GetRawValueArray(int count)
        {
            // Same contract as GetScaledValueArray, returning raw values unscaled.
            if (count > ReadingsAvailable) throw new ArgumentOutOfRangeException("count", "Count is greater than available number of samples");
            Int64[] result = new Int64[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = this.GetNextRawValue();
            }
            return result;
        }

        public IEnumerable<Int64> GetRawValues(int count)
        {
            // As an iterator, this check runs on the first MoveNext rather than when the method is
            // called.
            if (count > ReadingsAvailable) throw new ArgumentOutOfRangeException("count", "Count is greater than available number of samples");
            for (int i = 0; i < count; i++)
            {
                yield return GetNextRawValue();
            }
        }

        public IEnumerable<Int64> GetRawValues()
        {
            // The count is captured when this is called, so samples arriving later are left for
            // the next read.
            return GetRawValues(ReadingsAvailable);
        }

        public Sample GetNextSample()
        {
            uint timeTicks;
            Int64 rawValue;
            Sample newSample = new Sample();
            ExtractNextReadingFromStream(out timeTicks, out rawValue);
            // SampleNumber receives the stored timestamp, and Value the raw reading passed through
            // the scaling delegate.
            newSample.SampleNumber = timeTicks;
            newSample.Value = ScalingDelegate.Invoke(rawValue);
            return newSample;
        }

        public IEnumerable<Sample> GetSamples()
        {
            // Like GetScaledValues, keeps yielding for as long as new samples keep arriving.
            while (ReadingsAvailable > 0)
            {
                yield return GetNextSample();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            rawDataStream.Dispose();
        }

        #endregion


        /// <summary>
        /// Signature for a scaling function: a raw 64-bit reading in, a scaled double out.
        /// </summary>
        protected internal delegate double ScaleFunction(Int64 unscaledValue);
    }

}
