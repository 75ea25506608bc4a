namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A call to the Source property getter becomes a call, on the same receiver, to the Target
    /// generic method instantiated with GenericArgument.
    /// </summary>
    public class ReplacePropertyGetWithGenericMethodConfig : IUpdateStepConfig
    {
        public ReplacePropertyGetWithGenericMethodConfig(MemberReferenceSpec source, MemberReferenceSpec target, TypeReferenceSpec genericArgument)
        {
            Source = source;
            Target = target;
            GenericArgument = genericArgument;
        }

        public MemberReferenceSpec Source { get; }

        public MemberReferenceSpec Target { get; }

        public TypeReferenceSpec GenericArgument { get; }

        public bool ForceUpdateRound { get; set; }
    }
}
