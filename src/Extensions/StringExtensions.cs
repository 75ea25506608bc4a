/*
 * Decides whether an assembly needs API updating by checking two things in turn: whether it
 * references any assembly named by a configuration path, and whether it carries a
 * UnityEngine.UnityAPICompatibilityVersionAttribute for the given version. That attribute either
 * carries a boolean or the SHA1 hashes of exactly those configuration files. A matching attribute
 * marks the assembly as up to date; otherwise it is a candidate. A small helper also removes
 * backslash escapes before a given character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;

namespace AssemblyUpdater.Extensions
{
    public static class StringExtensions
    {
        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this AssemblyDefinition assembly, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            // Hashes are taken for every configuration path, not only those whose assembly is
            // referenced, so the recorded set must cover all of them.
            if (assembly.ReferencedAssembliesWithUpdatedAPIs(extraAssemblyConfigurationPaths).Count == 0)
                return AssemblyObsoleteAPIUsageState.NoReferencesToAssembliesWithUpdaterConfig;

            var hashes = extraAssemblyConfigurationPaths.HashesFor();
            return assembly.GetCompatibilityVersionFrom(version, hashes) == null
                ? AssemblyObsoleteAPIUsageState.PotentialCandidateForUpdating
                : AssemblyObsoleteAPIUsageState.MarkedAsUptoDate;
        }

        public static AssemblyObsoleteAPIUsageState IsPotentialCandidateForUpdating(this string assemblyPath, string version, IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            // The assembly is read from disk and disposed after the check; read errors propagate
            // to the caller.
            using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath))
                return assembly.IsPotentialCandidateForUpdating(version, extraAssemblyConfigurationPaths);
        }

        /// <summary>
        /// Candidates need a string first constructor argument equal to apiVersion, and only
        /// two-argument forms can match. A boolean second argument matches without looking at
        /// hashes. A string-array second argument matches only when it holds the same set as
        /// configHashes: recorded {A:1,B:2} matches config {B:2,A:1}, but config {A:1} fails
        /// because B:2 is left over.
        /// </summary>
        private static CustomAttribute GetCompatibilityVersionFrom(this Mono.Cecil.AssemblyDefinition assembly, string apiVersion, IEnumerable<string> configHashes)
        {
            if (!assembly.HasCustomAttributes)
                return null;

            var attributes = assembly.CustomAttributes.Where(ca => 
                ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" &&
                ca.HasConstructorArguments &&
                ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String &&
                (string)ca.ConstructorArguments[0].Value == apiVersion);

            if (!attributes.Any())
                return null;
            
            foreach (var ca in attributes)
            {
                if (ca.ConstructorArguments.Count == 2)
                {
                    if  (ca.ConstructorArguments[1].Type == assembly.MainModule.TypeSystem.Boolean)
                        return ca;
                    
                    if (ca.ConstructorArguments[1].Type.IsArray && ca.ConstructorArguments[1].Type.GetElementType() == assembly.MainModule.TypeSystem.String)
                    {
                        // Except is applied both ways, so order and duplicates are ignored and
                        // only set equality counts.
                        var recordedHashes = ((CustomAttributeArgument[])ca.ConstructorArguments[1].Value).Select(a => (string)a.Value);
                        if (!recordedHashes.Except(configHashes).Any() && !configHashes.Except(recordedHashes).Any())
                        {
                            return ca;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns configuration paths whose file name without extension equals the name of an
        /// assembly referenced by any module. For example, "Configs/Foo.dll" is kept when some
        /// module references "Foo". The input order and any duplicates are preserved.
        /// </summary>
        public static IList<string> ReferencedAssembliesWithUpdatedAPIs(this AssemblyDefinition assembly, IEnumerable<string> configurationProviders)
        {
            var references = assembly.Modules
                .SelectMany(m => m.AssemblyReferences)
                .Select(assemblyRef => assemblyRef.Name);

            return configurationProviders
                .Where(candidate => references.Contains(Path.GetFileNameWithoutExtension(candidate)))
                .ToList();
        }

        /// <summary>
        /// Each entry has the form "name:HEX", where name is the file name without extension and
        /// HEX is the uppercase SHA1 of the file contents with the dashes removed. Entries follow
        /// the input order, and a file that cannot be opened throws.
        /// </summary>
        public static IEnumerable<string> HashesFor(this IEnumerable<string> extraAssemblyConfigurationPaths)
        {
            // Calculate a hash for each configuration path, this allows us to validate that the project would now be compliant and skip it if so
            var hashes = new List<string>();
            using (var sha1 = SHA1.Create())
            {
                var sb = new StringBuilder();
                foreach (var path in extraAssemblyConfigurationPaths)
                {
                    using (var stream = File.OpenRead(path))
                    {
                        var hash = sha1.ComputeHash(stream);
                        sb.AppendFormat("{0}:{1}", Path.GetFileNameWithoutExtension(path), BitConverter.ToString(hash).Replace("-", ""));
                    }

                    hashes.Add(sb.ToString());
                    // The builder is reused across paths, so it is cleared here to keep each entry
                    // from carrying the previous one.
                    sb.Clear();
                }

                return hashes;
            }
        }

        /// <summary>
        /// Drops the backslash before each occurrence of value; for example, "a\.b" with '.'
        /// becomes "a.b", and other backslashes are kept.
        /// </summary>
        public static string UnEscape(this string str, char value)
        {
            return str.Replace($"\\{value}", $"{value}");
        }
    }
}
