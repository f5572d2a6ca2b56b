using System;
using System.Diagnostics;
using System.IO;

namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// Class to track tracing messages
    /// </summary>
    public static class TraceManager
    {
        /// <summary>
        /// A Trace switch. Level specifies what verbosity the trace messages will be written 
        /// if a system trace listener is attached to System.Diagnostics.Trace
        /// </summary>
#if TRACE
        private static TraceSwitch apiTraceSwitch;
#endif
        /// <summary>
        /// True is custom file logging has already been set up.
        /// </summary>
        private static bool loggingIsOn;
        /// <summary>
        /// Stream used for custom logging.
        /// </summary>
        private static FileStream objStream;
        /// <summary>
        /// Trace listner for custom logging.
        /// </summary>
        private static TextWriterTraceListener objTraceListener;
        /// <summary>
        /// Path for all logging output.
        /// </summary>
        private static String fileLoggingPath;


        /// <summary>
        /// Static constructor to set up parameters
        /// </summary>
        static TraceManager()
        {
            fileLoggingPath = "";
#if TRACE
            apiTraceSwitch = new TraceSwitch("apiTraceSwitch", "Tracing Switch for the CommonDeviceAPI");
            apiTraceSwitch.Level = TraceLevel.Info;
#endif
            loggingIsOn = false;
        }

        #region Public Properties
        /// <summary>
        /// Gets or sets the current tracing level. Messages with a lower value for thier tracelevel will
        /// not be sent to the tracer.
        /// </summary>
        public static TraceLevel Level
        {
#if TRACE
            get { return apiTraceSwitch.Level; }
            set { apiTraceSwitch.Level = value; }
#else
            get { return TraceLevel.Off; }
            set { return; }
#endif
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Logs a functional entry into a method to the trace listener, at the specified trace level.
        /// </summary>
        /// <param name="traceLevel">The TraceLevel to log a verbose message to the trace listener.</param>
        /// <param name="obj">The object whose method has been entered.</param>
        /// <param name="funcName">The name of the function entered.</param>
        [Conditional("TRACE")]
        public static void FunctionEntry(TraceLevel traceLevel, Object obj, String funcName)
        {
#if TRACE
            if (apiTraceSwitch.Level >= traceLevel)
            {
                Trace.WriteLine(String.Format("**{0}.{1}**", obj.GetType().Name, funcName));
                Trace.Indent();
            }
#endif
        }

        /// <summary>
        /// Logs a functional entry into a method to the trace listener.  Typically use at the beginning of a method/function.
        /// </summary>
        /// <param name="obj">The object whose method has been entered.</param>
        /// <param name="funcName">The name of the function entered.</param>
        [Conditional("TRACE")]
        public static void FunctionEntry(Object obj, string funcName)
        {
#if TRACE
            if (apiTraceSwitch.Level >= TraceLevel.Info)
            {
                Trace.WriteLine(String.Format("**{0}.{1}**", obj.GetType().Name, funcName));
                Trace.Indent();
            }
#endif
        }

        /// <summary>
        /// Sends a trace message at an Info level if the trace verbosity is set to TraceLevel.Verbose
        /// </summary>
        /// <param name="traceLine">The message to be sent to the trace listener</param>
        [Conditional("TRACE")]
        internal static void TraceIfVerbose(String traceLine)
        {
#if TRACE
            if (apiTraceSwitch.Level >= TraceLevel.Verbose)
            {
                Trace.WriteLine(traceLine);
            }
#endif
        }

        /// <summary>
        /// Logs the exit from a method or function to the trace listener. Typically used on the last line of a function after
        /// FunctionEntry has been used on its first line.
        /// </summary>
        [Conditional("TRACE")]
        public static void FunctionExit()
        {
#if TRACE
            Trace.Unindent();
#endif
        }

        /// <summary>
        /// Gets the TraceSwitch for the trace manager
        /// </summary>
        public static TraceSwitch Switch
        {
#if TRACE
            get { return apiTraceSwitch; }
#else
            get { return null; }
#endif
        }

        /// <summary>
        /// Gets or sets the desired path for file logging.
        /// </summary>
        public static String FileLoggingPath
        {
            get { return fileLoggingPath; }
            set
            {
                fileLoggingPath = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the tracing framework logs to a logfile in addition to the
        /// TRACE listeners
        /// </summary>
        public static bool FileLogging
        {
            set
            {
                //Only create new streams if they don't exist yet.
                if (value && !loggingIsOn)
                {
                    //Set up default path if not set
                    if (fileLoggingPath == "")
                        fileLoggingPath = Directory.GetCurrentDirectory() + "\\TalbeRioAPI_TraceLog.txt";
                    objStream = new FileStream(fileLoggingPath, FileMode.Create);
                    objTraceListener = new TextWriterTraceListener(objStream);
                    Trace.Listeners.Add(objTraceListener);
                    Trace.WriteLine(String.Format("### Trace Logging Enabled at {0} ###", DateTime.Now));
                    loggingIsOn = true;
                }
                else if (!value && loggingIsOn)
                {
                    Trace.WriteLine(String.Format("### Trace Logging Disabled at {0} ###", DateTime.Now));
                    Trace.Flush();
                    Trace.Listeners.Remove(objTraceListener);
                    objStream.Close();
                    loggingIsOn = false;
                }
            }
        }
        #endregion
    }

}
