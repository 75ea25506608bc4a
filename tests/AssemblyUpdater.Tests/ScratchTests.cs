using System.Linq;
using Mono.Cecil;
using Xunit;
using Xunit.Abstractions;

namespace AssemblyUpdater.Tests
{
    public class ScratchTests
    {
        private readonly ITestOutputHelper output;
        public ScratchTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void Parse()
        {
            var a = AssemblyDefinition.ReadAssembly("/tmp/Game.updated.dll");
            foreach (var i in a.MainModule.GetType("Game.Player").Methods.First(m => m.Name == "Spawn").Body.Instructions) output.WriteLine(i.ToString());
            foreach (var r in a.MainModule.AssemblyReferences) output.WriteLine(r.FullName);
            foreach (var c in a.CustomAttributes) output.WriteLine(c.AttributeType.FullName);
            output.WriteLine((string)TestAssemblies.Call("/tmp/Game.updated.dll", "/work/main/stubs/UnityEngine/bin/Debug/netstandard2.0", "Game.Player", "Spawn"));
        }
    }
}
