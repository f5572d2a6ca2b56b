using System;
using System.Diagnostics;

namespace RaldaRex.Devices.Common
{
    class InternalBufferOverflowException : Exception
    {
        public InternalBufferOverflowException() { }
    }

    public class UnhandledExceptionEventArgs : EventArgs
    {
        public UnhandledExceptionEventArgs(Exception e)
        {
            this.ExceptionObject = e;
        }

        public Exception ExceptionObject { get; set; }
    }

    static class TraceLogger
    {
        public static void WriteLineIf(TraceLoggerLevel condition, string text)
        {
            // Levels are ordered Verbose to Critical, so a message passes when its level is at or
            // above TraceManager.Level; with the threshold at Warning, Warning, Error and Critical
            // are written.
            if (condition >= (TraceLoggerLevel)TraceManager.Level)
            {
                WriteLine(text);
            }
        }

        /// <summary>
        /// The body is empty, so every WriteLine, WriteLineIf, Indent and Unindent call currently
        /// produces no output.
        /// </summary>
        internal static void WriteLine(string p)
        {
        }

        internal static void Indent()
        {
        }

        internal static void Unindent()
        {
        }

        internal static void WriteLineIf(bool condition, string text)
        {
            if (condition)
            {
                WriteLine(text);
            }
        }
    }

    /// <summary>
    /// Each Trace* property is true only at exactly its own level, not at that level or above; a
    /// switch at Error reports TraceWarning as false.
    /// </summary>
    class TraceSwitch
    {
        public TraceSwitch(TraceLoggerLevel level)
        {
            Level = level;
        }

        public bool TraceError
        {
            get
            {
                return (Level == TraceLoggerLevel.Error);
            }
        }

        public bool TraceVerbose
        {
            get
            {
                return (Level == TraceLoggerLevel.Verbose);
            }
        }

        
        public bool TraceWarning
        {
            get
            {
                return (Level == TraceLoggerLevel.Warning);
            }
        }

        public bool TraceInfo
        {
            get
            {
                return (Level == TraceLoggerLevel.Info);
            }
        }

        public TraceLoggerLevel Level { get; set; }
    }
}
