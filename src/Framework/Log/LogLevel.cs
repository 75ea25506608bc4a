namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Ordered from the least to the most detailed; a listener logs every level up to its own.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Information = Info,
        NoisyInfo,
        Verbose,
        Debug,
        Diagnostics,
    }
}
