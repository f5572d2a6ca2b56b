/*
 * Groups the signals of one device stream, looked up by position or name, and uses the first
 * signal as the reference for rate, interval and event pacing. Each sample stored on signal 0
 * raises a counter; once it passes DataArrivedEventThreshold and the event has a subscriber, the
 * event is queued on the thread pool and the counter restarts. Disposing the group disposes every
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RaldaRex.Devices.Common
{
    public class SignalGroup : IEnumerable<Signal>, IDisposable
    {
        private List<Signal> signalList = new List<Signal>();
        private string name;
        private int dataArrivedEventThreshold = 50;
        private int dataArrivedCount;

        public IEnumerator<Signal> GetEnumerator()
        {
            return signalList.GetEnumerator();
        }

        private List<Signal> Signals
        {
            get { return signalList; }
            set { signalList = value; }
        }

        public Signal this[int index]
        {
            get
            {
                return signalList[index];
            }
        }

        public Signal this[string name]
        {
            get
            {
                foreach (Signal s in Signals)
                {
                    // Linear search returning the first signal with a matching name, so with
                    // duplicate names later ones are unreachable; null when none matches.
                    if (s.Name == name) return s;
                }
                return null;
            }
        }

        internal void Add(Signal signal){
            Signals.Add(signal);
        }
        
        public int Count{
            get { return Signals.Count; }
        }

        public TimeSpan SampleInterval
        {
            // Taken from signal 0, so on an empty group this and SamplesPerSecond throw
            // ArgumentOutOfRangeException.
            get { return this[0].SampleInterval; }
        }
        
        public uint SamplesPerSecond
        {
            get { return (uint)this[0].SamplesPerSecond; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Signals.GetEnumerator();
        }

        public event EventHandler<SignalDataEventArgs> SignalDataAvailable;

        [DefaultValue(50)]
        public int DataArrivedEventThreshold
        {
            get { return dataArrivedEventThreshold; }
            set { dataArrivedEventThreshold = value; }
        }

        internal void OnDataArrived(SignalDataEventArgs e)
        {
            // Only signal 0 is counted, so with the default threshold of 50 the event fires on the
            // 51st sample of that signal after each reset, whatever the other signals receive.
            if (e.Signal == this[0])
            {
                this.dataArrivedCount++;
                // With no subscriber the counter keeps rising, so the next signal-0 sample after
                // someone subscribes fires at once.
                if ((dataArrivedCount > DataArrivedEventThreshold) && (this.SignalDataAvailable != null))
                {
                    // The queued args name signal 0 as the source, since only its samples reach
                    // this point.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(FireDataArrivedEvent), e);
                    dataArrivedCount = 0;
                }
            }
        }

        private void FireDataArrivedEvent(object e) {
            // Fires the dataarrived event in a worker thread
            EventHandler<SignalDataEventArgs> handler = SignalDataAvailable;
            if (handler != null)
                lock (handler)
                    handler(this, (SignalDataEventArgs)e);
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Each signal disposes its own ring buffer stream.
            foreach (Signal s in this) s.Dispose();
        }

        #endregion
    }

    /// <summary>
    /// Names both the group and the signal whose sample triggered the notification.
    /// </summary>
    public class SignalDataEventArgs : System.EventArgs
    {
        private SignalGroup group;
        private Signal signal;

        public SignalGroup Group
        {
            get { return group; }
            set { group = value; }
        }
        
        public Signal Signal
        {
            get { return signal; }
            set { signal = value; }
        }

        internal SignalDataEventArgs(SignalGroup group, Signal signal)
        {
            Group = group;
            Signal = signal;
        }
    }

}
