using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Every use of the source member becomes a use of the target member. A target with no
    /// declaring type (a bare name) renames the member within the source's type.
    /// </summary>
    public class MemberReferenceReplacementConfig : IUpdateStepConfig
    {
        private readonly bool simpleNameReplacement;

        public MemberReferenceReplacementConfig(MemberReferenceSpec source, MemberReferenceSpec target, bool forceUpdateRound = false)
        {
            Source = source;
            simpleNameReplacement = target.DeclaringType == null;
            // A rename stays within the source's type, so the target takes that type.
            if (simpleNameReplacement)
                target.DeclaringType = source.DeclaringType;
            Target = target;
            ForceUpdateRound = forceUpdateRound;
        }

        public MemberReferenceSpec Source { get; }

        public MemberReferenceSpec Target { get; }

        public bool ForceUpdateRound { get; set; }

        public bool IsSimpleNameReplacement()
        {
            return simpleNameReplacement;
        }

        /// <summary>
        /// The source's declaring type after the provider's type replacements and namespace moves,
        /// which is where a renamed member is looked up.
        /// </summary>
        public TypeReferenceSpec UpdatedSourceTypeReference(ConfigurationProvider provider)
        {
            var sourceType = Source.DeclaringType;
            var replacement = provider.TypesToReplace.FirstOrDefault(c => c.Source.Matches(sourceType));
            if (replacement != null)
            {
                return replacement.Target.HasDefiningAssembly
                    ? replacement.Target
                    : new TypeReferenceSpec(replacement.Target) { DefiningAssembly = sourceType.DefiningAssembly };
            }

            var move = provider.MoveToNamespace.FirstOrDefault(c => c.Source.Matches(sourceType));
            if (move == null)
                return sourceType;

            var moved = new TypeReferenceSpec(sourceType) { Namespace = move.Target };
            if (move.IsInDifferentAssembly)
                moved.DefiningAssembly = move.NewAssemblyName;
            return moved;
        }

        public override string ToString()
        {
            return $"{Source} -> {(simpleNameReplacement ? Target.MemberName : Target.ToString())}";
        }
    }
}
