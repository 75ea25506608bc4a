using APIUpdater.Framework.Configuration;

namespace AssemblyUpdater.Configuration
{
    /// <summary>
    /// Calls to the source member are dropped; their arguments and receiver are stored into locals.
    /// </summary>
    public class MemberReferenceRemovalConfig : IUpdateStepConfig
    {
        public MemberReferenceRemovalConfig(MemberReferenceSpec source)
        {
            Source = source;
        }

        public MemberReferenceSpec Source { get; }

        public bool ForceUpdateRound { get; set; }
    }
}
