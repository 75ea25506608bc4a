using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AssemblyUpdater.Core
{
    public static class StackAnalyzer
    {
        /// <summary>
        /// Returns, for each selected call, the instruction that first loads the call's receiver or
        /// first argument. A call with no receiver found gives null. Every selected instruction
        /// must be a call, callvirt or calli, otherwise this throws ArgumentException.
        /// </summary>
        public static IEnumerable<Instruction> FindInstructionsLoadingTargetOfTheCall(MethodBody body, Func<Instruction, bool> targetSelector)
        {
            var result = new List<Instruction>();

            var instructions = body.Instructions.Where(targetSelector);

            if (!instructions.Any())
            {
                return Array.Empty<Instruction>();
            }

            var sanityCheck = instructions.Where(candidate => candidate.OpCode != OpCodes.Call &&
                candidate.OpCode != OpCodes.Callvirt && candidate.OpCode != OpCodes.Calli);

            if (sanityCheck.Any())
            {
                throw new ArgumentException($"One or more instruction selected by {nameof(targetSelector)} is not a call:{sanityCheck.Aggregate("", (acc, curr) => $"\n\t{curr}{acc}")}.");
            }

            foreach (var instruction in instructions)
            {
                var m = (MethodReference)instruction.Operand;
                var target = Analyze(instruction, m);
                result.Add(target);
            }

            return result;
        }

        private static Instruction Analyze(Instruction call, MethodReference methodToFindReceiver)
        {
            // Assume the method call is valid CIL. This may not always be true
            // as some IL weaving tools, when injecting IL, use the stack in a
            // way that results in an invalid stack (e.g. PostSharp.) When that
            // happens, the Cecil computed MaxStackSize is 0.
            var requiredStackSize = methodToFindReceiver.RequiredStackHeight();
            // The walk counts stack items backwards from the call. The instruction whose pushes
            // bring the count up to the required height is the one that loads the first value the
            // call consumes.
            var currentStackSize = 0;

            // Because we're walking backwards (starting at the call and
            // heading backwards through the instructions that comprise the
            // method body) any time we see a branch, we can't fall through
            // blindly to what we thought we were going to see if we'd walked
            // the method in forward order of execution. Instead we'll record
            // the stack delta of all branch targets so that when we see them
            // we can restore the current stack size to that of the target.
            var stackSizeAfterTarget = new Dictionary<int, int> { [call.Offset] = 0 };

            Instruction result = call;
            while (result.Previous != null)
            {
                result = result.Previous;

                if (result.IsUnconditionalBranch())
                {
                    var branchTarget = ((Instruction)result.Operand).Offset;

                    // Only backward or same-offset targets already walked have a known size. An
                    // unknown target leaves the count unchanged.
                    if (branchTarget <= call.Offset && stackSizeAfterTarget.TryGetValue(branchTarget, out var knownTargetSize))
                    {
                        currentStackSize = knownTargetSize;
                    }
                }
                else
                {
                    currentStackSize += result.NumberOfItemsPushedToStack();
                    // The check comes between adding pushes and removing pops, so an instruction
                    // that both pops and pushes can still be the match.
                    if (currentStackSize == requiredStackSize)
                    {
                        return result;
                    }
                    currentStackSize -= result.NumberOfItemsPoppedFromStack();
                    stackSizeAfterTarget[result.Offset] = currentStackSize;
                }
            }

            // The start of the method was reached without meeting the required height.
            return null;
        }
    }
}
