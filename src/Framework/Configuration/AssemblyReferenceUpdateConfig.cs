using System.Text.RegularExpressions;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A reference to an assembly whose name matches Source is replaced by Target.
    /// </summary>
    public class AssemblyReferenceUpdateConfig
    {
        public AssemblyReferenceUpdateConfig(Regex source, AssemblyNameReference target)
        {
            Source = source;
            Target = target;
        }

        public Regex Source { get; }

        public AssemblyNameReference Target { get; }
    }
}
