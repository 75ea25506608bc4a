using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using AssemblyUpdater.Application;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyUpdater.Tests
{
    /// <summary>
    /// Builds test input assemblies from C# text, runs the program as a user would, and loads what it
    /// wrote.
    /// </summary>
    public sealed class TestAssemblies : IDisposable
    {
        public TestAssemblies()
        {
            Root = Path.Combine(Path.GetTempPath(), "AssemblyUpdaterTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        public string Output => Path.Combine(Root, "out", "User.dll");

        /// <summary>
        /// Compiles the source into FOLDER/NAME.dll, against the running framework and the given
        /// assemblies.
        /// </summary>
        public string Compile(string folder, string name, string source, params string[] references)
        {
            var directory = Path.Combine(Root, folder);
            Directory.CreateDirectory(directory);
            var frameworkDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
            var compilation = CSharpCompilation.Create(name,
                new[] { CSharpSyntaxTree.ParseText(source) },
                new[] { typeof(object).Assembly.Location, Path.Combine(frameworkDirectory, "System.Runtime.dll") }.Concat(references)
                    .Select(path => MetadataReference.CreateFromFile(path)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            var path = Path.Combine(directory, name + ".dll");
            var result = compilation.Emit(path);
            Assert.True(result.Success, string.Join(Environment.NewLine, result.Diagnostics));
            return path;
        }

        /// <summary>
        /// Runs the program with the arguments a user types; returns its exit code and what it
        /// printed.
        /// </summary>
        public static (int ExitCode, string Output, string Error) Run(params string[] args)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (standardOutput, standardError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                Console.SetOut(standardOutput);
                Console.SetError(standardError);
            }
        }

        /// <summary>
        /// Loads the assembly, resolving its references from the given folder, and calls a static
        /// method of it.
        /// </summary>
        public static object Call(string assemblyPath, string referencesFolder, string typeName, string methodName, params object[] arguments)
        {
            var context = new AssemblyLoadContext(null, isCollectible: true);
            context.Resolving += (loader, name) =>
            {
                var candidate = Path.Combine(referencesFolder, name.Name + ".dll");
                return File.Exists(candidate) ? loader.LoadFromAssemblyPath(candidate) : null;
            };
            try
            {
                var assembly = context.LoadFromStream(new MemoryStream(File.ReadAllBytes(assemblyPath)));
                return assembly.GetType(typeName, true).GetMethod(methodName).Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                context.Unload();
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
