/*
 * Compiles C# source into an old engine, an old module, user code built against them, and a new
 * engine, then runs the update verb with arguments from UpdateArguments. Each test checks the exit
 * code, whether an output file was written, and, by calling Game.Run in the written assembly, that
 * calls now reach the new engine's members. The new engine describes its changes in Obsolete
 * "(UnityUpgradable)" messages and MovedFrom attributes. Tests that expect output create the
 * output directory before running.
 */
using System.IO;
using System.Linq;
using AssemblyUpdater.Application;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// The update verb, run as a user would, on a user assembly built against an old engine, with
    /// the new engine as the configuration provider.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// The API the user assembly is compiled against. Each old member has a counterpart in the
        /// new engine that returns a different value, so the result string shows which
        /// implementation ran.
        /// </summary>
        private const string OldEngine = @"
namespace UnityEngine
{
    public class Thing { public int value = 1; public int Size => value; public static int OldCompute(int x) => x; }
    public class Legacy { public string Name() => ""legacy""; public class Mid { public class Inner { public string Name() => ""legacy inner""; } } }
    public class OldThing { public int Value => 1; }
}
namespace OldPlace { public class Shifted { public string Where() => ""old""; } }";

        /// <summary>
        /// Compiled as assembly "OldModule". The new engine's MovedFrom on NewNs.Mover names this
        /// namespace and assembly as its source, so after updating, the user should no longer
        /// reference this assembly.
        /// </summary>
        private const string OldModule = @"namespace OldNs { public class Mover { public string Go() => ""old module""; } }";

        /// <summary>
        /// The renamed and moved members marked obsolete here return -1, so a call the updater
        /// failed to rewrite shows up as -1 in Game.Run's result. Bracketed names such as
        /// "[UnityEngine]" give the target assembly for a relocated member or type.
        /// MovedFromAttribute is declared here with the four-argument constructor the attributes
        /// use.
        /// </summary>
        private const string NewEngine = @"
using System;
using UnityEngine.Scripting.APIUpdating;
namespace UnityEngine
{
    public class Thing
    {
        public int value = 1;
        [Obsolete(""Renamed. (UnityUpgradable) -> Count"")] public int Size => -1;
        public int Count => value * 10;
        [Obsolete(""(UnityUpgradable) -> [UnityEngine] UnityEngine.Helpers.Compute(*)"")] public static int OldCompute(int x) => -1;
    }
    public static class Helpers { public static int Compute(int x) => x * 2; }
    [Obsolete(""(UnityUpgradable) -> UnityEngine.Modern"")] public class Legacy { public string Name() => ""legacy""; }
    public class Modern { public string Name() => ""modern""; public class Mid { public class Inner { public string Name() => ""modern inner""; } } }
    [Obsolete(""(UnityUpgradable) -> [UnityEngine] UnityEngine.NewThing"")] public class OldThing { public int Value => -1; }
    public class NewThing { public int Value => 2; }
}
namespace UnityEngine.Widgets
{
    [MovedFrom(true, ""Legacy"", ""UnityEngine.Legacy"", null)] public class Widget { }
    [MovedFrom(true, ""Legacy"", ""UnityEngine.Legacy"", null)] public class MarkAttribute : Attribute { }
    [MovedFrom(true, ""Legacy"", ""UnityEngine.Legacy"", null)] public interface IShape { }
}
namespace NewPlace { [MovedFrom(true, ""OldPlace"", null, null)] public class Shifted { public string Where() => ""new""; } }
namespace NewNs { [MovedFrom(true, ""OldNs"", ""OldModule"", null)] public class Mover { public string Go() => ""moved""; } }
namespace UnityEngine.Scripting.APIUpdating
{
    public class MovedFromAttribute : Attribute
    {
        public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace, string sourceAssembly, string sourceClassName) { }
    }
}";

        /// <summary>
        /// Compiled as assembly "UnityEngine.Legacy" with namespace Legacy, matching the source
        /// namespace and assembly that MovedFrom gives for Widget, MarkAttribute and IShape.
        /// </summary>
        private const string OldLegacy = @"namespace Legacy { public class Widget { } public class MarkAttribute : System.Attribute { } public interface IShape { } }";

        /// <summary>
        /// One case of each change is joined with commas. After updating, Size becomes Count and
        /// yields 1 * 10 = 10, and OldCompute(4) becomes Helpers.Compute(4) and yields 8, which
        /// gives "10,8,modern,new,moved".
        /// </summary>
        private const string User = @"
