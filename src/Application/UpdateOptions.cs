/*
 * The "update" command-line verb: the shared assembly options plus a switch that turns off cache
 * files.
 */
using CommandLine;

namespace AssemblyUpdater.Application
{
    [Verb("update", HelpText = "Apply updates to an assembly.")]
    class UpdateOptions : AssemblyOptions
    {
        [Option('d', "DisableCache", HelpText = "Disables reading and writing of cache files", Default = false)]
        public bool DisableCache { get; set; }
    }
}
