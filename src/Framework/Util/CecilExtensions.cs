/*
 * Helpers over Mono.Cecil that turn type, method, field, property and event references into
 * reference specs for matching, clone method references under a new name or return type, and count
 * IL stack effects. Type specs recurse through declaring types and generic element types, and
 * generic arguments are always written without their defining assembly. The stack helpers read
 * each opcode's declared push and pop behaviour and, for calls, the call signature. The rest find
 * debug symbols beside an assembly, rebuild type wrappers around a new element type, and name
 * scopes, accessors and extension methods.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace APIUpdater.Framework.Util
{
    public static class CecilExtensions
    {
        private static readonly string[] AccessorPrefixes = { "get_", "set_", "add_", "remove_" };

        /// <summary>
        /// A reader for the symbols beside the assembly, or null when it has no .pdb.
        /// </summary>
        public static ISymbolReaderProvider SymbolReaderProviderFor(string assemblyPath)
        {
            // The false argument keeps the provider from throwing when no symbols are found.
            return assemblyPath.HasRelatedDebugSymbolsFile() ? new DefaultSymbolReaderProvider(false) : null;
        }

        public static bool HasRelatedDebugSymbolsFile(this string assemblyPath)
        {
            // The path is trimmed first, so "Lib.dll " checks for "Lib.pdb", and only a file with
            // the same base name in the same folder counts.
            return File.Exists(Path.ChangeExtension(assemblyPath.Trim(), ".pdb"));
        }

        public static TypeReferenceSpec AsReferenceSpec(this TypeReference type, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            // The assembly is null both when the caller asks for none and when the type has no
            // scope.
            var assembly = options.HasFlag(ReferenceParserOptions.NoDefiningAssembly) ? null : type.Scope?.SimpleAssemblyName();
            if (type is GenericInstanceType genericInstance)
            {
                // Example: List`1<Int32> first gets the spec of the open List`1, and then its
                // GenericArguments are set to the argument texts, each formatted with
                // NoDefiningAssembly.
                var spec = genericInstance.ElementType.AsReferenceSpec(options);
                spec.GenericArguments = genericInstance.GenericArguments.Select(a => a.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly).ToString()).ToList();
                return spec;
            }

            var name = type.Name;
            // The backtick arity suffix is cut from plain names, so List`1 becomes List, while
            // type specifications such as arrays keep their name whole.
            var arity = name.IndexOf('`');
            if (arity >= 0 && !(type is TypeSpecification))
                name = name.Substring(0, arity);

            // A nested type carries its declaring type's spec, built recursively with the same
            // options.
            var declaringType = type.DeclaringType == null ? null : type.DeclaringType.AsReferenceSpec(options);
            return new TypeReferenceSpec(assembly, type.Namespace, name, declaringType, type.GenericParameters.Select(p => p.Name).ToList());
        }

        public static MemberReferenceSpec AsReferenceSpec(this MethodReference method, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            // The return type and parameter types use the caller's options, so with None each of
            // them names its assembly.
            var spec = new MemberReferenceSpec(method.DeclaringType.AsReferenceSpec(options), method.Name, method.ReturnType.AsReferenceSpec(options), true,
                method.Parameters.Select(p => p.ParameterType.AsReferenceSpec(options)));
            // A generic instance records its argument texts, a generic definition its parameter
            // names (M<T> gives "T"), and a non-generic method an empty list.
            spec.GenericArguments = method is GenericInstanceMethod instance
                ? instance.GenericArguments.Select(a => a.AsReferenceSpec(ReferenceParserOptions.NoDefiningAssembly).ToString()).ToList()
                : method.GenericParameters.Select(p => p.Name).ToList();
            return spec;
        }

        public static MemberReferenceSpec AsReferenceSpec(this FieldReference field, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            // Fields, properties and events share one shape: the declaring type, the name and the
            // member's own type, with no parameter list.
            return new MemberReferenceSpec(field.DeclaringType.AsReferenceSpec(options), field.Name, field.FieldType.AsReferenceSpec(options));
        }

        public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition property, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            return new MemberReferenceSpec(property.DeclaringType.AsReferenceSpec(options), property.Name, property.PropertyType.AsReferenceSpec(options));
        }

        public static MemberReferenceSpec AsReferenceSpec(this EventDefinition @event, ReferenceParserOptions options = ReferenceParserOptions.None)
        {
            return new MemberReferenceSpec(@event.DeclaringType.AsReferenceSpec(options), @event.Name, @event.EventType.AsReferenceSpec(options));
        }

        public static MethodReference Clone(this MethodReference method)
        {
            return method.CloneWithName(method.Name);
        }

        public static MethodReference CloneWithReturnType(this MethodReference method, TypeReference returnType)
        {
            var clone = method.CloneWithName(method.Name);
            // The type is set on the element method, which for a generic instance is the cloned
            // element reference and for a plain reference is the clone itself, so the source
            // reference is left as it was.
            clone.GetElementMethod().ReturnType = returnType;
            return clone;
        }

        /// <summary>
        /// A copy of the reference with another name; a generic instance stays one, with the same
        /// arguments.
        /// </summary>
        public static MethodReference CloneWithName(this MethodReference method, string name)
        {
            if (method is GenericInstanceMethod instance)
            {
                // The element method is cloned under the new name, and the same argument
                // TypeReference objects are added to the new instance, so the arguments are shared
                // and not copied.
                var instanceClone = new GenericInstanceMethod(instance.ElementMethod.CloneWithName(name));
                foreach (var argument in instance.GenericArguments)
                    instanceClone.GenericArguments.Add(argument);
                return instanceClone;
            }

            var clone = new MethodReference(name, method.ReturnType, method.DeclaringType)
            {
                HasThis = method.HasThis,
                ExplicitThis = method.ExplicitThis,
                CallingConvention = method.CallingConvention,
            };
            // Generic parameters are recreated by name, with the clone as their owner.
            foreach (var parameter in method.GenericParameters)
                clone.GenericParameters.Add(new GenericParameter(parameter.Name, clone));
            // Parameters are new definitions that keep the same name, attributes and type object.
            foreach (var parameter in method.Parameters)
                clone.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
            return clone;
        }

        /// <summary>
        /// The new name, keeping the accessor prefix of the method: get_old renamed to new gives
        /// get_new.
        /// </summary>
        public static string FixMethodName(this MethodReference method, string newName)
        {
            // Example: get_old with newName "new" gives get_new, and with newName "get_new" it
            // stays get_new; a method with no accessor prefix gets newName unchanged.
            var prefix = AccessorPrefixes.FirstOrDefault(p => method.Name.StartsWith(p, StringComparison.Ordinal));
            return prefix == null || newName.StartsWith(prefix, StringComparison.Ordinal) ? newName : prefix + newName;
        }

        /// <summary>
        /// How many values a call takes from the stack: its parameters, plus one for 'this'.
        /// </summary>
        public static int RequiredStackHeight(this MethodReference method)
        {
            // Example: an instance method with two parameters needs 3 values, and a static one
            // needs 2.
            return method.Parameters.Count + (method.HasThis ? 1 : 0);
        }

        public static bool IsUnconditionalBranch(this Instruction instruction)
        {
            // Cecil marks the br and leave forms as Branch and conditional jumps as Cond_Branch,
            // so only jumps that are always taken count.
            return instruction.OpCode.FlowControl == FlowControl.Branch;
        }

        public static bool IsBranchingTo(this Instruction instruction, Instruction target)
        {
            // This covers both a single-target operand and the target array of switch, and
            // instructions are compared by reference, not by offset.
            return instruction.Operand == target || (instruction.Operand is Instruction[] targets && targets.Contains(target));
        }

        public static int NumberOfItemsPushedToStack(this Instruction instruction)
        {
            // Push1_push1 is dup, which leaves two values; the default case covers every kind that
            // pushes a single value.
            switch (instruction.OpCode.StackBehaviourPush)
            {
                case StackBehaviour.Push0:
                    return 0;
                case StackBehaviour.Push1_push1:
                    return 2;
                case StackBehaviour.Varpush:
                    // newobj pushes the new object even though the constructor returns void.
                    if (instruction.OpCode.Code == Code.Newobj)
                        return 1;
                    // The other Varpush opcodes are calls whose operand is a method reference or a
                    // calli CallSite, and both are signatures; a void return pushes nothing.
                    var signature = (IMethodSignature)instruction.Operand;
                    return signature.ReturnType.MetadataType == MetadataType.Void ? 0 : 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Calls are counted from their signature: the arguments, 'this' unless the call creates the
        /// object, and the function pointer of calli.
        /// </summary>
        public static int NumberOfItemsPoppedFromStack(this Instruction instruction)
        {
            switch (instruction.OpCode.StackBehaviourPop)
            {
                case StackBehaviour.Pop0:
                // PopAll clears whatever the stack holds, so there is no fixed count, and 0 is
                // returned.
                case StackBehaviour.PopAll:
                    return 0;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    return 1;
                // These are all the kinds that pop two values; for example, add is Pop1_pop1.
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    return 2;
                case StackBehaviour.Varpop:
                    // ret is also Varpop but has no operand, so it counts 0 whether or not it
                    // returns a value.
                    if (!(instruction.Operand is IMethodSignature signature))
                        return 0;
                    var popped = signature.Parameters.Count;
                    // Example: a callvirt to an instance method with two parameters pops 3, while
                    // newobj for a two-parameter constructor pops 2, because the object does not
                    // exist yet.
                    if (signature.HasThis && instruction.OpCode.Code != Code.Newobj)
                        popped++;
                    // calli also pops the function pointer, so a static signature with one
                    // parameter gives 2.
                    if (instruction.OpCode.Code == Code.Calli)
                        popped++;
                    return popped;
                default:
                    // Every remaining kind takes three values, such as stelem (array, index and
                    // value).
                    return 3;
            }
        }

        /// <summary>
        /// Wraps the type in the array, by-ref, pointer, pinned and modifier types that wrap the
        /// original, so only the element type changes.
        /// </summary>
        public static TypeReference WithSameTypeModifiersAs(this TypeReference type, TypeReference original)
        {
            // Example: with original int[]& and type string, the ByReferenceType case recurses
            // into int[], the ArrayType case into int, and the default returns string, giving
            // string[]&. Generic instances and plain types reach the default and are replaced
            // whole.
            switch (original)
            {
                case ArrayType array:
                    return new ArrayType(type.WithSameTypeModifiersAs(array.ElementType), array.Rank);
                case ByReferenceType byReference:
                    return new ByReferenceType(type.WithSameTypeModifiersAs(byReference.ElementType));
                case PointerType pointer:
                    return new PointerType(type.WithSameTypeModifiersAs(pointer.ElementType));
                case PinnedType pinned:
                    return new PinnedType(type.WithSameTypeModifiersAs(pinned.ElementType));
                case RequiredModifierType required:
                    return new RequiredModifierType(required.ModifierType, type.WithSameTypeModifiersAs(required.ElementType));
                case OptionalModifierType optional:
                    return new OptionalModifierType(optional.ModifierType, type.WithSameTypeModifiersAs(optional.ElementType));
                default:
                    return type;
            }
        }

        public static string SimpleAssemblyName(this IMetadataScope scope)
        {
            switch (scope)
            {
                case AssemblyNameReference assembly:
                    return assembly.Name;
                case ModuleDefinition module:
                    // A module without an assembly falls back to its file name, so
                    // "Extra.netmodule" gives "Extra".
                    return module.Assembly?.Name.Name ?? Path.GetFileNameWithoutExtension(module.Name);
                default:
                    // Other scopes use their name without extension, and a null scope gives null.
                    return scope == null ? null : Path.GetFileNameWithoutExtension(scope.Name);
            }
        }

        public static bool IsEventAddMethod(this MethodReference method)
        {
            // This is decided by name alone with an ordinal match, so any method named add_X
            // counts.
            return method.Name.StartsWith("add_", StringComparison.Ordinal);
        }

        public static bool IsExtensionMethod(this MethodDefinition method)
        {
            // The attribute is matched by full name only, so it counts whichever assembly defines
            // it.
            return method.IsStatic && method.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        public static string HumanReadableName(this IGenericParameterProvider owner)
        {
            // Members give their full name, and any other provider falls back to ToString.
            return owner is MemberReference member ? member.FullName : owner.ToString();
        }
    }
}
