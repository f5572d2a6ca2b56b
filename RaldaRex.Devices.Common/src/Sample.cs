/*
 * Pairs a sample number that only assembly code may set with a double value any caller may change.
 */
namespace RaldaRex.Devices.Common
{
    public class Sample
    {
        #region Data Members
        private uint sampleNumber;
        private double value;
        #endregion

        #region Public Properties
        public uint SampleNumber
        {
            get { return sampleNumber; }
            // Outside callers can read the number but not change it.
            internal set { sampleNumber = value; }
        }

        public double Value
        {
            get { return value; }
            set { this.value = value; }
        }

        #endregion
        
    }
}
