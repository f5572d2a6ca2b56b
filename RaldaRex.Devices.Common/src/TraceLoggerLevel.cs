namespace RaldaRex.Devices.Common
{
    /// <summary>
    /// Declared from least to most severe, so the numeric values follow severity.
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
