using CommandLine;

namespace AssemblyUpdater.Application
{
    /// <summary>
    /// This function is not exposed to the Editor at the moment. Updates
    /// already save the dependency graph, and when new updates come in,
    /// the dependency graph they produce is an extension of the old one.
    /// Thus there's no new information. We keep this here as it is helpful
    /// for development and can be useful as documentation.
    /// </summary>
    [Verb("dependencygraph", HelpText = "Dependency graph related operations (used for debugging)")]
    class DependencyGraph
    {
        [Option('i', "input", Required = true, HelpText = "Dependency graph file path.")]
        public string Input { get; set; }

        /// <summary>
        /// When set, dependencies with no configured updates are filtered out.
        /// </summary>
        [Option('c', "excludeNonConfig", Required = false, HelpText = "Show only dependencies with configured updates.")]
        public bool ExcludeNonUpdateConfigs { get; set; }
    }
}
