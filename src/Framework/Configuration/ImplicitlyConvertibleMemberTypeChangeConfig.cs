using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The source member's type changed to ResolvedTargetType, which converts implicitly to the old
    /// type: calls take the new type, and the value is converted back after each call.
    /// </summary>
    public class ImplicitlyConvertibleMemberTypeChangeConfig : IUpdateStepConfig
    {
        public ImplicitlyConvertibleMemberTypeChangeConfig(MemberReferenceSpec source, TypeReference resolvedTargetType)
        {
            Source = source;
            ResolvedTargetType = resolvedTargetType;
        }

        public MemberReferenceSpec Source { get; }

        public TypeReference ResolvedTargetType { get; }

        public bool ForceUpdateRound { get; set; }

        public override string ToString()
        {
            return $"{Source} -> {ResolvedTargetType.FullName}";
        }
    }
}
