/*
 * Holds one list of entries per kind of update step. Each list is created empty with the provider
 * and exposed only by reference, so callers fill it in place. Target records which program the
 * configuration is for. AddEntriesFrom appends another provider's lists after this one's own
 * entries. Lookups that take the first match, such as FirstOrDefault in
 * MemberReferenceReplacementConfig.UpdatedSourceTypeReference, therefore prefer entries that were
 * already present.
 */
using System.Collections.Generic;
using AssemblyUpdater.Configuration;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The entries each pipeline step acts on, one list per step.
    /// </summary>
    public class ConfigurationProvider
    {
        public APIUpdaterType Target { get; set; }

        /// <summary>
        /// UpdatedSourceTypeReference checks this list before MoveToNamespace, so a type listed in
        /// both is treated as replaced, never as moved.
        /// </summary>
        public List<TypeReferenceUpdateConfig> TypesToReplace { get; } = new List<TypeReferenceUpdateConfig>();

        public List<MoveToNamespaceConfig> MoveToNamespace { get; } = new List<MoveToNamespaceConfig>();

        public List<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new List<MemberReferenceReplacementConfig>();

        /// <summary>
        /// Uses the same entry type as MemberReferencesToReplace but is kept apart; the default
        /// configuration places its SampleAnimation retarget here.
        /// </summary>
        public List<MemberReferenceReplacementConfig> MethodRetargets { get; } = new List<MemberReferenceReplacementConfig>();

        public List<ImplicitlyConvertibleMemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; } = new List<ImplicitlyConvertibleMemberTypeChangeConfig>();

        public List<MemberReferenceRemovalConfig> MemberReferencesToRemove { get; } = new List<MemberReferenceRemovalConfig>();

        public List<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new List<MethodSignatureChangeConfig>();

        public List<AssemblyReferenceUpdateConfig> AssembliesToReplace { get; } = new List<AssemblyReferenceUpdateConfig>();

        public List<ReplacePropertyGetWithGenericMethodConfig> PropertyGetsToReplaceWithGenericMethod { get; } = new List<ReplacePropertyGetWithGenericMethodConfig>();

        public List<StringBasedMethodReplacementConfig> StringBasedMethodReplacements { get; } = new List<StringBasedMethodReplacementConfig>();

        /// <summary>
        /// Adds every entry of the other provider to this one.
        /// </summary>
        public void AddEntriesFrom(ConfigurationProvider other)
        {
            // The entry objects are shared, not copied, so setting ForceUpdateRound on an entry
            // shows in both providers. A null other throws here, before anything is added.
            TypesToReplace.AddRange(other.TypesToReplace);
            MoveToNamespace.AddRange(other.MoveToNamespace);
            MemberReferencesToReplace.AddRange(other.MemberReferencesToReplace);
            MethodRetargets.AddRange(other.MethodRetargets);
            ImplicitlyConvertibleMemberTypesToChange.AddRange(other.ImplicitlyConvertibleMemberTypesToChange);
            MemberReferencesToRemove.AddRange(other.MemberReferencesToRemove);
            MethodSignatureChanges.AddRange(other.MethodSignatureChanges);
            AssembliesToReplace.AddRange(other.AssembliesToReplace);
            PropertyGetsToReplaceWithGenericMethod.AddRange(other.PropertyGetsToReplaceWithGenericMethod);
            StringBasedMethodReplacements.AddRange(other.StringBasedMethodReplacements);
        }
    }
}
