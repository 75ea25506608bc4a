/*
 * Command-line verb for checking an assembly for updater configs; it takes the shared assembly
 * options.
 */
using CommandLine;

namespace AssemblyUpdater.Application
{
    [Verb("checkupdaterconfigs", HelpText = "Checks whether an assembly contains updater configs.")]
    class CheckUpdaterConfigOptions : AssemblyOptions
    {
    }
}
