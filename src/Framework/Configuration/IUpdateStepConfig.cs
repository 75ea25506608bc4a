namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// An entry that a pipeline step acts on, as handed to shared helpers such as the numeric
    /// conversion updater.
    /// </summary>
    public interface IUpdateStepConfig
    {
    }
}
