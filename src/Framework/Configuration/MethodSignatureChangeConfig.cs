using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// The parameters at the Removals indexes are dropped from each call to the source method.
    /// </summary>
    public class MethodSignatureChangeConfig
    {
        public MethodSignatureChangeConfig(MemberReferenceSpec source, IEnumerable<int> removals)
        {
            Source = source;
            Removals = removals;
        }

        public MemberReferenceSpec Source { get; }

        public IEnumerable<int> Removals { get; }
    }
}
