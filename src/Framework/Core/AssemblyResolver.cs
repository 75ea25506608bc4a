using System;
using System.Collections.Generic;
using System.IO;
using APIUpdater.Framework.Log;
using Mono.Cecil;

namespace APIUpdater.Framework.Core
{
    /// <summary>
    /// Resolves assemblies from the folders it is given, in the order added, then from the running
    /// framework's folder. Returns null, after logging, when nothing is found.
    /// </summary>
    public class AssemblyResolver : IAssemblyResolver
    {
        private readonly IAPIUpdaterListener listener;
        private readonly List<string> searchDirectories = new List<string>();
        private readonly Dictionary<string, AssemblyDefinition> cache = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);

        public AssemblyResolver(IAPIUpdaterListener listener)
        {
            this.listener = listener ?? new NullUpdaterListener();
        }

        public void AddSearchDirectory(string directory)
        {
            if (!string.IsNullOrEmpty(directory) && !searchDirectories.Contains(directory))
                searchDirectories.Add(directory);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, new ReaderParameters());
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (cache.TryGetValue(name.Name, out var cached))
                return cached;

            var frameworkDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
            foreach (var directory in new List<string>(searchDirectories) { frameworkDirectory })
            {
                foreach (var extension in new[] { ".dll", ".exe" })
                {
                    var candidate = Path.Combine(directory, name.Name + extension);
                    if (!File.Exists(candidate))
                        continue;

                    // Read into memory so no file stays open, and with this resolver so the
                    // assembly's own references resolve the same way.
                    var assembly = AssemblyDefinition.ReadAssembly(candidate, new ReaderParameters
                    {
                        AssemblyResolver = this,
                        InMemory = true,
                        ReadingMode = parameters.ReadingMode,
                    });
                    listener.Log(LogLevel.Debug, "Resolved '{0}' to '{1}'.", name.FullName, candidate);
                    cache[name.Name] = assembly;
                    return assembly;
                }
            }

            listener.Log(LogLevel.Verbose, "Could not resolve assembly '{0}'.", name.FullName);
            return null;
        }

        /// <summary>
        /// Nothing is released: an assembly read through this resolver goes on resolving its
        /// references after the reader has disposed it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
