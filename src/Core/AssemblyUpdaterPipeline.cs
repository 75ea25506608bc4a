/*
 * Runs an ordered list of rewriting steps over an AssemblyUpdaterContext, repeating whole rounds
 * while a step sets RequiresAnotherPass. Each round applies the steps in list order, then the
 * post-process hooks of those steps that have one, then an AssemblyReferenceUpdater. A step that
 * sets Cancel ends the round at once. After the last round, if not cancelled, dangling assembly
 * references are removed.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Steps;
using Unity.Cecil.Visitor;
using System.Linq;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterPipeline
    {
        private IList<IAssemblyUpdaterStep> steps = new List<IAssemblyUpdaterStep>();

        public AssemblyUpdaterPipeline()
        {
            Add(new MoveToNamespace());
            Add(new MemberReferenceReplacer());
            Add(new MethodRetargeter());
            Add(new ReplacePropertyGetWithGenericMethod());
            Add(new StringBasedMethodReplacer());
            Add(new TypeReferenceUpdater());
            Add(new MemberReferenceRemover());
            Add(new ImplicitlyConvertibleMemberTypeChange());
            Add(new MethodSignatureChanger());
        }

        public void Run(AssemblyUpdaterContext context)
        {
            do
            {
                // Cleared before each round so that only a request made during that round triggers
                // another one.
                context.RequiresAnotherPass = false;
                RunUpdateRound(context);
            }
            while (context.RequiresAnotherPass);

            if (!context.Cancel)
            {
                // Don't bother doing clean up if we weren't going to update
                // anyway.
                context.Assembly.Accept(new DanglingAssemblyReferenceRemover(context.Listener));
            }
        }

        private void RunUpdateRound(AssemblyUpdaterContext context)
        {
            foreach (var step in Steps)
            {
                context.Listener.Log(LogLevel.Debug, "Applying step {0}", step);

                step.Apply(context);

                // Returning here also skips the post-processing and the reference update for this
                // round.
                if (context.Cancel)
                {
                    context.Listener.Log(LogLevel.Information, "Processing cancelled by step '{0}'", step);
                    return;
                }
            }

            foreach (var postProcessStep in steps.OfType<IPostProcessAssemblyUpdaterStep>())
            {
                postProcessStep.PostProcess();
            }

            // Update references at the very end, so that API updates
            // applied to the assembly itself are not masked by any
            // updates applied to the assembly's dependencies.
            new AssemblyReferenceUpdater().Apply(context);
        }

        public IEnumerable<IAssemblyUpdaterStep> Steps
        {
            get { return steps; }
        }

        /// <summary>
        /// Appends the step, except that a step goes in before an AssemblyReferenceUpdater that is
        /// currently last. For example, with [A, AssemblyReferenceUpdater], adding B gives [A, B,
        /// AssemblyReferenceUpdater].
        /// </summary>
        public AssemblyUpdaterPipeline Add(IAssemblyUpdaterStep step)
        {
            var index = FixInsertionIndex(step);
            steps.Insert(index, step);

            return this;
        }

        public void Reset()
        {
            // This also removes the steps added by the constructor.
            steps.Clear();
        }

        int FixInsertionIndex(IAssemblyUpdaterStep step)
        {
            if (steps.Count == 0)
            {
                return 0;
            }

            var index = steps.Count;
            var lastValidIndex = steps.Count - 1;

            if (WouldMoveStepFromLastIntoMiddleOfPipeline<AssemblyReferenceUpdater>(lastValidIndex, index))
            {
                return lastValidIndex;
            }

            return index;
        }

        bool WouldMoveStepFromLastIntoMiddleOfPipeline<T>(int lastValidIndex, int index)
        {
            return steps[lastValidIndex] is T && index > lastValidIndex;
        }
    }
}
