using System.Reflection.Metadata;

namespace AssemblyUpdater.Extensions
{
    public static class SystemReflectionMetadataExtensions
    {
        public static string Name(this EntityHandle self, MetadataReader reader)
        {
            // While attribute methods are usually constructors, they don't always have to be. This can handle both.
            if (self.Kind == HandleKind.MemberReference)
            {
                var mr = reader.GetMemberReference((MemberReferenceHandle)self);
                return reader.GetString(mr.Name);
            }

            // Any handle that is not a member reference is cast as a method definition, which
            // throws for other kinds.
            var md = reader.GetMethodDefinition((MethodDefinitionHandle)self);
            return reader.GetString(md.Name);
        }

        public static string FullTypeName(this CustomAttribute self, MetadataReader reader)
        {
            if (self.Constructor.Kind == HandleKind.MemberReference)
            {
                var mr = reader.GetMemberReference((MemberReferenceHandle)self.Constructor);
                // Assumes the constructor's parent is a type reference; a type specification or
                // definition parent would make this cast throw.
                var tr = reader.GetTypeReference((TypeReferenceHandle)mr.Parent);
                return MakeTypeName(reader, tr.Namespace, tr.Name);
            }

            // If the constructor is a method definition
            var md = reader.GetMethodDefinition((MethodDefinitionHandle)self.Constructor);
            var td = reader.GetTypeDefinition(md.GetDeclaringType());

            return MakeTypeName(reader, td.Namespace, td.Name);
        }

        private static string MakeTypeName(MetadataReader reader, StringHandle namespaceHandle, StringHandle typeNameHandle)
        {
            // A type in the global namespace has no namespace and no dot.
            var @namespace = reader.GetString(namespaceHandle);
            return (@namespace.Length > 0 ? @namespace + "." : string.Empty) + reader.GetString(typeNameHandle);
        }
    }
}
