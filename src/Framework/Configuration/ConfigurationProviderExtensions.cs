/*
 * Turns the upgrade entries that provider assemblies publish in attributes into a
 * ConfigurationProvider. ComputeConfigurationProvider starts from a copy of the default provider,
 * then for each assembly either reads its entry lines from a cache file named by the assembly's
 * hash or scans the assembly through EntriesFrom. EntriesFrom walks every type and its methods,
 * properties, fields and events, collecting lines through AddObsoleteEntry and AddMovedFromEntry.
 * Cached and freshly read lines take the same path: they are split on tabs and turned into configs
 * by AddEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Reads the entries that configuration provider assemblies publish in attributes:
    /// "[Obsolete("... (UnityUpgradable) -> TARGET")]" on types and members, and attributes named
    /// MovedFromAttribute on types. Each entry is a line "kind, source, target" (tab-separated),
    /// which is also the form of the cache files.
    /// </summary>
    public static class ConfigurationProviderExtensions
    {
        private const string UpgradableMarker = "(UnityUpgradable)";
        private const string TargetMarker = "->";
        private const string TypeEntry = "type";
        private const string MoveEntry = "move";
        private const string MemberEntry = "member";

        /// <summary>
        /// A new provider holding the default provider's entries and those of each assembly. With a
        /// cache root, the entries read from an assembly are kept in a file named by its content
        /// hash and read back from there on a later call.
        /// </summary>
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, string cachePathRoot, ConfigurationProvider defaultProvider, string[] additionalSearchPaths)
        {
            // Falls back to a listener that drops messages, so the cache log line below never
            // needs a null check.
            var listener = LoggingService.DefaultListener ?? new NullUpdaterListener();
            var provider = new ConfigurationProvider { Target = defaultProvider.Target };
            // The default entries are added before any assembly's, so lookups that take the first
            // match, such as UpdatedSourceTypeReference, prefer them when both name the same
            // source.
            provider.AddEntriesFrom(defaultProvider);

            foreach (var assemblyPath in assemblyPaths)
            {
                // A null root turns caching off: every assembly is then scanned on every call and
                // nothing is written.
                var cachePath = cachePathRoot == null ? null : Path.Combine(cachePathRoot, ContentHashOf(assemblyPath) + ".txt");
                string[] entries;
                if (cachePath != null && File.Exists(cachePath))
                {
                    listener.Log(LogLevel.Verbose, "Reading configuration of '{0}' from cache '{1}'.", assemblyPath, cachePath);
                    entries = File.ReadAllLines(cachePath);
                }
                else
                {
                    // Search paths may be null and are then treated as none.
                    entries = EntriesFrom(assemblyPath, additionalSearchPaths ?? Array.Empty<string>()).ToArray();
                    if (cachePath != null)
                    {
                        // Creating an existing folder does nothing, so this is only needed on the
                        // first write.
                        Directory.CreateDirectory(cachePathRoot);
                        File.WriteAllLines(cachePath, entries);
                    }
                }

                // Each remaining line needs at least three tab-separated fields, which AddEntry
                // reads by index.
                foreach (var entry in entries.Where(line => line.Length > 0))
                    AddEntry(provider, entry.Split('\t'));
            }

            return provider;
        }

        private static void AddEntry(ConfigurationProvider provider, string[] entry)
        {
            // A line of any other kind is skipped without a message.
            switch (entry[0])
            {
                case TypeEntry:
                    provider.TypesToReplace.Add(new TypeReferenceUpdateConfig(TypeReferenceSpec.Parse(entry[1]), TypeReferenceSpec.Parse(entry[2])));
                    break;
                case MoveEntry:
                    // Only the namespace and the defining assembly of a move target are used; its
                    // type name is ignored.
                    var target = TypeReferenceSpec.Parse(entry[2]);
                    provider.MoveToNamespace.Add(new MoveToNamespaceConfig(TypeReferenceSpec.Parse(entry[1]), target.Namespace, target.DefiningAssembly));
                    break;
                case MemberEntry:
                    provider.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig(MemberReferenceSpec.Parse(entry[1]), MemberReferenceSpec.Parse(entry[2])));
                    break;
            }
        }

        private static IEnumerable<string> EntriesFrom(string assemblyPath, string[] searchPaths)
        {
            var resolver = new AssemblyResolver(LoggingService.DefaultListener);
            // The assembly's own folder is searched before the extra paths, so its neighbours are
            // found first.
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(assemblyPath)));
            foreach (var searchPath in searchPaths)
                resolver.AddSearchDirectory(searchPath);

            using (var assembly = AssemblyDefinition.ReadAssembly(assemblyPath, new ReaderParameters { AssemblyResolver = resolver }))
            {
                var entries = new List<string>();
                foreach (var type in assembly.MainModule.GetTypes())
                {
                    var typeSpec = type.AsReferenceSpec();
                    AddObsoleteEntry(entries, TypeEntry, type, typeSpec.ToString());
                    AddMovedFromEntry(entries, type, typeSpec);

                    foreach (var method in type.Methods)
                        AddObsoleteEntry(entries, MemberEntry, method, SourceSpecOf(method.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly), typeSpec));
                    foreach (var property in type.Properties)
                        AddObsoleteEntry(entries, MemberEntry, property, SourceSpecOf(property.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly), typeSpec));
                    foreach (var field in type.Fields)
                        AddObsoleteEntry(entries, MemberEntry, field, SourceSpecOf(field.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly), typeSpec));
                    foreach (var @event in type.Events)
                        AddObsoleteEntry(entries, MemberEntry, @event, SourceSpecOf(@event.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly), typeSpec));
                }

                // The entries are plain strings, so returning them from inside the using block
                // leaves nothing tied to the disposed assembly.
                return entries;
            }
        }

        /// <summary>
        /// The member's types are named without their assembly, so they match whichever assembly a
        /// reference finds them in; only the declaring type keeps it.
        /// </summary>
        private static string SourceSpecOf(MemberReferenceSpec member, TypeReferenceSpec declaringType)
        {
            member.DeclaringType = declaringType;
            return member.ToString();
        }

        private static void AddObsoleteEntry(List<string> entries, string kind, ICustomAttributeProvider member, string source)
        {
            // An [Obsolete] with no arguments carries no message and is skipped.
            foreach (var attribute in member.CustomAttributes.Where(a => a.AttributeType.FullName == "System.ObsoleteAttribute" && a.HasConstructorArguments))
            {
                // A first argument that is not a string counts as an empty message, which holds no
                // marker and yields no entry.
                var message = attribute.ConstructorArguments[0].Value as string ?? string.Empty;
                var marker = message.IndexOf(UpgradableMarker, StringComparison.InvariantCultureIgnoreCase);
                // The arrow is searched for only after the marker, so an arrow earlier in the
                // message is not taken as the target.
                var arrow = marker < 0 ? -1 : message.IndexOf(TargetMarker, marker, StringComparison.Ordinal);
                // A message with no target is left to the built-in set.
                if (arrow < 0)
                    continue;
                // For example, "Use NewName (UnityUpgradable) -> NewName" on a method gives the
                // target "NewName", a bare name that MemberReferenceSpec.Parse reads with no
                // declaring type, so the entry becomes a rename within the same type.
                entries.Add(string.Join("\t", kind, source, message.Substring(arrow + TargetMarker.Length).Trim()));
            }
        }

        /// <summary>
        /// MovedFromAttribute(bool autoUpdateAPI, string sourceNamespace, string sourceAssembly,
        /// string sourceClassName): what is not given stays as it is now. A renamed class gives a
        /// type replacement, anything else a namespace move.
        /// </summary>
        private static void AddMovedFromEntry(List<string> entries, TypeDefinition type, TypeReferenceSpec current)
        {
            // The attribute is matched by simple name, so one from any namespace counts, but only
            // the four-argument form is read.
            foreach (var attribute in type.CustomAttributes.Where(a => a.AttributeType.Name == "MovedFromAttribute" && a.ConstructorArguments.Count == 4))
            {
                var arguments = attribute.ConstructorArguments.Select(a => a.Value).ToArray();
                // The flag must be a true bool; false or any other value means the type is not
                // rewritten.
                if (!(arguments[0] is bool autoUpdateAPI && autoUpdateAPI))
                    continue;

                // The source starts as a copy of the type's current spec, and only the namespace
                // and assembly that the attribute gives replace its parts.
                var source = new TypeReferenceSpec(current)
                {
                    Namespace = arguments[1] as string ?? current.Namespace,
                    DefiningAssembly = arguments[2] as string ?? current.DefiningAssembly,
                };
                var sourceClassName = arguments[3] as string;
                // A class name equal to the current one, or none, means only the namespace or
                // assembly changed.
                if (!string.IsNullOrEmpty(sourceClassName) && sourceClassName != current.EntityName)
                {
                    source.EntityName = sourceClassName;
                    entries.Add(string.Join("\t", TypeEntry, source, current));
                }
                else
                {
                    // For example, a type in namespace B that says it moved from namespace A gives
                    // a move from A to B, and the target carries the full name of the assembly
                    // being read.
                    var target = new TypeReferenceSpec(current) { DefiningAssembly = type.Module.Assembly.Name.FullName };
                    entries.Add(string.Join("\t", MoveEntry, source, target));
                }
            }
        }

        private static string ContentHashOf(string path)
        {
            // The key is the SHA-256 of the file's bytes, so a changed assembly gets a new cache
            // file and the old file is no longer read.
            using (var stream = File.OpenRead(path))
                return Convert.ToHexString(SHA256.HashData(stream));
        }
    }
}
