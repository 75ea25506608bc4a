using System;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The source type now lives in the target namespace, in the assembly NewAssemblyName.
    /// </summary>
    public class MoveToNamespaceConfig
    {
        public MoveToNamespaceConfig(TypeReferenceSpec source, string target, string newAssemblyName)
        {
            Source = source;
            Target = target;
            NewAssemblyName = newAssemblyName;
        }

        public TypeReferenceSpec Source { get; }

        /// <summary>
        /// The namespace the type moved to.
        /// </summary>
        public string Target { get; }

        /// <summary>
        /// The assembly the type lives in now, as an assembly name ("Name" or a full name).
        /// </summary>
        public string NewAssemblyName { get; }

        public bool IsInDifferentAssembly => NewAssemblyName != null && Source.HasDefiningAssembly
            && !string.Equals(AssemblyNameReference.Parse(NewAssemblyName).Name, Source.DefiningAssembly, StringComparison.OrdinalIgnoreCase);

        public override string ToString()
        {
            return $"{Source} -> [{NewAssemblyName}] {Target}";
        }
    }
}
