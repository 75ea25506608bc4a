namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// Every reference to the source type becomes a reference to the target type.
    /// </summary>
    public class TypeReferenceUpdateConfig : IUpdateStepConfig
    {
        public TypeReferenceUpdateConfig(TypeReferenceSpec source, TypeReferenceSpec target)
        {
            Source = source;
            Target = target;
        }

        public TypeReferenceSpec Source { get; }

        public TypeReferenceSpec Target { get; }

        public bool ForceUpdateRound { get; set; }

        public override string ToString()
        {
            return $"{Source} -> {Target}";
        }
    }
}
