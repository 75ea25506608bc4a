/*
 * Compiles a user assembly against an engine without retirement markers, then runs the update
 * command against a second engine where rigidbody and AddComponent(string) are marked upgradable,
 * and finally executes and inspects the written assembly. The new engine stores the last added
 * component, so Run can only return true when both calls are rewritten. The Variable and Unknown
 * methods check which calls are left alone.
 */
using System.IO;
using System.Linq;
using AssemblyUpdater.Application;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// The built-in rewrites of retired component accessors and of AddComponent with a type name.
    /// </summary>
    public class ComponentStepsTests
    {
        private const string OldEngine = @"
using System;
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Rigidbody : Component { }
    public class GameObject : Object
    {
        public Rigidbody rigidbody => null;
        public Component AddComponent(string className) => null;
    }
}";

        private const string NewEngine = @"
using System;
namespace UnityEngine
{
    public class Object { }
    public class Component : Object { }
    public class Rigidbody : Component { }
    public class GameObject : Object
    {
        private Component component;
        [Obsolete(""Use GetComponent<Rigidbody>(). (UnityUpgradable)"")] public Rigidbody rigidbody => null;
        [Obsolete(""Use AddComponent<T>(). (UnityUpgradable)"")] public Component AddComponent(string className) => null;
        public T AddComponent<T>() where T : Component, new() { var added = new T(); component = added; return added; }
        public T GetComponent<T>() where T : Component => component as T;
    }
}";

        /// <summary>
        /// Both engines return null from rigidbody and from AddComponent(string), so Run yields
        /// true only once they become AddComponent&lt;Rigidbody&gt;() and
        /// GetComponent&lt;Rigidbody&gt;(), which share the stored component.
        /// </summary>
        private const string User = @"
using UnityEngine;
public static class Game
{
    public static bool Run()
    {
        var go = new GameObject();
        var added = go.AddComponent(""Rigidbody"");
        return added is Rigidbody && go.rigidbody == added;
    }
    public static Component Variable(GameObject go, string name) => go.AddComponent(name);
    public static Component Unknown(GameObject go) => go.AddComponent(""NoSuchComponent"");
}";

        [Fact]
        public void Update_ReplacesAccessorAndLiteralAddComponentWithGenericCalls()
        {
            using var assemblies = new TestAssemblies();
            // Both engines are named UnityEngine but are compiled into separate folders, so the
            // user assembly references the old one while -s points at the folder of the new one.
            var user = assemblies.Compile("user", "User", User, assemblies.Compile("old", "UnityEngine", OldEngine));
            var engine = assemblies.Compile("new", "UnityEngine", NewEngine);
            Directory.CreateDirectory(Path.GetDirectoryName(assemblies.Output));

            var (exitCode, output, _) = TestAssemblies.Run("update", "-a", user, "-s", Path.GetDirectoryName(engine), "-o", assemblies.Output, "-d", engine);

            Assert.True(ReturnValues.UpdatesApplied == exitCode, output);
            Assert.Equal(true, TestAssemblies.Call(assemblies.Output, Path.GetDirectoryName(engine), "Game", "Run"));

            using var written = AssemblyDefinition.ReadAssembly(assemblies.Output);
            var game = written.MainModule.GetType("Game");
            foreach (var name in new[] { "Variable", "Unknown" })
            {
                // Each of these methods holds exactly one callvirt, the AddComponent call, which
                // stays non-generic because its name is a parameter or names no engine type.
                var call = game.Methods.Single(m => m.Name == name).Body.Instructions.Single(i => i.OpCode == OpCodes.Callvirt);
                Assert.Equal("AddComponent", ((MethodReference)call.Operand).Name);
                Assert.False(call.Operand is GenericInstanceMethod);
                // The output names each call it left alone by its IL offset and by the start of
                // the containing method's signature.
                Assert.Contains($"IL offset {call.Offset} in 'UnityEngine.Component Game::{name}", output);
            }
        }
    }
}
