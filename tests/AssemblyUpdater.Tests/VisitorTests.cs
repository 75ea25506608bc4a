/*
 * Compiles seven libraries, each used by the user assembly in a different way: base class,
 * interface, field type, generic constraint, local variable, static call, and typeof in an
 * attribute argument. The test adds an assembly reference that nothing uses and runs the updater
 * pipeline with a default-constructed ConfigurationProvider. It then checks that the original
 * references remain, in their original order, and that the written assembly still runs against the
 * libraries.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class VisitorTests
    {
        [Fact]
        public void DanglingAssemblyReferenceRemover_KeepsEveryUsedReferenceAndDropsTheUnusedOne()
        {
            using var assemblies = new TestAssemblies();
            var libraries = new[]
            {
                assemblies.Compile("libs", "BaseLib", "namespace BaseLib { public class Base { } }"),
                assemblies.Compile("libs", "IfaceLib", "namespace IfaceLib { public interface IThing { } }"),
                assemblies.Compile("libs", "FieldLib", "namespace FieldLib { public class Payload { } }"),
                assemblies.Compile("libs", "ConstraintLib", "namespace ConstraintLib { public class Constraint { } }"),
                assemblies.Compile("libs", "LocalLib", "namespace LocalLib { public class Counter { } }"),
                assemblies.Compile("libs", "CallLib", "namespace CallLib { public static class Calls { public static int Three() => 3; } }"),
                assemblies.Compile("libs", "AttrLib", "namespace AttrLib { public class Marker { } }"),
            };
            var user = assemblies.Compile("user", "User", @"
public class TagAttribute : System.Attribute { public TagAttribute(System.Type type) { } }
[Tag(typeof(AttrLib.Marker))]
public class User : BaseLib.Base, IfaceLib.IThing
{
    public FieldLib.Payload payload;
    public static bool Constrained<T>() where T : ConstraintLib.Constraint => true;
    public static int Run() { LocalLib.Counter counter = null; return (counter == null ? 1 : 0) + CallLib.Calls.Three(); }
}", libraries);

            // Points the resolver at the libs directory so library types can be resolved while the
            // pipeline visits the assembly.
            var resolver = new AssemblyResolver(null);
            resolver.AddSearchDirectory(Path.Combine(assemblies.Root, "libs"));
            using (var assembly = AssemblyDefinition.ReadAssembly(user, new ReaderParameters { AssemblyResolver = resolver }))
            {
                // Names and order are taken before the extra reference is added, for comparison
                // after the pipeline runs.
                var references = assembly.MainModule.AssemblyReferences.Select(r => r.Name).ToArray();
                Assert.Subset(references.ToHashSet(), libraries.Select(Path.GetFileNameWithoutExtension).ToHashSet());
                // Nothing in the assembly uses this reference, so the pipeline is expected to drop
                // it.
                assembly.MainModule.AssemblyReferences.Add(new AssemblyNameReference("Unused", new Version(1, 0, 0, 0)));

                new AssemblyUpdaterPipeline().Run(AssemblyUpdaterContext.From(assembly, new ConfigurationProvider()));

                // Sequence equality: every used reference is kept, in place, and only "Unused" is
                // gone.
                Assert.Equal(references, assembly.MainModule.AssemblyReferences.Select(r => r.Name));
                Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));
                assembly.Write(assemblies.Output);
            }

            // Run returns 1 for the null counter plus 3 from CallLib, giving 4.
            Assert.Equal(4, TestAssemblies.Call(assemblies.Output, Path.Combine(assemblies.Root, "libs"), "User", "Run"));
        }
    }
}
