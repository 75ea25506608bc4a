/*
 * Builds the state that update steps share for one assembly. It reads the assembly with Mono.Cecil
 * through an AssemblyResolver that searches the assembly's own folder, then the caller's search
 * paths, then, for portable or Windows Phone targets, a reference-assemblies folder under Program
 * Files. A leading "+" on a search path adds every subfolder holding a DLL. The From factories are
 * the only way to create an instance. Steps and the pipeline then talk through Cancel,
 * RequiresAnotherPass and RequireUpdate.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterContext
    {
        /// <summary>
        /// A search path starting with this prefix has it stripped off, and the remaining folder is
        /// searched together with its subfolders.
        /// </summary>
        public const string RecursiveSearchMarker = "+";

        /// <summary>
        /// Stays null when the context is built from an already loaded AssemblyDefinition.
        /// </summary>
        public string[] SearchPaths { get; private set; }

        public string AssemblyPath { get; private set; }
        /// <summary>
        /// Never null: the constructor falls back to a NullUpdaterListener.
        /// </summary>
        public IAPIUpdaterListener Listener { get; private set; }

        public AssemblyDefinition Assembly { get; private set; }

        bool cancel;

        /// <summary>
        /// Setting this to true also clears RequiresAnotherPass, so the pipeline's repeat loop ends
        /// even if an earlier step in the same round asked for another pass. Setting it to false
        /// leaves RequiresAnotherPass unchanged.
        /// </summary>
        public bool Cancel
        {
            get => cancel;

            set
            {
                cancel = value;

                if (cancel)
                {
                    RequiresAnotherPass = false;
                }
            }
        }

        /// <summary>
        /// Steps set this to ask for one more full round of the pipeline, which resets it to false
        /// before each round.
        /// </summary>
        public bool RequiresAnotherPass { get; set; }

        public bool RequireUpdate { get; set; }

        public ConfigurationProvider Configuration { get; internal set; }

        private AssemblyUpdaterContext(AssemblyDefinition assembly, IAPIUpdaterListener listener)
        {
            Assembly = assembly;
            Listener = listener ?? new NullUpdaterListener();
        }

        /// <summary>
        /// Search directories are added in this order: the assembly's folder, each entry of
        /// searchPaths in the given order, and last the framework folder. The framework folder can
        /// only be found after the assembly has been read and its attributes can be inspected.
        /// </summary>
        private static AssemblyDefinition ReadAssembly(string assemblyPath, IAPIUpdaterListener listener, FileAccess mode, params string[] searchPaths)
        {
            using (var assemblyResolver = new AssemblyResolver(listener))
            {
                assemblyResolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));

                foreach (var searchPath in searchPaths)
                {
                    var actualSearchPath = searchPath;
                    // For example, "+C:\libs" becomes "C:\libs" and adds each folder under it that
                    // holds a DLL, at any depth, instead of adding C:\libs itself.
                    if (actualSearchPath.StartsWith(RecursiveSearchMarker))
                    {
                        actualSearchPath = searchPath.Substring(1);
                        AddSubdirectoriesContainingDlls(actualSearchPath, assemblyResolver);
                    }
                    else
                    {
                        assemblyResolver.AddSearchDirectory(actualSearchPath);
                    }
                }

                var parameters = new ReaderParameters
                {
                    AssemblyResolver = assemblyResolver,
                    SymbolReaderProvider = CecilExtensions.SymbolReaderProviderFor(assemblyPath),
                };

                var assemblyDefinition = AssemblyDefinition.ReadAssembly(assemblyPath, parameters);

                AddFrameworkFolderToSearchPath(assemblyDefinition, assemblyResolver, listener);

                return assemblyDefinition;
            }
        }

        /// <summary>
        /// Lists every DLL at any depth, including the top folder itself, and skips files matched
        /// by IsUnityIgnoredAsset. A directory is skipped only when it equals the one added just
        /// before, so only consecutive repeats are filtered.
        /// </summary>
        private static void AddSubdirectoriesContainingDlls(string actualSearchPath, AssemblyResolver resolver)
        {
            var dllFilePaths = Directory.GetFiles(actualSearchPath, "*.dll", SearchOption.AllDirectories);

            string addedDirectory = null;
            foreach (var dllPath in dllFilePaths)
            {
                if (dllPath.AsSpan().IsUnityIgnoredAsset())
                    continue;
                var subdir = Path.GetDirectoryName(dllPath);
                if (subdir != null && subdir != addedDirectory)
                {
                    addedDirectory = subdir;
                    resolver.AddSearchDirectory(subdir);
                }
            }
        }

        private static void AddFrameworkFolderToSearchPath(AssemblyDefinition assemblyDefinition, AssemblyResolver resolver, IAPIUpdaterListener listener)
        {
            // SingleOrDefault throws if more than one attribute type name contains
            // "TargetFramework". With no such attribute, nothing is added.
            var targetFrameworkAttr = assemblyDefinition.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName.Contains("TargetFramework"));

            if (targetFrameworkAttr == null)
                return;

            var frameworkFolder = AssemblyReferenceFolderFromTargetFrameworkAttribute(targetFrameworkAttr, listener);

            if (frameworkFolder == null)
                return;

            // A missing folder is logged as a warning, and reading carries on without it.
            if (!Directory.Exists(frameworkFolder))
            {
                listener.Log(LogLevel.Warning, "Assembly reference folder does not exist: '{0}'", frameworkFolder);
                return;
            }

            listener.Log(LogLevel.Debug, "Added '{0}' to assembly search path.", frameworkFolder);
            resolver.AddSearchDirectory(frameworkFolder);
        }

        /// <summary>
        /// Only a string constructor argument mentioning .NETPortable, WindowsPhoneApp or
        /// WindowsPhone is used. For example, ".NETPortable,Version=v4.5,Profile=Profile78" becomes
        /// ".NETPortable\v4.5\", which is appended under "Reference
        /// Assemblies\Microsoft\Framework\" in Program Files.
        /// </summary>
        private static string AssemblyReferenceFolderFromTargetFrameworkAttribute(CustomAttribute targetFrameworkAttr, IAPIUpdaterListener listener)
        {
            var pattern = new Regex(@"\.NETPortable|WindowsPhoneApp|WindowsPhone");

            // When no argument matches, the default argument has a null Value, so the method
            // returns null below. More than one match throws.
            var frameworkFolderArg = targetFrameworkAttr.ConstructorArguments.SingleOrDefault(arg => arg.Type.FullName == typeof(string).FullName && pattern.IsMatch((string)arg.Value));

            var frameworkFolderString = (string)frameworkFolderArg.Value;
            if (string.IsNullOrWhiteSpace(frameworkFolderString))
                return null;

            // The 32-bit Program Files folder is preferred, and plain ProgramFiles is used only
            // when that variable is unset or blank.
            var programFilesFolder = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (string.IsNullOrWhiteSpace(programFilesFolder))
            {
                programFilesFolder = Environment.GetEnvironmentVariable("ProgramFiles");
            }
            if (string.IsNullOrWhiteSpace(programFilesFolder))
            {
                listener.Log(LogLevel.Error, "Could not resolve program files folder. No framework assembly reference path will be added to the search path.");
                return null;
            }

            var folder = Regex.Replace(frameworkFolderString, @",Version=|,Profile=Profile\d+", @"\");

            return Path.Combine(programFilesFolder, @"Reference Assemblies\Microsoft\Framework\" + folder);
        }

        /// <summary>
        /// Wraps an assembly that is already loaded, without reading anything. The path becomes
        /// "N/A", the listener a NullUpdaterListener, and SearchPaths stays null.
        /// </summary>
        public static AssemblyUpdaterContext From(AssemblyDefinition assembly, ConfigurationProvider configurationProvider = null)
        {
            return new AssemblyUpdaterContext(assembly, null) { AssemblyPath = "N/A", Configuration = configurationProvider };
        }

        public static AssemblyUpdaterContext From(string assemblyPath, string[] assemblySearchPaths, IAPIUpdaterListener listener = null)
        {
            return From(assemblyPath, null, assemblySearchPaths, listener);
        }

        /// <summary>
        /// When a configuration is given, its Target is set to CommandLine before the assembly is
        /// read.
        /// </summary>
        public static AssemblyUpdaterContext From(string assemblyPath, ConfigurationProvider configuration, string[] assemblySearchPaths, IAPIUpdaterListener listener = null)
        {
            var effectiveListener = listener ?? new NullUpdaterListener();

            if (configuration != null)
            {
                configuration.Target = APIUpdaterType.CommandLine;
            }

            return new AssemblyUpdaterContext(ReadAssembly(assemblyPath, effectiveListener, FileAccess.ReadWrite, assemblySearchPaths), effectiveListener)
            {
                AssemblyPath = assemblyPath,
                Configuration = configuration,
                SearchPaths = assemblySearchPaths
            };
        }

        /// <summary>
        /// Turns each entry into an unquoted path. A "+" entry adds its root first, then every
        /// descendant folder that directly holds a DLL, depth-first.
        /// </summary>
        private static IEnumerable<string> ExpandSearchPaths(IEnumerable<string> searchPaths)
        {
            var result = new List<string>();
            foreach (var searchPath in searchPaths)
            {
                if (!searchPath.StartsWith(RecursiveSearchMarker))
                {
                    result.Add(searchPath.Unquote());
                }

                else
                {
                    var actualSearchPath = searchPath.Substring(1).Unquote();
                    result.Add(actualSearchPath);

                    CollectDirectoriesRecursively(result, actualSearchPath);
                }
            }

            return result;
        }

        /// <summary>
        /// Recursion goes into every child, even one without DLLs, so a DLL folder nested below a
        /// folder with no DLLs is still collected.
        /// </summary>
        private static void CollectDirectoriesRecursively(List<string> result, string path)
        {
            var immediateChildren = Directory.GetDirectories(path);

            foreach (var child in immediateChildren)
            {
                //do not search folders that do not contain assemblies such as VC
                if (Directory.GetFiles(child, "*.dll").Any())
                {
                    result.Add(child);
                }
                CollectDirectoriesRecursively(result, child);
            }
        }
    }
}
