/*
 * Stores actions queued by derived steps and runs them in insertion order on PostProcess, then
 * clears the list so none run twice.
 */
using System;
using System.Collections.Generic;

namespace AssemblyUpdater.Steps
{
	public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
	{
		IList<Action> postProcessors = new List<Action>();
		public void PostProcess()
		{
			foreach (var action in PostProcessors)
				action.Invoke();
			postProcessors.Clear();
		}

		protected IList<Action> PostProcessors => postProcessors;
	}
}
