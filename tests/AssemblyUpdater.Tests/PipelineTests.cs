/*
 * Runs the update pipeline in-process on a user assembly compiled against one engine and resolved
 * against another, then loads the written assembly against the new engine and calls one of its
 * methods. Each test fills a ConfigurationProvider with the entries under test. RunPipelineAndCall
 * compiles both engines, reads the user assembly with a resolver pointed at the new engine, builds
 * a context, runs the pipeline, checks the Cancel and RequireUpdate flags, and writes the result.
 * The value returned tells which members the rewritten IL reached.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using AssemblyUpdater.Configuration;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// Each step run in-process, as a library caller does: the caller reads the assembly, builds
    /// the configuration and runs the pipeline.
    /// </summary>
    public class PipelineTests
    {
        /// <summary>
        /// Value returns a float here but an int in the new engine, and Sum lacks the two-argument
        /// overload, so the written calls depend on the configured edits.
        /// </summary>
        private const string OldEngine = @"
namespace Engine
{
    public class Thing
    {
        public void Log(string message) => throw new System.InvalidOperationException(message);
        public static int Sum(int a, int b, int c) => -1;
        public float Value() => 1.5f;
        public int Twice(int x) => -1;
        public static T Echo<T>(T value) => default;
        public T Mirror<T>(T value) => default;
    }
    public class MarkAttribute : System.Attribute { }
}";

        /// <summary>
        /// Besides Value, which returns 7, only Helpers and the two-argument Sum compute a result;
        /// the members kept from the old engine return -1 or default, or throw, so a computed
        /// result shows that the call was redirected.
        /// </summary>
        private const string NewEngine = @"
namespace Engine
{
    public class Thing
    {
        public void Log(string message) => throw new System.InvalidOperationException(message);
        public static int Sum(int a, int b, int c) => -1;
        public static int Sum(int a, int b) => a + b;
        public int Value() => 7;
        public int Twice(int x) => -1;
        public static T Echo<T>(T value) => default;
        public T Mirror<T>(T value) => default;
    }
    public class MarkAttribute : System.Attribute { }
    public static class Helpers
    {
        public static int Twice(int x) => x * 2;
        public static T Echo<T>(T value) => value;
        public static T Mirror<T>(T value) => value;
    }
}";

        /// <summary>
        /// Expected results: Removed gives 42 only if the throwing Log call is gone, Shortened
        /// gives 3 from Sum(1, 2), Converted gives 14 from 7 times 2, Replaced gives 10 from
        /// Helpers.Twice(5), and Echoed gives 11 from 5 plus 6.
        /// </summary>
        private const string User = @"
public static class Game
{
    [Engine.Mark] public static int Removed() { new Engine.Thing().Log(""boom""); return 42; }
    public static int Shortened() => Engine.Thing.Sum(1, 2, 100);
    public static float Converted() => new Engine.Thing().Value() * 2;
    public static int Replaced() => new Engine.Thing().Twice(5);
    public static int Echoed() => Engine.Thing.Echo(5) + new Engine.Thing().Mirror(6);
}";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary root.
        /// </summary>
        private readonly TestAssemblies assemblies = new TestAssemblies();

        /// <summary>
        /// oldEngineName lets the old engine be compiled under another assembly name; with
        /// cancelled set, the pipeline must flag Cancel, nothing is written or called, and null
        /// comes back.
        /// </summary>
        private object RunPipelineAndCall(ConfigurationProvider configuration, string method, string oldEngineName = "Engine", bool cancelled = false)
        {
            var user = assemblies.Compile("user", "User", User, assemblies.Compile("old", oldEngineName, OldEngine));
            var engineFolder = Path.GetDirectoryName(assemblies.Compile("new", "Engine", NewEngine));

            // The user assembly was compiled against the old engine, but its references resolve
            // from the new engine's folder, so the pipeline sees the new members.
            var resolver = new AssemblyResolver(null);
            resolver.AddSearchDirectory(engineFolder);
            using (var assembly = AssemblyDefinition.ReadAssembly(user, new ReaderParameters { AssemblyResolver = resolver }))
            {
                var context = AssemblyUpdaterContext.From(assembly, configuration);
                new AssemblyUpdaterPipeline().Run(context);
                // Cancel is checked first; RequireUpdate must be set in every test that writes.
                Assert.Equal(cancelled, context.Cancel);
                if (cancelled)
                    return null;
                Assert.True(context.RequireUpdate);
                Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));
                assembly.Write(assemblies.Output);
            }

            return TestAssemblies.Call(assemblies.Output, engineFolder, "Game", method);
        }

        [Fact]
        public void MemberReferenceRemover_DropsTheCall()
        {
            var configuration = new ConfigurationProvider();
            configuration.MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig(MemberReferenceSpec.Parse("[Engine] Engine.Thing.Log(System.String)")));
            // An attribute's constructor is no call: it is left as it is.
            configuration.MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig(MemberReferenceSpec.Parse("[Engine] Engine.MarkAttribute..ctor()")));

            Assert.Equal(42, RunPipelineAndCall(configuration, "Removed"));
        }

        [Fact]
        public void MethodSignatureChanger_DropsConfiguredArguments()
        {
            var configuration = new ConfigurationProvider();
            // Index 2 is the third argument, so Sum(1, 2, 100) becomes Sum(1, 2), which is 3.
            configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig(MemberReferenceSpec.Parse("[Engine] Engine.Thing.Sum(System.Int32, System.Int32, System.Int32)"), new[] { 2 }));

            Assert.Equal(3, RunPipelineAndCall(configuration, "Shortened"));
        }

        [Fact]
        public void ImplicitlyConvertibleMemberTypeChange_CallsNewTypeAndConvertsBack()
        {
            var configuration = new ConfigurationProvider();
            // Int32 is taken from a throwaway module's type system to name the new return type.
            var int32 = ModuleDefinition.CreateModule("Types", ModuleKind.Dll).TypeSystem.Int32;
            configuration.ImplicitlyConvertibleMemberTypesToChange.Add(new ImplicitlyConvertibleMemberTypeChangeConfig(MemberReferenceSpec.Parse("System.Single Engine.Thing.Value()"), int32));

            // The int 7 is turned back into a float before the multiplication, giving 14f.
            Assert.Equal(14f, RunPipelineAndCall(configuration, "Converted"));
        }

        [Fact]
        public void ForcedUpdateRound_AppliesEachQueuedEditOnce()
        {
            var configuration = new ConfigurationProvider();
            configuration.MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig(MemberReferenceSpec.Parse("[Engine] Engine.Thing.Log(System.String)")));
            configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig(MemberReferenceSpec.Parse("[Engine] Engine.Thing.Sum(System.Int32, System.Int32, System.Int32)"), new[] { 2 }));
            var int32 = ModuleDefinition.CreateModule("Types", ModuleKind.Dll).TypeSystem.Int32;
            // Only this entry forces an extra round, and the results 42, 3 and 14f equal the
            // single-edit values of the tests above.
            configuration.ImplicitlyConvertibleMemberTypesToChange.Add(new ImplicitlyConvertibleMemberTypeChangeConfig(MemberReferenceSpec.Parse("System.Single Engine.Thing.Value()"), int32) { ForceUpdateRound = true });

            Assert.Equal(42, RunPipelineAndCall(configuration, "Removed"));
            // The helper compiled the new engine into the new folder, so the other methods are
            // called against it.
            var engineFolder = Path.Combine(assemblies.Root, "new");
            Assert.Equal(3, TestAssemblies.Call(assemblies.Output, engineFolder, "Game", "Shortened"));
            Assert.Equal(14f, TestAssemblies.Call(assemblies.Output, engineFolder, "Game", "Converted"));
        }

        [Fact]
        public void ForcedUpdateRound_IsKeptWhenALaterUpdateInTheRoundAsksForNone()
        {
            var configuration = new ConfigurationProvider();
            // Thing.Twice is first renamed to Triple, which neither engine defines, and the forced
            // round lets the second entry then send Triple to Helpers.Twice; 10 shows that both
            // applied even though the Log removal entry asks for no extra round.
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Twice(System.Int32)"), MemberReferenceSpec.Parse("Triple"), forceUpdateRound: true));
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Triple(System.Int32)"), MemberReferenceSpec.Parse("[*] System.Int32 [Engine] Engine.Helpers.Twice(*)")));
            configuration.MemberReferencesToRemove.Add(new MemberReferenceRemovalConfig(MemberReferenceSpec.Parse("[Engine] Engine.Thing.Log(System.String)")));

            Assert.Equal(10, RunPipelineAndCall(configuration, "Replaced"));
        }

        [Fact]
        public void AssemblyReferenceUpdater_ReplacesMatchingReference()
        {
            var configuration = new ConfigurationProvider();
            // The regex must match the whole name, and the new reference names Engine with version
            // 0.0.
            configuration.AssembliesToReplace.Add(new AssemblyReferenceUpdateConfig(new Regex("^LegacyEngine$"), new AssemblyNameReference("Engine", new System.Version())));

            // -1 comes from the new engine's three-argument Sum, showing that the call now binds
            // there.
            Assert.Equal(-1, RunPipelineAndCall(configuration, "Shortened", oldEngineName: "LegacyEngine"));
            using var written = AssemblyDefinition.ReadAssembly(assemblies.Output);
            // No LegacyEngine reference remains; the runtime's core library is the only other
            // reference.
            Assert.Equal(new[] { "Engine", "System.Private.CoreLib" }, written.MainModule.AssemblyReferences.Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void MemberReferenceReplacer_ReplacesInstanceCallWithStaticOnAnotherType()
        {
            var configuration = new ConfigurationProvider();
            // The target gives a return type with a [*] assembly and keeps the parameters with
            // (*); 10 shows that the instance call now reaches the static Helpers.Twice.
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Twice(System.Int32)"),
                MemberReferenceSpec.Parse("[*] System.Int32 [Engine] Engine.Helpers.Twice(*)")));

            Assert.Equal(10, RunPipelineAndCall(configuration, "Replaced"));
        }

        [Fact]
        public void MemberReferenceReplacer_MovesGenericMethodCallsToAnotherType()
        {
            var configuration = new ConfigurationProvider();
            // Echo is static and Mirror is an instance method; both keep their type argument T,
            // and 11 comes from the Helpers versions returning 5 and 6 where the old ones return
            // default.
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Echo<T>(*)"), MemberReferenceSpec.Parse("[Engine] Engine.Helpers.Echo<T>(*)")));
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Mirror<T>(*)"), MemberReferenceSpec.Parse("[Engine] Engine.Helpers.Mirror<T>(*)")));

            Assert.Equal(11, RunPipelineAndCall(configuration, "Echoed"));
        }

        [Fact]
        public void MemberReferenceReplacer_CancelsWhenTheTargetTypeIsMissing()
        {
            var configuration = new ConfigurationProvider();
            // Engine.Missing is defined in neither engine, so the replacement cannot resolve and
            // the pipeline cancels.
            configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(
                MemberReferenceSpec.Parse("[Engine] Engine.Thing.Twice(System.Int32)"), MemberReferenceSpec.Parse("[Engine] Engine.Missing.Twice(*)")));

            RunPipelineAndCall(configuration, "Replaced", cancelled: true);
        }

        [Fact]
        public void MethodRetargeter_CallsTheRetargetedMethodOnTheClip()
        {
            // GameObject.SampleAnimation here does nothing, so Run returns true only once the call
            // becomes clip.SampleAnimation(go, 0.5f).
            const string engine = @"
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { public void SampleAnimation(Object clip, float time) { } }
    public class AnimationClip : Object
    {
        public GameObject sampled; public float time;
        public void SampleAnimation(GameObject go, float t) { sampled = go; time = t; }
    }
}";
            var user = assemblies.Compile("user", "User", @"
using UnityEngine;
public static class Game
{
    public static bool Run() { var go = new GameObject(); var clip = new AnimationClip(); go.SampleAnimation(clip, 0.5f); return clip.sampled == go && clip.time == 0.5f; }
}", assemblies.Compile("engine", "UnityEngine", engine));

            // The engine folder is added to the resolver after reading, through the module, before
            // the pipeline resolves any reference.
            using (var assembly = AssemblyDefinition.ReadAssembly(user, new ReaderParameters { AssemblyResolver = new AssemblyResolver(null) }))
            {
                ((AssemblyResolver)assembly.MainModule.AssemblyResolver).AddSearchDirectory(Path.Combine(assemblies.Root, "engine"));
                // No test entries are given: the retarget comes from DefaultConfiguration.Provider
                // alone, since this engine carries no Obsolete markers.
                new AssemblyUpdaterPipeline().Run(AssemblyUpdaterContext.From(assembly, DefaultConfiguration.Provider));
                Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));
                assembly.Write(assemblies.Output);
            }

            Assert.Equal(true, TestAssemblies.Call(assemblies.Output, Path.Combine(assemblies.Root, "engine"), "Game", "Run"));
        }
    }
}
