using System;
using System.Linq;
using AssemblyUpdater.Core;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;
using Context= Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Shared base for update steps: Apply stores the context, then walks the whole assembly with
    /// this visitor.
    /// </summary>
    public class AssemblyUpdaterStepBase : Visitor, IAssemblyUpdaterStep
    {
        protected AssemblyUpdaterContext updateContext;

        public virtual void Apply(AssemblyUpdaterContext context)
        {
            // Must be set before visiting, because the Visit overrides read updateContext.
            updateContext = context;
            updateContext.Assembly.Accept(this);
        }

        protected override void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            base.Visit(assemblyDefinition, context);
            
            // Assembly-level custom attributes are visited here too, after the rest of the
            // assembly.
            foreach (var attr in assemblyDefinition.CustomAttributes) {
               Visit(attr, context.Attribute(assemblyDefinition));
            }
        }
        
        protected void ReportUpdateApplied(bool requiresAnotherPass = false)
        {
            updateContext.RequireUpdate = true;
            // Combined, so a later update in the same round does not drop an earlier request for
            // another pass.
            updateContext.RequiresAnotherPass |= requiresAnotherPass;
        }

        /// <summary>
        /// Returns the main module of the target's defining assembly. It falls back to sourceScope
        /// when there is none, when it is a wildcard, or when it cannot be resolved.
        /// </summary>
        protected IMetadataScope ResolveResolvingScope(TypeReferenceSpec target, IMetadataScope sourceScope)
        {
            // Check if we need to extend the scope with the assembly of the target. If the reference spec contains a defining assembly then yes...
            // Unless the defining assembly is a wildcard.
            if (!target.HasDefiningAssembly || target.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DefiningAssemblyName))
                return sourceScope;
            
            var scopeProvider = updateContext.Assembly.MainModule.AssemblyResolver;
            var targetAssembly = scopeProvider.Resolve(AssemblyNameReference.Parse(target.DefiningAssembly));
            if (targetAssembly == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Could not resolve assembly '{0}' referenced in configuration: {1}", target.DefiningAssembly, target);
                // Resolution failure cancels the whole update, but callers still get a usable
                // scope.
                updateContext.Cancel = true;
                return sourceScope;
            }

            return targetAssembly.MainModule;
        }

        /// <summary>
        /// The target generic method, looked up on its declaring type in the assembly that the
        /// original reference points to, instantiated with the type argument; null (after a
        /// warning) when the method is not found.
        /// </summary>
        protected MethodReference GenericMethodInstanceFor(MemberReferenceSpec target, MethodReference originalReference, TypeReference typeArgument)
        {
            var module = updateContext.Assembly.MainModule;
            var declaringType = target.DeclaringType.AsTypeReference(module, originalReference.DeclaringType.Scope).Resolve();
            var method = declaringType?.Methods.FirstOrDefault(m => m.Name == target.MemberName
                && m.GenericParameters.Count == target.GenericArguments.Count
                && m.Parameters.Count == (target.ParameterTypes?.Count ?? 0));
            if (method == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Could not resolve method '{0}' referenced in configuration.", target);
                return null;
            }

            var instance = new GenericInstanceMethod(module.ImportReference(method));
            instance.GenericArguments.Add(module.ImportReference(typeArgument));
            return instance;
        }

        protected TypeSystem TypeSystem => updateContext.Assembly.MainModule.TypeSystem;
    }
}
