/*
 * Checks how update configurations are gathered from an engine assembly's Obsolete and MovedFrom
 * attributes, how they are cached between runs, and how type and member specs print and match.
 * ComputeConfigurationProvider takes the engine paths, a cache folder or null, a provider whose
 * entries are carried over, and a third argument given here as an empty array or null. The spec
 * tests parse both sides from text and call the configured spec's Matches on the spec read from
 * code.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// One engine holds each case the reader must tell apart: a marked overload beside an
        /// unmarked one, a full retarget with (*) parameters, a marker with no arrow, a type
        /// rename, and MovedFrom with a namespace, with an assembly, with only a class name, or
        /// with autoUpdateAPI false.
        /// </summary>
        private const string Engine = @"
using System;
namespace Engine
{
    public class Thing
    {
        [Obsolete(""(UnityUpgradable) -> NewName"")] public void OldName(int x) { }
        public void OldName(string s) { }
        [Obsolete(""(UnityUpgradable) -> [Engine] Engine.Helpers.Compute(*)"")] public static int Compute(int x) => x;
        [Obsolete(""Gone. (UnityUpgradable)"")] public int NoTarget => 0;
    }
    public class Other { public void OldName(int x) { } }
    [Obsolete(""(UnityUpgradable) -> Engine.Modern"")] public class Legacy { }
}
namespace NewPlace
{
    [MovedFrom(true, ""OldPlace"", null, null)] public class Shifted { }
    [MovedFrom(true, ""OldNs"", ""OldModule"", null)] public class Mover { }
    [MovedFrom(true, null, null, ""OldClassName"")] public class Renamed { }
    [MovedFrom(false, ""Elsewhere"", null, null)] public class NotUpdated { }
    public class MovedFromAttribute : Attribute { public MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace, string sourceAssembly, string sourceClassName) { } }
}";

        [Fact]
        public void ComputeConfigurationProvider_ReadsEntriesFromAttributes()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", Engine);

            // No cache folder is given, and the default provider's entries are carried into the
            // result.
            var provider = new[] { engine }.ComputeConfigurationProvider(null, DefaultConfiguration.Provider, new string[0]);

            var rename = provider.MemberReferencesToReplace.Single(c => c.Source.MemberName == "OldName");
            Assert.True(rename.IsSimpleNameReplacement());
            Assert.Equal("NewName", rename.Target.MemberName);
            var compute = provider.MemberReferencesToReplace.Single(c => c.Source.MemberName == "Compute");
            Assert.False(compute.IsSimpleNameReplacement());
            Assert.Equal("[Engine] Engine.Helpers", compute.Target.DeclaringType.ToString());
            Assert.True(compute.Target.HasSameParameterListAsOriginal());
            // Two member entries: NoTarget has no arrow and gives none, and neither the unmarked
            // string overload nor Other.OldName adds any.
            Assert.Equal(2, provider.MemberReferencesToReplace.Count);

            // Renamed keeps its namespace, so its old name is NewPlace.OldClassName; Shifted and
            // Mover change namespace only and are not type replacements.
            Assert.Equal(new[] { "[Engine] Engine.Legacy -> Engine.Modern", "[Engine] NewPlace.OldClassName -> [Engine] NewPlace.Renamed" },
                provider.TypesToReplace.Select(c => c.ToString()).OrderBy(text => text));

            var shifted = provider.MoveToNamespace.Single(c => c.Source.EntityName == "Shifted");
            Assert.Equal(("OldPlace", "NewPlace", false), (shifted.Source.Namespace, shifted.Target, shifted.IsInDifferentAssembly));
            var mover = provider.MoveToNamespace.Single(c => c.Source.EntityName == "Mover");
            Assert.Equal(("OldModule", "NewPlace", true), (mover.Source.DefiningAssembly, mover.Target, mover.IsInDifferentAssembly));
            // Renamed names no namespace and NotUpdated has autoUpdateAPI false, so neither
            // becomes a namespace move.
            Assert.Equal(2, provider.MoveToNamespace.Count);

            Assert.Equal(DefaultConfiguration.Provider.PropertyGetsToReplaceWithGenericMethod.Count, provider.PropertyGetsToReplaceWithGenericMethod.Count);
        }

        [Fact]
        public void MemberEntry_MatchesOnlyReferencesToTheRetiredMember()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", Engine);
            var user = assemblies.Compile("user", "User", @"
public static class Game
{
    public static void Run(Engine.Thing thing, Engine.Other other) { thing.OldName(1); thing.OldName(""s""); other.OldName(1); }
}", engine);
            // A fresh provider keeps the default entries out of the lookup.
            var rename = new[] { engine }.ComputeConfigurationProvider(null, new ConfigurationProvider(), null).MemberReferencesToReplace.Single(c => c.Source.MemberName == "OldName");

            using var assembly = AssemblyDefinition.ReadAssembly(user);
            var calls = assembly.MainModule.GetType("Game").Methods.Single(m => m.Name == "Run").Body.Instructions
                .Select(i => i.Operand).OfType<MethodReference>().ToArray();

            // Only thing.OldName(1) matches: the string overload differs in parameter types, and
            // Other.OldName differs in declaring type.
            Assert.Equal(new[] { true, false, false }, calls.Select(call => rename.Source.Matches(call.AsReferenceSpec())));
        }

        [Fact]
        public void ComputeConfigurationProvider_TakesEntriesFromTheCacheOnTheNextRun()
        {
            using var assemblies = new TestAssemblies();
            var engine = assemblies.Compile("engine", "Engine", Engine);
            var cacheRoot = Path.Combine(assemblies.Root, "cache");

            var first = new[] { engine }.ComputeConfigurationProvider(cacheRoot, new ConfigurationProvider(), null);
            var cacheFile = Directory.GetFiles(cacheRoot).Single();
            // Without default entries, the six lines match the two member, two type and two
            // namespace entries read above.
            Assert.Equal(6, File.ReadAllLines(cacheFile).Length);
            // Keeping only the Legacy lines shows that the next run takes its entries from this
            // file instead of reading the attributes again.
            File.WriteAllLines(cacheFile, File.ReadAllLines(cacheFile).Where(line => line.Contains("Legacy")));

            var second = new[] { engine }.ComputeConfigurationProvider(cacheRoot, new ConfigurationProvider(), null);

            Assert.Equal(first.TypesToReplace.Single(c => c.Source.EntityName == "Legacy").ToString(), second.TypesToReplace.Single().ToString());
            Assert.Empty(second.MemberReferencesToReplace);
        }

        [Theory]
        [InlineData("[Engine] Ns.Outer/Inner<T>")]
        [InlineData("[Engine, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null] Ns.Type")]
        public void TypeSpec_PrintsWhatItParsed(string text)
        {
            // Round trips keep nested types after a slash, generic parameters, and a full assembly
            // name.
            Assert.Equal(text, TypeReferenceSpec.Parse(text).ToString());
        }

        [Theory]
        [InlineData("[mscorlib] System.Int32 [Engine] Ns.Type.Method<T>(System.String, Ns.Other[], [*] System.Single)")]
        [InlineData("[Engine] Ns.Type..ctor(*)")]
        [InlineData("NewName")]
        public void MemberSpec_PrintsWhatItParsed(string text)
        {
            // The forms cover a return type before the declaring type, array and [*] parameters, a
            // constructor written ..ctor with (*) for any parameters, and a bare member name.
            Assert.Equal(text, MemberReferenceSpec.Parse(text).ToString());
        }

        [Theory]
        [InlineData("[Engine] Ns.Type", "[Engine] Ns.Type", true)]
        [InlineData("[*] Ns.Type", "[Engine] Ns.Type", true)]
        [InlineData("Ns.Type", "[Engine] Ns.Type", true)]
        [InlineData("*", "[Engine] Ns.Other", true)]
        [InlineData("[Other] Ns.Type", "[Engine] Ns.Type", false)]
        [InlineData("[Engine] Ns.Type", "[Engine] Ns.Outer/Type", false)]
        [InlineData("[Engine] Ns.Type<T>", "[Engine] Ns.Type<A, B>", false)]
        public void TypeSpec_MatchesWhereTheConfigurationStatesSomething(string configured, string read, bool expected)
        {
            // An omitted or [*] assembly and a bare * on the configured side match anything; a
            // differing assembly name, nesting or generic arity does not.
            Assert.Equal(expected, TypeReferenceSpec.Parse(configured).Matches(TypeReferenceSpec.Parse(read)));
        }

        [Theory]
        [InlineData("[Engine] Ns.Type.M(System.Int32)", "System.Void [Engine] Ns.Type.M([lib] System.Int32)", true)]
        [InlineData("[Engine] Ns.Type.M(*)", "System.Void [Engine] Ns.Type.M(System.Int32, System.String)", true)]
        [InlineData("[Engine] Ns.Type.M(System.Int32)", "System.Void [Engine] Ns.Type.M(System.Int32, System.String)", false)]
        [InlineData("System.Single [Engine] Ns.Type.M()", "System.Int32 [Engine] Ns.Type.M()", false)]
        [InlineData("[Engine] Ns.Type.M<T>()", "System.Void [Engine] Ns.Type.M()", false)]
        public void MemberSpec_MatchesWhereTheConfigurationStatesSomething(string configured, string read, bool expected)
        {
            // An unqualified configured parameter type matches one with an assembly, and (*)
            // matches any list, but a stated return type, the parameter count and the generic
            // arity must agree.
            Assert.Equal(expected, MemberReferenceSpec.Parse(configured).Matches(MemberReferenceSpec.Parse(read)));
        }
    }
}
