namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// The declaration order sets the numeric values that the &gt;= comparison in TraceLogger
    /// relies on, so new levels must be inserted in severity order.
    /// </summary>
    public enum TraceLoggerLevel
    {
        Verbose,
        Info,
        Warning,
        Error,
        Critical
    }
}
