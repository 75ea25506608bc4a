/*
 * Results of checking whether an assembly may need API updating.
 */
using Mono.Cecil;

namespace AssemblyUpdater.Extensions
{
	public enum AssemblyObsoleteAPIUsageState
	{
		NoReferencesToAssembliesWithUpdaterConfig = 0,
		MarkedAsUptoDate = 1,
		PotentialCandidateForUpdating = 2,
	}
}
