namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// An entry that a pipeline step acts on.
    /// </summary>
    public interface IUpdateStepConfig
    {
        /// <summary>
        /// When set, applying the entry asks the pipeline for another round.
        /// </summary>
        bool ForceUpdateRound { get; }
    }
}
