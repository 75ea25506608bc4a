/*
 * Replaces references to configured source assemblies with their configured targets: the visit
 * points each matching type reference at its target, then Apply swaps the module's assembly
 * reference entries.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps;

public class AssemblyReferenceUpdater : AssemblyUpdaterStepBase
{
    public override void Apply(AssemblyUpdater.Core.AssemblyUpdaterContext context)
    {
        if (context.Assembly == null)
            return;
        
        // Must run first: it sets updateContext, which MatchingConfigurationFor reads, and it
        // retargets the type reference scopes.
        base.Apply(context);

        var assemblyReferences = context.Assembly.MainModule.AssemblyReferences;
        // ToArray lets the loop below remove from the same collection the matches were built from.
        var candidates =
            assemblyReferences
                .Select(reference => new { AssemblyRef = reference, Config = MatchingConfigurationFor(reference)})
                .Where(candidate => candidate.Config != null)
                .ToArray()
        ;
        if (candidates.Length == 0) 
            return;

        context.RequireUpdate = true;
        foreach (var candidate in candidates)
        {
            assemblyReferences.Remove(candidate.AssemblyRef);
            // Keeps the target listed once when several sources map to it.
            if (!assemblyReferences.Contains(candidate.Config.Target))
                assemblyReferences.Add(candidate.Config.Target);
        }
        
    }

    protected override void Visit(TypeReference typeReference, Context context)
    {
        if (typeReference.Scope is not AssemblyNameReference assemblyReference)
            return;

        var config = MatchingConfigurationFor(assemblyReference);
        if (config is null)
            return;

        // Copies the source version onto the shared target object, so the last matching reference
        // visited decides the version that Apply adds.
        config.Target.Version = assemblyReference.Version;
        updateContext.Listener.Log(LogLevel.Info, $"Assembly reference `{typeReference.Scope}` replaced with reference `{config.Target}` in `{updateContext.AssemblyPath}`");
        typeReference.Scope = config.Target;
    }

    private AssemblyReferenceUpdateConfig MatchingConfigurationFor(AssemblyNameReference assembly)
    {
        if (assembly == null)
            return null;
        // SingleOrDefault throws if several entries match one name.
        return updateContext.Configuration.AssembliesToReplace.SingleOrDefault(c => c.Source.IsMatch(assembly.Name));
    }
}
