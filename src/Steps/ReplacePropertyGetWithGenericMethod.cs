/*
 * Rewrites calls inside method bodies whose target matches a configured property getter, so they
 * point to a generic method instantiated with a configured type, then logs and reports each
 * rewrite.
 */
using System.Linq;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Replaces calls to configured property getters (component.rigidbody) with calls, on the same
    /// receiver, to a generic method instantiated with the configured type
    /// (component.GetComponent&lt;Rigidbody&gt;()).
    /// </summary>
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Only references inside method bodies carry an instruction as data, so those in
            // signatures or attributes are skipped.
            if (!(context.Data is Instruction inst))
                return;

            var methodSpec = methodReference.AsReferenceSpec();
            // The first configuration entry whose source matches wins.
            var config = updateContext.Configuration.PropertyGetsToReplaceWithGenericMethod.FirstOrDefault(c => c.Source.Matches(methodSpec));
            if (config == null)
                return;

            // The type is resolved from the main module using the getter's declaring scope; if it
            // cannot be resolved, the call stays unchanged.
            var typeArgument = config.GenericArgument.AsTypeReference(updateContext.Assembly.MainModule, methodReference.DeclaringType.Scope).Resolve();
            if (typeArgument == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Could not resolve type '{0}' referenced in configuration.", config.GenericArgument);
                return;
            }

            var replacement = GenericMethodInstanceFor(config.Target, methodReference, typeArgument);
            // With no replacement the call stays as it was, and nothing is reported.
            if (replacement == null)
                return;

            // Only the operand changes, so the opcode and the values pushed before the call stay
            // the same.
            inst.Operand = replacement;
            updateContext.Listener.Log(LogLevel.Debug, "Property get '{0}' replaced with '{1}' in '{2}'.", methodReference.FullName, replacement.FullName, context.ReferenceSiteDetails());
            ReportUpdateApplied(config.ForceUpdateRound);
        }
    }
}
