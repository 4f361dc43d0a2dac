namespace DataLayer
{
    /// <summary>
    /// Logging levels in the order of System.Diagnostics.TraceLevel; the settings store the index.
    /// </summary>
    public enum LogLevel
    {
        Off,
        Errors,
        Warnings,
        Informationals,
        Debugs
    }
}
