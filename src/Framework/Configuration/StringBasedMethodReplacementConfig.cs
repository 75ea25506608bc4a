namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A call to the Source method whose string argument is a literal naming a type becomes a call
    /// to the Target generic method instantiated with that type.
    /// </summary>
    public class StringBasedMethodReplacementConfig : IUpdateStepConfig
    {
        public StringBasedMethodReplacementConfig(MemberReferenceSpec source, MemberReferenceSpec target)
        {
            Source = source;
            Target = target;
        }

        public MemberReferenceSpec Source { get; }

        public MemberReferenceSpec Target { get; }

        public bool ForceUpdateRound { get; set; }
    }
}
