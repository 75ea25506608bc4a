/*
 * Parses, prints, compares and converts textual type specs. Parse strips a leading "[Assembly]",
 * splits nested types on top-level '/', and chains each segment to the previous one as its
 * DeclaringType. The returned spec is therefore the innermost type, and only the outermost link
 * holds a namespace. FullyQualifiedName and ToString walk back up that chain, and AsTypeReference
 * mirrors it as Cecil references. Wildcards are the text "*" as entity name or assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A type named in text: "[Assembly] Namespace.Type", nested types after '/'
    /// ("Namespace.Outer/Inner"), generic arguments in "&lt;...&gt;". "*" stands for any type, "[*]"
    /// for any assembly.
    /// </summary>
    public class TypeReferenceSpec
    {
        public const string WildcardText = "*";

        public enum TypeSubcomponent
        {
            DefiningAssembly,
            DefiningAssemblyName,
        }

        /// <summary>
        /// Namespace and GenericArguments are never null after this; DefiningAssembly may stay
        /// null.
        /// </summary>
        public TypeReferenceSpec(string definingAssembly, string @namespace, string entityName, TypeReferenceSpec declaringType = null, IList<string> genericArguments = null)
        {
            DefiningAssembly = definingAssembly;
            Namespace = @namespace ?? string.Empty;
            EntityName = entityName;
            DeclaringType = declaringType;
            GenericArguments = genericArguments ?? new List<string>();
        }

        /// <summary>
        /// Copies the whole declaring-type chain and a new argument list, so changing Namespace or
        /// DefiningAssembly on the copy leaves the original untouched.
        /// </summary>
        public TypeReferenceSpec(TypeReferenceSpec other)
            : this(other.DefiningAssembly, other.Namespace, other.EntityName,
                other.DeclaringType == null ? null : new TypeReferenceSpec(other.DeclaringType), new List<string>(other.GenericArguments))
        {
        }

        /// <summary>
        /// Built anew on each read, so a caller that changes it cannot affect other users.
        /// </summary>
        public static TypeReferenceSpec Wildcard => new TypeReferenceSpec(null, null, WildcardText);

        public string DefiningAssembly { get; set; }

        public bool HasDefiningAssembly => !string.IsNullOrEmpty(DefiningAssembly);

        public string Namespace { get; set; }

        public string EntityName { get; set; }

        public TypeReferenceSpec DeclaringType { get; set; }

        public bool HasDeclaringType => DeclaringType != null;

        public IList<string> GenericArguments { get; set; }

        /// <summary>
        /// The namespace-qualified name, with nested types after '/' and no assembly, e.g.
        /// "System.Single".
        /// </summary>
        public string FullyQualifiedName
        {
            get
            {
                // "Ns.Outer<T>/Inner" gives "Ns.Outer<T>" + "/" + "Inner"; the namespace comes
                // only from the outermost type.
                if (HasDeclaringType)
                    return DeclaringType.NameWithGenericArguments() + "/" + EntityName;
                return Namespace.Length > 0 ? Namespace + "." + EntityName : EntityName;
            }
        }

        public bool IsWildcard()
        {
            // "Ns.*" or a nested "*" is not a wildcard: the namespace must be empty and the type
            // must not be nested.
            return EntityName == WildcardText && Namespace.Length == 0 && !HasDeclaringType;
        }

        public bool IsWildcard(TypeSubcomponent subcomponent)
        {
            // DefiningAssemblyName looks only at the text before the first comma, so "*,
            // Version=1.0" counts. A null assembly yields null and is never a wildcard.
            var assemblyName = subcomponent == TypeSubcomponent.DefiningAssemblyName
                ? DefiningAssembly?.Split(',')[0].Trim()
                : DefiningAssembly;
            return assemblyName == WildcardText;
        }

        /// <summary>
        /// True when this spec, as configured, covers the other one (read from a reference): the
        /// names agree, and the assembly and generic arguments agree wherever both state them.
        /// "*" on either side matches any type.
        /// </summary>
        public bool Matches(TypeReferenceSpec other)
        {
            if (other == null)
                return false;
            // A wildcard on either side matches before assemblies or names are compared.
            if (IsWildcard() || other.IsWildcard())
                return true;

            // Assemblies are compared only when both sides state one and neither is "*". The
            // comparison uses simple names and ignores case, so "UnityEngine" matches
            // "unityengine, Version=1.0".
            if (HasDefiningAssembly && other.HasDefiningAssembly
                && !IsWildcard(TypeSubcomponent.DefiningAssemblyName) && !other.IsWildcard(TypeSubcomponent.DefiningAssemblyName)
                && !string.Equals(SimpleName(DefiningAssembly), SimpleName(other.DefiningAssembly), StringComparison.OrdinalIgnoreCase))
                return false;

            if (EntityName != other.EntityName || Namespace != other.Namespace || HasDeclaringType != other.HasDeclaringType)
                return false;

            // Only counts are compared, and only when this side lists arguments: "List" matches
            // "List<T>", but "Dictionary<K, V>" does not match a one-argument type.
            if (GenericArguments.Count > 0 && GenericArguments.Count != other.GenericArguments.Count)
                return false;

            // Recurses up the nesting chain, checking each level's own assembly, name and
            // arguments.
            return !HasDeclaringType || DeclaringType.Matches(other.DeclaringType);
        }

        /// <summary>
        /// A reference to this type in the given module, defined in the given scope.
        /// </summary>
        public TypeReference AsTypeReference(ModuleDefinition module, IMetadataScope scope)
        {
            // Appends the metadata arity, so "List" with ["T"] becomes "List`1".
            var name = GenericArguments.Count > 0 ? EntityName + "`" + GenericArguments.Count : EntityName;
            // A nested reference gets an empty namespace; the namespace is carried by the
            // outermost reference built through the DeclaringType recursion.
            var reference = new TypeReference(HasDeclaringType ? string.Empty : Namespace, name, module, scope);
            if (HasDeclaringType)
                reference.DeclaringType = DeclaringType.AsTypeReference(module, scope);
            foreach (var argument in GenericArguments)
                reference.GenericParameters.Add(new GenericParameter(argument, reference));
            return reference;
        }

        public static TypeReferenceSpec Parse(string text)
        {
            text = text.Trim();
            string assembly = null;
            // "[*] System.Single" yields assembly "*" and text "System.Single"; every segment
            // below gets this same assembly.
            if (text.StartsWith("["))
            {
                var close = text.IndexOf(']');
                assembly = text.Substring(1, close - 1).Trim();
                text = text.Substring(close + 1).Trim();
            }

            TypeReferenceSpec spec = null;
            var segments = SpecText.SplitTopLevel(text, '/');
            for (var i = 0; i < segments.Count; i++)
            {
                var name = SpecText.SplitGenericArguments(segments[i], out var arguments);
                var @namespace = string.Empty;
                // Only the first segment splits off a namespace, at its last dot, e.g.
                // "Ns.Sub.Outer" gives namespace "Ns.Sub".
                var dot = i == 0 ? name.LastIndexOf('.') : -1;
                if (dot >= 0)
                {
                    @namespace = name.Substring(0, dot);
                    name = name.Substring(dot + 1);
                }

                // Empty text yields no segments, so Parse returns null.
                spec = new TypeReferenceSpec(assembly, @namespace, name, spec, arguments);
            }

            return spec;
        }

        public override string ToString()
        {
            // The brackets keep the printed form readable by Parse.
            var assembly = HasDefiningAssembly ? "[" + DefiningAssembly + "] " : string.Empty;
            return assembly + NameWithGenericArguments();
        }

        private string NameWithGenericArguments()
        {
            return GenericArguments.Count > 0 ? FullyQualifiedName + "<" + string.Join(", ", GenericArguments) + ">" : FullyQualifiedName;
        }

        private static string SimpleName(string assemblyName)
        {
            return assemblyName.Split(',').First().Trim();
        }
    }
}
