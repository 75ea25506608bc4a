/*
 * Rewrites calls to configured methods so that selected arguments are dropped. During the visit it
 * only matches the call instruction and flags that an update is required. A queued action later
 * spills every argument into new locals before the call and reloads the kept ones in order. It
 * then points the call at a cloned reference with those parameters removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Extensions;
using APIUpdater.Framework.Log;
using Mono.Cecil;
using Mono.Cecil.Cil;
using APIUpdater.Framework.Util;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
	{
		protected override void Visit(MethodReference methodReference, Context context)
		{
			if (context.Role != Role.MethodReferenceInCode)
			{
				return;
			}

			MemberReferenceSpec candidate = methodReference.AsReferenceSpec();
			// SingleOrDefault throws if more than one configured change matches the same
			// reference.
			MethodSignatureChangeConfig config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Source.Matches(candidate));

			if (config == null)
			{
				return;
			}

			Instruction ilCall = (Instruction)context.Data;
			if (ilCall.OpCode.Code != Code.Call &&
				ilCall.OpCode.Code != Code.Calli &&
				ilCall.OpCode.Code != Code.Callvirt)
			{
				return;
			}

			updateContext.RequireUpdate = true;

			PostProcessors.Add(() =>
			{
				MethodReference newReference = methodReference.Clone();

				// Removing from the highest index down keeps the lower indices valid: removals {1,
				// 3} remove 3 first, then 1.
				var argsOrdered = config.Removals.OrderBy(i => i).Reverse().ToList();
				foreach (int argIndex in argsOrdered)
				{
					newReference.Parameters.RemoveAt(argIndex);
				}

				MethodBody methodWithInstruction = ((MethodDefinition)context.Parent.Data).Body;
				ILProcessor il = methodWithInstruction.GetILProcessor();
				var tempVarList = new List<VariableDefinition>();
				for (int i = methodReference.Parameters.Count - 1; i >= 0; i--) {
					var tempVar = new VariableDefinition(methodReference.Parameters[i].ParameterType);
					methodWithInstruction.Variables.Add(tempVar);
					il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, tempVar));
					// argsOrdered doubles as a set here. A removed index leaves its value in an
					// unreloaded local, which drops it from the stack.
					if (!argsOrdered.Remove(i))
					{
						tempVarList.Add(tempVar);
					}
				}
				// Kept locals were gathered last parameter first, so reversing reloads them in
				// call order. For (a, b, c) with b removed, the list is c, a and the reload is a,
				// c.
				foreach (var whatIsLeft in tempVarList.AsEnumerable().Reverse())
				{
					il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, whatIsLeft));
				}

				// A clone that matches no real method throws here, before the call operand is
				// changed.
				if (newReference.Resolve() == null)
				{
					throw new Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {newReference}");
				}

				// Logged before the operand is replaced, so the message shows the old reference.
				updateContext.Listener.Log(LogLevel.Diagnostics, $"Method reference '{ilCall.Operand}' replaces with '{newReference}' in method '{context.AsMethodBody().Method.FullName}' ({ilCall})");
				ilCall.Operand = newReference;
			});
		}
	}
}
