/*
 * Inserts, right after a rewritten call, the conversion opcodes that
 * IntegralTypeConversions.MapConversion gives for the new target type and the original primitive
 * return type.
 */
using System;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace AssemblyUpdater.Steps;

public class ImplicitNumericConversionUpdater
{
    public static bool InjectConversionsIfRequired(AssemblyUpdaterContext context, MethodBody caller, IUpdateStepConfig config, Instruction inst, MethodReference originalMethod, String targetType)
    {
        // True means conversions were inserted, possibly none; false covers both the nothing-to-do
        // case and the unsupported case, which the Cancel flag tells apart.
        if (originalMethod.ReturnType.Equals(context.Assembly.MainModule.TypeSystem.Void) || originalMethod.ReturnType.IsGenericParameter)
        {
            // No conversion required for void or generic return types
            return false;
        }

        if (!(originalMethod.ReturnType.IsValueType && originalMethod.ReturnType.IsPrimitive))
        {
            // We cannot handle these return types, yet. Report back to the user.
            context.Listener.Log(LogLevel.Warning, "Member type change not supported: {0} in {1} IL offset {2} in assembly {3}",
                config, caller.Method.FullName, inst.Offset, context.Assembly);
            // Flags the context as cancelled and leaves the caller's IL untouched.
            context.Cancel = true;
            return false;
        }

        // Type.GetType resolves runtime types from names such as System.Int32, which is what
        // Cecil's FullName gives for primitives.
        var conversions = IntegralTypeConversions.MapConversion(Type.GetType(targetType), Type.GetType(originalMethod.ReturnType.FullName));
        var ilProcessor = caller.GetILProcessor();
        var currentInstruction = inst;

        foreach (var conversion in conversions)
        {
            var conversionInstruction = Instruction.Create(conversion);
            // Each opcode goes after the previous one to keep their order: for c1 and c2 the body
            // reads call, c1, c2.
            ilProcessor.InsertAfter(currentInstruction, conversionInstruction);
            currentInstruction = conversionInstruction;
        }

        return true;
    }
}
