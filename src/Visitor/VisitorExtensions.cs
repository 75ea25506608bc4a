/*
 * Lets an assembly accept a visitor by passing itself to the visitor's Start method.
 */
using Mono.Cecil;

namespace Unity.Cecil.Visitor
{
    public static class VisitorExtensions
    {
        public static void Accept(this AssemblyDefinition assembly, Visitor visitor)
        {
            visitor.Start(assembly);
        }
    }
}
