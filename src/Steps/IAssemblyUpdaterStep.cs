/*
 * Contract for one update step acting on the shared updater context.
 */
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
    public interface IAssemblyUpdaterStep
    {
        void Apply(AssemblyUpdaterContext context);
    }
}
