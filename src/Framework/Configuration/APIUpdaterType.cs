namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Which program the configuration is used by.
    /// </summary>
    public enum APIUpdaterType
    {
        CommandLine,
        ApiUpdaterApplication,
    }
}
