/*
 * Prunes assembly references that no type reference points to. The visit records the full name of
 * each assembly scope it meets. Once the whole assembly has been walked, every entry whose full
 * name was not recorded is removed.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    public class DanglingAssemblyReferenceRemover : Visitor
    {
        private readonly IAPIUpdaterListener _logger;
        /// <summary>
        /// Names are never cleared, so an instance reused across assemblies keeps the names it saw
        /// earlier.
        /// </summary>
        private ISet<string> _seen = new HashSet<string>();

        public DanglingAssemblyReferenceRemover(IAPIUpdaterListener logger)
        {
            _logger = logger;
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            // Constraint types are walked so that an assembly used only in a generic constraint
            // still counts as referenced.
            foreach (GenericParameterConstraint c in genericParameter.Constraints)
            {
                Visit(c.ConstraintType, context.GenericParameter(genericParameter));
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            if (typeReference.Scope is AssemblyNameReference reference && !_seen.Contains(reference.FullName))
            {
                _seen.Add(reference.FullName);
            }

            base.Visit(typeReference, context);
        }

        protected override void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            foreach (var attr in assemblyDefinition.CustomAttributes) {
                base.Visit(attr, context.Attribute(assemblyDefinition));
            }
            
            // Removal must follow the full traversal, or references found later in the walk would
            // already be gone.
            base.Visit(assemblyDefinition, context);

            foreach (var seen in _seen)
            {
                _logger.Log(LogLevel.Debug, $"Type referencing '{seen}' found.");
            }

            // Reverse because removing entries moves the elements after those removed
            for (var i = assemblyDefinition.MainModule.AssemblyReferences.Count - 1; i >= 0; i--)
            {
                // Matching is by full name, so version and key must agree. With A, B and C listed
                // and A and C seen, i=2 keeps C, i=1 removes B and i=0 keeps A.
                if (!_seen.Contains(assemblyDefinition.MainModule.AssemblyReferences[i].FullName))
                {
                    _logger.Log(LogLevel.Info, $"Removing '{assemblyDefinition.MainModule.AssemblyReferences[i].FullName}' from '{assemblyDefinition.Name.Name}' list of referenced assemblies (no type referencing this assembly was found).");
                    // no type referenced this assembly reference, its dead now.
                    assemblyDefinition.MainModule.AssemblyReferences.RemoveAt(i);
                }
            }
        }
    }
}
