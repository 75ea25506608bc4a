/*
 * Contract for a step that runs a parameterless PostProcess pass.
 */
namespace AssemblyUpdater.Steps
{
    public interface IPostProcessAssemblyUpdaterStep
    {
        void PostProcess();
    }
}