public static class Game
{
    public static string Run()
    {
        var thing = new UnityEngine.Thing();
        var legacy = new UnityEngine.Legacy();
        return thing.Size + "","" + UnityEngine.Thing.OldCompute(4) + "","" + legacy.Name() + "","" + new OldPlace.Shifted().Where() + "","" + new OldNs.Mover().Go();
    }
}";

        /// <summary>
        /// The user assembly references "UnityEngine" from the "old" directory. The new engine has
        /// the same assembly name but sits in "new", so only the directory passed to the updater
        /// and to Call decides which engine is used.
        /// </summary>
        private static (string User, string NewEngine) Build(TestAssemblies assemblies)
        {
            var oldEngine = assemblies.Compile("old", "UnityEngine", OldEngine);
            var oldModule = assemblies.Compile("old", "OldModule", OldModule);
            return (assemblies.Compile("user", "User", User, oldEngine, oldModule), assemblies.Compile("new", "UnityEngine", NewEngine));
        }

        /// <summary>
        /// Extra options go before the engine path, which stays the last argument and serves as the
        /// configuration provider.
        /// </summary>
        private static string[] UpdateArguments(TestAssemblies assemblies, string user, string engine, params string[] options)
        {
            return new[] { "update", "-a", user, "-s", Path.GetDirectoryName(engine), "-o", assemblies.Output, "-d" }.Concat(options).Append(engine).ToArray();
        }

        [Fact]
        public void Update_RewritesRenamedReplacedAndMovedApi()
        {
            using var assemblies = new TestAssemblies();
            var (user, engine) = Build(assemblies);
            Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));

            // Runs the tool in-process and returns its exit code, standard output and error text.
            var (exitCode, output, _) = TestAssemblies.Run(UpdateArguments(assemblies, user, engine));

            // The captured output is the failure message, so the updater's log appears when the
            // exit code is wrong.
            Assert.True(ReturnValues.UpdatesApplied == exitCode, output);
            // Loads the written assembly next to the new engine's directory and invokes Game.Run.
            Assert.Equal("10,8,modern,new,moved", TestAssemblies.Call(assemblies.Output, Path.GetDirectoryName(engine), "Game", "Run"));
            using var written = AssemblyDefinition.ReadAssembly(assemblies.Output);
            // Mover now resolves to NewNs in the new engine, so no reference to OldModule should
            // remain.
            Assert.DoesNotContain(written.MainModule.AssemblyReferences, reference => reference.Name == "OldModule");
        }

        /// <summary>
        /// Each case puts OldThing, which is replaced by NewThing, into a different position: a
        /// generic argument, a lambda, nested generics, base types, attributes on a type, field and
        /// method, a type nested under a replaced type, and interfaces. The value 2 rather than -1
        /// proves the rewrite. Some cases close Game early and open further types, and the closing
        /// brace added in the test closes the last one. In the attribute case,
        /// "2PlainerUnityEngine.Widgets.MarkAttribute11" is 2 + base name + the moved attribute's
        /// full name + one attribute each on the field and the method.
        /// </summary>
        [Theory]
        [InlineData("public static string Run() { var names = new List<string>(); names.Add(new OldThing().Value.ToString()); return names[0]; }", "2")]
        [InlineData("public static string Run() => new List<OldThing> { new OldThing() }.Sum(t => t.Value).ToString();", "2")]
        [InlineData("public static string Run() { var nested = new List<List<OldThing>> { new List<OldThing> { new OldThing() } }; return nested[0][0].Value.ToString(); }", "2")]
        [InlineData(@"
    public static string Run() => new OldThing().Value + typeof(Marked).BaseType.Name + typeof(Marked).GetCustomAttributes(false).Single().GetType().FullName
        + typeof(Marked).GetField(""Field"").GetCustomAttributes(false).Length + typeof(Marked).GetMethod(""M"").GetCustomAttributes(false).Length;
}
public class Plainer : Legacy.Widget { }
[Legacy.Mark] public class Marked : Plainer { [Legacy.Mark] public int Field; [Legacy.Mark] public void M() { }", "2PlainerUnityEngine.Widgets.MarkAttribute11")]
        [InlineData("public static string Run() => new UnityEngine.Legacy.Mid.Inner().Name();", "modern inner")]
        [InlineData(@"
    public static string Run() => new OldThing().Value + typeof(Shaped).BaseType.Name + typeof(Shaped).GetInterfaces().Single().FullName + typeof(IRound).GetInterfaces().Single().Name;
}
public class Shaped : Legacy.IShape { }
public interface IRound : Legacy.IShape {", "2ObjectUnityEngine.Widgets.IShapeIShape")]
        public void Update_RewritesEverydayCodeThatRunsOnTheNewEngine(string members, string expected)
        {
            using var assemblies = new TestAssemblies();
            // List and Sum in the cases need the runtime's System.Collections and System.Linq
            // assemblies as references.
            var framework = Path.GetDirectoryName(typeof(object).Assembly.Location);
            // "using UnityEngine" makes the bare name OldThing bind to UnityEngine.OldThing in the
            // old engine.
            var user = assemblies.Compile("user", "User", "using System.Collections.Generic; using System.Linq; using UnityEngine; public static class Game {" + members + "}",
                assemblies.Compile("old", "UnityEngine", OldEngine), assemblies.Compile("old", "UnityEngine.Legacy", OldLegacy),
                Path.Combine(framework, "System.Collections.dll"), Path.Combine(framework, "System.Linq.dll"));
            var engine = assemblies.Compile("new", "UnityEngine", NewEngine);
            Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));

            var (exitCode, output, error) = TestAssemblies.Run(UpdateArguments(assemblies, user, engine));

            // Error text is included because a failure in these cases can be reported there rather
            // than in output.
            Assert.True(ReturnValues.UpdatesApplied == exitCode, output + error);
            Assert.Equal(expected, TestAssemblies.Call(assemblies.Output, Path.GetDirectoryName(engine), "Game", "Run"));
        }

        [Fact]
        public void Update_StampMakesTheNextRunUpToDateUnlessWritingIsForced()
        {
            using var assemblies = new TestAssemblies();
            var (user, engine) = Build(assemblies);
            Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));
            // The first run with API version 1.0 rewrites the assembly and writes it to Output.
            Assert.Equal(ReturnValues.UpdatesApplied, TestAssemblies.Run(UpdateArguments(assemblies, user, engine, "-v", "1.0")).ExitCode);
            var updated = Path.Combine(assemblies.Root, "user", "Updated.dll");
            // The updated assembly becomes the next input, and Output is left free so that any
            // later write can be detected.
            File.Move(assemblies.Output, updated);

            // Same input and same version: the tool reports UpToDate and writes nothing.
            Assert.Equal(ReturnValues.UpToDate, TestAssemblies.Run(UpdateArguments(assemblies, updated, engine, "-v", "1.0")).ExitCode);
            Assert.False(File.Exists(assemblies.Output));

            // "-w" forces a write even though the input is up to date.
            TestAssemblies.Run(UpdateArguments(assemblies, updated, engine, "-v", "1.0", "-w"));
            Assert.True(File.Exists(assemblies.Output));

            // Another API version makes it a candidate again; with nothing left to change nothing is written.
            File.Delete(assemblies.Output);
            // Success rather than UpdatesApplied, because the input was already rewritten on the
            // first run.
            Assert.Equal(ReturnValues.Success, TestAssemblies.Run(UpdateArguments(assemblies, updated, engine, "-v", "2.0")).ExitCode);
            Assert.False(File.Exists(assemblies.Output));
        }

        [Fact]
        public void Update_PosixExitCodeTurnsUpdatesAppliedIntoSuccess()
        {
            using var assemblies = new TestAssemblies();
            var (user, engine) = Build(assemblies);
            Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));

            // "-e" reports Success where UpdatesApplied would otherwise be returned, and the
            // updated assembly is still written.
            Assert.Equal(ReturnValues.Success, TestAssemblies.Run(UpdateArguments(assemblies, user, engine, "-e")).ExitCode);
            Assert.True(File.Exists(assemblies.Output));
        }

        [Fact]
        public void Update_InputReferencingNoConfigurationAssemblyIsUpToDate()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("new", "UnityEngine", NewEngine);
            // The user code uses only the framework, so it references no assembly the
            // configuration applies to.
            var user = assemblies.Compile("user", "User", "public static class Game { public static int Run() => 1; }");

            Assert.Equal(ReturnValues.UpToDate, TestAssemblies.Run(UpdateArguments(assemblies, user, engine)).ExitCode);
            Assert.False(File.Exists(assemblies.Output));
        }

        [Fact]
        public void Update_WithoutAssemblyIsInvalidCommandLine()
        {
            // Both a missing "-a" and an unknown verb are rejected before any work is done.
            Assert.Equal(ReturnValues.InvalidCommandLine, TestAssemblies.Run("update", "-s", ".", "-o", "out.dll").ExitCode);
            Assert.Equal(ReturnValues.InvalidCommandLine, TestAssemblies.Run("nosuchverb").ExitCode);
        }
    }
}
