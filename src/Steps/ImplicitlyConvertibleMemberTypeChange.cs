/*
 * Retargets calls to configured members whose type changed to an implicitly convertible type. Each
 * matching call's operand becomes a clone with the new return type, and a queued post-processor
 * inserts numeric conversions after the call. Setter calls for such members are not rewritten; a
 * warning reports them instead.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace AssemblyUpdater.Steps
{
    public class ImplicitlyConvertibleMemberTypeChange : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            base.Visit(methodReference, context);

            var inst = context.Data as Instruction;
            // Only call instructions are rewritten; references from other opcodes, such as taking
            // a method's address, or from outside any instruction are skipped.
            if (inst == null || (inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Calli))
            {
                updateContext.Listener.Log(LogLevel.Debug, "Reference to method {0} ignored in {1} (not a callsite)", methodReference.FullName, context.Data);
                return;
            }
            
            // NoDefiningAssembly leaves the assembly out of the spec that is matched against the
            // configuration.
            var memberReferenceSpec = methodReference.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly);
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault((c) => c.Source.Matches(memberReferenceSpec));
            if (config == null)
            {
                LogIfPropertySetterForUpdatedProperty(methodReference, context, memberReferenceSpec, inst);
                return;
            }
            // The operand is replaced, but methodReference itself is what is passed below as the
            // original method.
            inst.Operand = methodReference.CloneWithReturnType(updateContext.Assembly.MainModule.ImportReference(config.ResolvedTargetType));
            
            // The lambda captures inst, config and context; MethodBodyFrom reads the calling
            // method from context.Parent when the lambda runs.
            PostProcessors.Add(() =>
            {
                ImplicitNumericConversionUpdater.InjectConversionsIfRequired(
                    updateContext,
                    MethodBodyFrom(context),
                    config,
                    inst,
                    methodReference,
                    config.ResolvedTargetType.FullName);
            });

            // Sets RequireUpdate and, when ForceUpdateRound is set, requests another pass.
            ReportUpdateApplied(config.ForceUpdateRound);
        }

        private void LogIfPropertySetterForUpdatedProperty(MethodReference methodReference, Context context, MemberReferenceSpec memberReferenceSpec, Instruction inst)
        {
            if (methodReference.Name.StartsWith("set_"))
            {
                // A config that matches with TypeReferenceSpec.Wildcard as the third part means
                // this member was updated but this setter call was not.
                var setter = new MemberReferenceSpec(new TypeReferenceSpec(memberReferenceSpec.DeclaringType), memberReferenceSpec.MemberName, TypeReferenceSpec.Wildcard);
                var setterConfig = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault((c) => c.Source.Matches(setter));
                if (setterConfig == null)
                {
                    return;
                }

                updateContext.Listener.Log(LogLevel.Warning,
                    "Assigment to property {0} ignored in {1} IL offset {2} in assembly {3} ({4}: {5})",
                    methodReference.FullName,
                    context.Parent.Data,
                    inst.Offset,
                    context.Parent.Parent.Parent.Data,
                    setterConfig.GetType().Name,
                    setterConfig);
            }
        }

        private static MethodBody MethodBodyFrom(Context context)
        {
            // Throws InvalidCastException if the parent context does not hold a MethodDefinition.
            return ((MethodDefinition)context.Parent.Data).Body;
        }
    }
}
