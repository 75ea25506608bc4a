/*
 * Casts the context parent's data to a method definition and returns its body; any other data type
 * throws.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Extensions
{
    public static class ContextExtensions
    {
        public static MethodBody AsMethodBody(this Context self)
        {
            return ((MethodDefinition)self.Parent.Data).Body;
        }
    }
}
