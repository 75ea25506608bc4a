/*
 * Swaps configured method calls for their replacements, with all IL edits queued for
 * post-processing. When an instance call moves to an instance method, the arguments and the call
 * target are spilled into new locals just before the call. They are then reloaded in a new order,
 * so the old target is passed as an argument. Finally, the call operand is pointed at the imported
 * replacement.
 */
using System;
using System.Collections.Generic;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using APIUpdater.Framework.Configuration;
using Unity.Cecil.Visitor;
using System.Linq;
using Log = APIUpdater.Framework.Log;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Retargets configured method calls; an instance call whose replacement is an instance method
    /// gets its stack operands reordered so the old target becomes an argument.
    /// </summary>
    public class MethodRetargeter : MemberReferenceReplacer
    {
        protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MethodRetargets;

        protected override void ApplyReplacement(
            MethodReference methodReference,
            MemberReferenceReplacementConfig configuredReplacement,
            Context context,
            MethodReference replacement,
            Instruction inst
        )
        {
            PostProcessors.Add(() =>
            {
                MethodBody method = context.AsMethodBody();
                MethodDefinition resolvedReplacement = replacement.Resolve();

                // Only an instance call being moved to another instance method is retargeted, e.g.
                // go.SampleAnimation(clip, t) to clip.SampleAnimation(go, t).
                if (!methodReference.HasThis || resolvedReplacement.IsStatic)
                {
                    // A static source or a static replacement leaves the call untouched in this
                    // step.
                    return;
                }

                ILProcessor il = method.GetILProcessor();
                // Each stloc is inserted just before the call, so the stlocs run in insertion
                // order and pop from the top. For go.SampleAnimation(clip, t) the stack go, clip,
                // t gives locals [0]=t and [1]=clip, then newTarget=go.
                List<VariableDefinition> newArgsOnStack = PopArgumentsFromStack(methodReference, inst, il);
                VariableDefinition newTarget = PopCallTargetReferenceFromStack(methodReference, inst, il);

                // Reloading clip, go, t gives clip.SampleAnimation(go, t); the fixed indices match
                // a two-parameter call.
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, newArgsOnStack[1]));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, newTarget));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, newArgsOnStack[0]));

                // The replacement is imported into the main module so the operand can refer to it
                // from this assembly.
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(replacement);
                updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Member reference to '{0}' replaced with '{1}' in method '{2}'.", methodReference.FullName, resolvedReplacement.FullName, method.Method.FullName);
            });
        }

        static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
        }

        static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
        {
            var locals = new List<VariableDefinition>();
            // Parameters are walked last to first because the last argument sits on top of the
            // stack.
            foreach (var arg in methodReference.Parameters.Reverse())
            {
                VariableDefinition local = PopFromStackStoringInLocalVar(arg.ParameterType, inst, il);
                locals.Add(local);
            }

            return locals;
        }

        /// <summary>
        /// Adds a fresh local of the given type and inserts a stloc before insertionPoint, which
        /// pops the current stack top into it at run time.
        /// </summary>
        static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
        {
            var local = new VariableDefinition(variableType);
            il.Body.Variables.Add(local);
            il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, local));
            return local;
        }
    }
}
