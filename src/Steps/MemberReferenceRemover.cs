/*
 * Finds calls to methods that the configuration lists for removal and rewrites each call site so
 * the call's arguments are stored in new locals instead of being passed. Visit matches each method
 * reference against MemberReferencesToRemove, keeps the calling instruction and the method that
 * holds it, and queues the edit in PostProcessors instead of changing the body during the visit.
 * It then reports the update with the configured round.
 */
using AssemblyUpdater.Configuration;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using System.Collections.Generic;
using System.Linq;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    internal class MemberReferenceRemover : PostProcessAssemblyUpdaterStepBase
    {
	    protected override void Visit(MethodReference methodReference, Context context)
	    {
            var methodReferenceSpec = methodReference.AsReferenceSpec();
            // SingleOrDefault returns null when no entry matches and throws if more than one entry
            // matches.
            var removerConfig =
                updateContext.Configuration.MemberReferencesToRemove.SingleOrDefault(c => c.Source.Matches(methodReferenceSpec));

            if (removerConfig == null)
                return;

            // Only a call in code can be removed; a reference from an attribute is left as it is.
            if (!(context.Data is Instruction inst))
                return;
            // The parent of an instruction is taken to be the method holding it; the cast throws
            // otherwise.
            var parentMethodDefinition = (MethodDefinition) context.Parent.Data;
            var parentMethodBody = parentMethodDefinition.Body;
            var ilProcessor = parentMethodBody.GetILProcessor();

            PostProcessors.Add(() =>
            {
                // Parameters are taken in reverse because the last argument is on top of the
                // stack. For Foo(int a, string b), the stack holds a and then b, so b is stored
                // first and then a.
                foreach (var parameter in methodReference.Parameters.Reverse())
                {
                    var rewriteVariable = new VariableDefinition(parameter.ParameterType);
                    parentMethodBody.Variables.Add(rewriteVariable);
                    var createVariable = Instruction.Create(OpCodes.Stloc, rewriteVariable);
                    ilProcessor.InsertBefore(inst, createVariable);
                }

                if (!methodReference.HasThis)
                {
                    // For a static call, nothing is left on the stack once the arguments are
                    // stored, so the call itself is dropped.
                    ilProcessor.Remove(inst);
                }
                else
                {
                    // For an instance call, the receiver still sits below the arguments. Storing
                    // it in a local of the declaring type, in place of the call, leaves the stack
                    // as it was before the receiver was pushed.
                    var rewriteVariable = new VariableDefinition(methodReference.DeclaringType);
                    parentMethodBody.Variables.Add(rewriteVariable);
                    var createVariable = Instruction.Create(OpCodes.Stloc, rewriteVariable);
                    ilProcessor.Replace(inst, createVariable);

                    updateContext.Listener.Log(LogLevel.Debug, "Reference to member {0} removed from method {1}.", methodReference.FullName, parentMethodDefinition.FullName);
                }
            });

            // The update is reported when the call is matched, before the queued edit runs.
            ReportUpdateApplied(removerConfig.ForceUpdateRound);
        }
    }
}
