/*
 * Rewrites calls to configured methods that take a type name as a string so that they call a
 * generic method instance instead. For each matching method reference reached from an instruction,
 * it reads the string loaded just before the call and looks up a type of that name, first in the
 * module declaring the called method and then in the updated assembly. The IL edit is queued in
 * PostProcessors, and the update is reported with the configuration's ForceUpdateRound.
 */
using System.Linq;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Replaces calls such as gameObject.AddComponent("Rigidbody"), whose argument is a string
    /// literal naming a type, with gameObject.AddComponent&lt;Rigidbody&gt;(), removing the literal's
    /// load. Any other call is logged and left as it is.
    /// </summary>
    public class StringBasedMethodReplacer : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Only references met as an instruction operand are handled here.
            if (!(context.Data is Instruction inst))
                return;

            var methodSpec = methodReference.AsReferenceSpec();
            var config = updateContext.Configuration.StringBasedMethodReplacements.FirstOrDefault(c => c.Source.Matches(methodSpec));
            if (config == null)
                return;

            var body = context.AsMethodBody();
            var load = inst.Previous;
            // A load that a branch jumps to is not the only value the call may get.
            var typeName = load != null && load.OpCode == OpCodes.Ldstr && !body.Instructions.Any(i => i.IsBranchingTo(load)) ? (string)load.Operand : null;
            // A null from Resolve() makes the first lookup null, so the search falls back to the
            // main module.
            var type = typeName == null ? null : TypeNamed(methodReference.DeclaringType.Resolve()?.Module, typeName) ?? TypeNamed(updateContext.Assembly.MainModule, typeName);
            if (type == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Call to '{0}' at IL offset {1} in '{2}' left as it is: its argument is not a string literal naming a known type.",
                    methodReference.FullName, inst.Offset, body.Method.FullName);
                return;
            }

            var replacement = GenericMethodInstanceFor(config.Target, methodReference, type);
            // A missing generic instance ends the visit without a log entry.
            if (replacement == null)
                return;

            PostProcessors.Add(() =>
            {
                // Dropping the ldstr leaves the call without its string argument, so the generic
                // method receives the type as a type argument instead.
                body.GetILProcessor().Remove(load);
                inst.Operand = replacement;
                updateContext.Listener.Log(LogLevel.Debug, "Call to '{0}' with \"{1}\" replaced with '{2}' in '{3}'.", methodReference.FullName, typeName, replacement.FullName, body.Method.FullName);
            });
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        private static TypeDefinition TypeNamed(ModuleDefinition module, string name)
        {
            // Either a full name such as "UnityEngine.Rigidbody" or a short name such as
            // "Rigidbody" matches, and the first type found wins.
            return module?.GetTypes().FirstOrDefault(t => t.FullName == name || t.Name == name);
        }
    }
}
