using System.Collections.Generic;
using CommandLine;

namespace AssemblyUpdater.Application
{
    class AssemblyOptions
    {
        [Option('a', "assembly", Required = true, HelpText = "Full path of the assembly to be updated")]
        public string Assembly { get; set; }

        [Option('v', "api-version", HelpText = "Specifies the current version of Unity API")]
        public string APIVersion { get; set; }

        /// <summary>
        /// It is a single string, so multiple folders must be joined by the caller's own
        /// convention. A leading "+" asks for the folder to be searched recursively.
        /// </summary>
        [Option('s', "SearchPath", Required = true, HelpText = "Path used to resolve assemblies")]
        public string AssemblySearchFolders { get; set; }

        /// <summary>
        /// Unnamed trailing arguments are kept in order as configuration provider names.
        /// </summary>
        [Value(0)]
        public IList<string> ConfigurationProviders { get; set; }

        // optimally DateTime should be passed to Unity as a string
        // Unity ICall for passing strings is slow, so we cheat with longs
        [Option('t', "timestamp", Default = 0L, HelpText = "DateTime.ticks just before invoking the updater (used for performance measurement).")]
        public long TimeStamp { get; set; }

        [Option('o', "output", HelpText = "File path to save the updated assembly")]
        public string OutputPath { get; set; }

        // Legacy *nix style exitcodes were changed from 1 to 0. This option provides an
        // escape hatch for specific scripts/applications that depend on the
        // old behaviour to be updated to expect the new style codes.
        [Option('e', "posixexitcode", HelpText = "When set changes exitcode behaviour to 0 meaning success and 1 meaning there's a problem")]
        public bool PosixExitCode { get; set; }

        [Option('w', "alwayswriteoutputfile", HelpText = "When set the output file is written even if the assembly didnt need to be updated")]
        public bool AlwaysWriteOutputFile { get; set; }
    }
}
