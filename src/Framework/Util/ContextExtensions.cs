using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace APIUpdater.Framework.Util
{
    public static class ContextExtensions
    {
        /// <summary>
        /// Names the member that encloses a reference (and the instruction, for references in
        /// code), for log lines.
        /// </summary>
        public static string ReferenceSiteDetails(this Context context)
        {
            var instruction = context.Data as Instruction;
            for (var current = context; current != null; current = current.Parent)
            {
                if (current.Data is IMemberDefinition member)
                    return instruction != null ? $"{member.FullName} ({instruction})" : member.FullName;
                if (current.Data is AssemblyDefinition assembly)
                    return assembly.FullName;
            }

            return context.Data?.ToString();
        }
    }
}
