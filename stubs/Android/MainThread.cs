// Stand-in for Android's main (UI) thread and its looper: one thread that runs posted work in
// order, with a synchronization context so that async handlers resume on it. It is not part of
// the SDK.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.App
{
    internal static class MainThread
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly Looper context = new Looper();
        private static readonly Thread thread = new Thread(Loop) { IsBackground = true, Name = "main" };
        private static int busy;

        static MainThread()
        {
            thread.Start();
        }

        /// <summary>
        /// Whether the calling thread is the main thread.
        /// </summary>
        public static bool IsCurrent
        {
            get { return Thread.CurrentThread == thread; }
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (Action work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("FATAL EXCEPTION: main\n" + e);
                }
                Interlocked.Decrement(ref busy);
            }
        }

        public static void Post(Action work)
        {
            Interlocked.Increment(ref busy);
            queue.Add(work);
        }

        /// <summary>
        /// Waits until no work is queued or running and every async void handler started on the
        /// main thread has finished.
        /// </summary>
        public static void WaitIdle()
        {
            while (Volatile.Read(ref busy) > 0 || context.Operations > 0)
                Thread.Sleep(10);
        }

        private class Looper : SynchronizationContext
        {
            private int operations;

            public int Operations
            {
                get { return Volatile.Read(ref operations); }
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                MainThread.Post(() => d(state));
            }

            public override void OperationStarted()
            {
                Interlocked.Increment(ref operations);
            }

            public override void OperationCompleted()
            {
                Interlocked.Decrement(ref operations);
            }
        }
    }
}
