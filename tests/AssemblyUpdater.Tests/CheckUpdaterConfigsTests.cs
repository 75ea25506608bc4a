/*
 * Drives the checkupdaterconfigs and dependencygraph commands through TestAssemblies.Run, which
 * calls Program.Main in-process and captures what it prints, and compares exit codes with the
 * ReturnValues constants. Each test compiles small assemblies into its own temporary folder. The
 * log-level test changes a process-wide environment variable and relies on the tests running one
 * at a time.
 */
using System;
using System.IO;
using AssemblyUpdater.Application;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class CheckUpdaterConfigsTests
    {
        /// <summary>
        /// Declared in the test source because the compiled engines reference only the framework;
        /// the MovedFrom case appends it so the attribute resolves.
        /// </summary>
        private const string MovedFrom = "public class MovedFromAttribute : System.Attribute { public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace, string sourceAssembly, string sourceClassName) { } }";

        /// <summary>
        /// An Obsolete message carrying the (UnityUpgradable) marker and a MovedFrom attribute each
        /// count as a configuration; a plain Obsolete and no attribute both give Success.
        /// </summary>
        [Theory]
        [InlineData("[System.Obsolete(\"Use New. (UnityUpgradable) -> New\")] public class Old { }", ReturnValues.ContainsUpdaterConfigurations)]
        [InlineData("[MovedFrom(true, \"OldNs\", null, null)] public class Moved { } " + MovedFrom, ReturnValues.ContainsUpdaterConfigurations)]
        [InlineData("[System.Obsolete(\"Do not use.\")] public class Old { }", ReturnValues.Success)]
        [InlineData("public class Plain { }", ReturnValues.Success)]
        public void CheckUpdaterConfigs_TellsWhetherTheAssemblyPublishesConfigurations(string source, int expected)
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", source);

            Assert.Equal(expected, TestAssemblies.Run("checkupdaterconfigs", "-a", engine, "-s", Path.GetDirectoryName(engine)).ExitCode);
        }

        [Fact]
        public void LogLevelComesFromTheEnvironment()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", "public class Plain { }");
            var arguments = new[] { "checkupdaterconfigs", "-a", engine, "-s", "." };

            // At the default level the per-assembly message is not printed; setting the variable
            // to verbose makes it appear.
            Assert.DoesNotContain("Checking assembly", TestAssemblies.Run(arguments).Output);
            Environment.SetEnvironmentVariable("ASSEMBLYUPDATER_LOG_LEVEL", "verbose");
            try
            {
                Assert.Contains("Checking assembly", TestAssemblies.Run(arguments).Output);
            }
            finally
            {
                // Cleared in finally so that a failed assertion does not leave later runs logging
                // verbosely.
                Environment.SetEnvironmentVariable("ASSEMBLYUPDATER_LOG_LEVEL", null);
            }
        }

        [Fact]
        public void DependencyGraph_ListsDependenciesAndFiltersThoseWithoutConfigurations()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", "[System.Obsolete(\"(UnityUpgradable) -> New\")] public class Old { }");
            var plain = assemblies.Compile("engine", "Plain", "public class Plain { }");
            var graph = Path.Combine(assemblies.Root, "graph.json");
            File.WriteAllText(graph, System.Text.Json.JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string[]> { ["User.dll"] = new[] { engine, plain } }));

            var all = TestAssemblies.Run("dependencygraph", "-i", graph);
            Assert.Equal(ReturnValues.Success, all.ExitCode);
            // Each input assembly name is printed on its own line, followed by its dependencies,
            // one per line, each after a tab.
            Assert.Equal($"User.dll{Environment.NewLine}\t{engine}{Environment.NewLine}\t{plain}{Environment.NewLine}", all.Output);

            var withConfigurations = TestAssemblies.Run("dependencygraph", "-i", graph, "-c");
            // With -c, Plain is dropped because its source has no upgradable Obsolete entry.
            Assert.Equal($"User.dll{Environment.NewLine}\t{engine}{Environment.NewLine}", withConfigurations.Output);

            var missing = TestAssemblies.Run("dependencygraph", "-i", Path.Combine(assemblies.Root, "missing.json"));
            // A missing graph file gives InternalError, with the exception's type name on standard
            // error.
            Assert.Equal(ReturnValues.InternalError, missing.ExitCode);
            Assert.Contains("FileNotFoundException", missing.Error);
        }
    }
}
