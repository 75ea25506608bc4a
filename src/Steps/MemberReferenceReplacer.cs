/*
 * Rewrites method and field references used as instruction operands, following the configured
 * member replacement rules, as one step of an assembly update. A method reference is matched
 * against the rules directly, or through the property or event whose accessor it names. Simple
 * renames are patched in place at once. Other matches resolve a target method reference and queue
 * a post-processing action that swaps the operand, drops receivers that are no longer used,
 * rebalances the stack and injects numeric conversions. Field references are rebuilt with the
 * target name and declaring type, and with a field type that may be mapped. Failing to resolve a
 * type definition logs a warning and sets the update context's Cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;
using Context = Unity.Cecil.Visitor.Context;

namespace AssemblyUpdater.Steps
{
    /// <summary>
    /// Visitor step whose overrides act on property and event types, on method references and on
    /// field references met while the assembly is walked.
    /// </summary>
    public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
    {
        /// <summary>
        /// Rule set for every lookup below; it is virtual so a subclass can supply another set.
        /// Lookups use SingleOrDefault, so two rules matching the same reference raise an
        /// InvalidOperationException rather than one of them being picked.
        /// </summary>
        protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MemberReferencesToReplace;

        /// <summary>
        /// For properties, only the declared type and the custom attributes are visited, each under
        /// its own context kind (return type or attribute).
        /// </summary>
        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
            foreach (var ca in propertyDefinition.CustomAttributes)
                Visit(ca, context.Attribute(propertyDefinition));
        }

        /// <summary>
        /// Same handling as properties: the event type is visited as a return type and each custom
        /// attribute under an attribute context.
        /// </summary>
        protected override void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
            foreach (var ca in eventDefinition.CustomAttributes)
                Visit(ca, context.Attribute(eventDefinition));
        }
        
        /// <summary>
        /// Only references that are the operand of an instruction are rewritten, because the fix is
        /// applied by changing that instruction; references reached through other contexts return
        /// here unchanged.
        /// </summary>
        protected override void Visit(MethodReference methodReference, Context context)
        {
            if (!(context.Data is Instruction inst))
                return;
            
            // Property and event accessors are checked before plain method rules, so a call to a
            // getter is matched by its property's rule when one exists.
            var memberReplacement = MemberReferenceReplacementFor(methodReference);

            if (memberReplacement == null)
                return;

            var updatedName = methodReference.FixMethodName(memberReplacement.Target.MemberName);
            MethodReference replacement;
            // Pure renames of generic instances, and pure renames whose target return type matches
            // or is a wildcard, keep their whole signature and only take the new name. No
            // resolution or post-processing is needed for these.
            if (memberReplacement.IsSimpleNameReplacement() &&
                (methodReference.IsGenericInstance ||
                 methodReference.ReturnType.Name == memberReplacement.Target.ElementType.EntityName ||
                 memberReplacement.Target.ElementType.IsWildcard()))
            {
                replacement = methodReference.CloneWithName(updatedName);
                inst.Operand = replacement;
                updateContext.Listener.Log(LogLevel.Debug, "Member replacement to '{0}' replaced with '{1}' in method '{2} ({3})'.",
                    methodReference.FullName, replacement.FullName, context.AsMethodBody().Method.FullName, inst);
                ReportUpdateApplied(memberReplacement.ForceUpdateRound);
                return;
            }

            // Every other match needs a fully built target: the declaring type is resolved first,
            // then a property accessor, an event accessor or a newly built method reference is
            // looked up on it.
            replacement = ResolveReplacement(memberReplacement, ResolvedTargetType(memberReplacement, methodReference), methodReference);

            // Null when the target type or a matching member can't be resolved; the instruction is
            // then left untouched and only a warning is logged.
            if (replacement == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}",
                    memberReplacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                return;
            }            

            // The IL edits themselves are deferred into a post-processing action, so instructions
            // aren't inserted while the body is being visited.
            ApplyReplacement(methodReference, memberReplacement, context, replacement, inst);
            
            ReportUpdateApplied(memberReplacement.ForceUpdateRound);
        }

        /// <summary>
        /// Field rules are matched without the IsMethod filter used for methods. The rule's member
        /// name must then also equal the field name exactly, or the reference is left alone.
        /// </summary>
        protected override void Visit(FieldReference fieldReference, Context context)
        {
            if (!(context.Data is Instruction inst))
                return;

            var source = fieldReference.AsReferenceSpec();
            var update = ConfiguredUpdates.SingleOrDefault(c => c.Source.Matches(source));

            if (update == null)
                return;

            if (fieldReference.Name != update.Source.MemberName)
                return;

            var replacementName = update.Target.MemberName;
            // Null means resolution failed; ResolveTypeDefinition has already logged a warning and
            // set Cancel, so the operand stays as it was.
            var resolvedTargetType = ResolvedTargetType(update, fieldReference);
            if (resolvedTargetType == null)
                return;
            // The field type goes through the TypesToReplace mapping and is imported into the
            // field's module, while the declaring type is imported into the main module of the
            // assembly being updated.
            var resolvedFieldType = fieldReference.Module.ImportReference(ResolvePossibleMappedType(fieldReference.FieldType));
            inst.Operand = new FieldReference(replacementName, resolvedFieldType, updateContext.Assembly.MainModule.ImportReference(resolvedTargetType));

            updateContext.Listener.Log(LogLevel.Debug, "Field reference '{0}' replaced with '{1}' in method '{2} ({3})'.",
                fieldReference.FullName, inst.Operand, context.AsMethodBody().Method.FullName, inst);

            // Compared by reference, so this extra log fires whenever the mapped and imported type
            // object differs from the original field type object.
            if (resolvedFieldType != fieldReference.FieldType)
                updateContext.Listener.Log(LogLevel.Debug, "Field type of '{0}' replaced with '{1}' in '{2} ({3})'.",
                    fieldReference.FullName, resolvedFieldType, context.AsMethodBody().Method.FullName, inst);

            ReportUpdateApplied(update.ForceUpdateRound);
        }

        /// <summary>
        /// If the declaring type can't be resolved, property and event rules are skipped with an
        /// info message, and only method rules are tried.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
        {
            var type = ResolveIgnoringAssemblyResolutionFailures(methodReference.DeclaringType);
            if (type != null)
            {
                var updateForPropertyBeingReplaced = MemberReferenceReplacementForProperty(methodReference) ?? MemberReferenceReplacementForEvent(methodReference, type);
                if (updateForPropertyBeingReplaced != null)
                    return updateForPropertyBeingReplaced;
            }
            else
            {
                updateContext.Listener.Log(LogLevel.Info, $"Failed to resolve type {methodReference.DeclaringType.FullName} while checking whether member {methodReference.FullName} is a property/event");
            }

            // GetElementMethod strips a generic instantiation, so the spec describes the open
            // method. Generic parameter names are added only when the reference itself declares
            // generic parameters.
            var methodSpec = methodReference.GetElementMethod().AsReferenceSpec();

            if (methodReference.HasGenericParameters)
                methodSpec.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();

            return ConfiguredUpdates
                .Where(c => c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(methodSpec));
        }

        /// <summary>
        /// Maps a getter or setter to its property by comparing the method name with the accessor
        /// names only. For example, a call to get_Size on a type with a property Size produces a
        /// spec for Size with that property's type. The spec uses the declaring type as referenced,
        /// not as resolved, and has no parameters.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementForProperty(MethodReference method)
        {
            var resolvedDeclaringType = ResolveIgnoringAssemblyResolutionFailures(method.DeclaringType);
            if (resolvedDeclaringType == null)
            {
                updateContext.Listener.Log(LogLevel.Info, $"Failed to resolve type {method.DeclaringType.FullName} while checking whether member {method.FullName} is a property");
                return null;
            }

            // FirstOrDefault: if several properties share an accessor name, the first one declared
            // wins.
            var propertyOfInterest  =
                resolvedDeclaringType.Properties.FirstOrDefault(p => (p.GetMethod?.Name == method.Name) || (p.SetMethod?.Name == method.Name));
            if (propertyOfInterest == null)
                return null;

            var propertyToFind = new MemberReferenceSpec(
                method.DeclaringType.AsReferenceSpec(), 
                propertyOfInterest.Name,
                propertyOfInterest.PropertyType.AsReferenceSpec(),
                false,
                Array.Empty<TypeReferenceSpec>());

            return ConfiguredUpdates
                .Where(c => !c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(propertyToFind));
        }

        /// <summary>
        /// Event counterpart of the property lookup: add and remove accessors are matched by name
        /// against the already resolved declaring type, and only non-method rules are consulted.
        /// </summary>
        private MemberReferenceReplacementConfig MemberReferenceReplacementForEvent(MethodReference method, TypeDefinition resolvedType)
        {
            var eventDefinition =
                resolvedType.Events.FirstOrDefault(p => (p.AddMethod?.Name == method.Name) || (p.RemoveMethod?.Name == method.Name));
            if (eventDefinition == null)
                return null;

            var eventSpec = new MemberReferenceSpec(
                method.DeclaringType.AsReferenceSpec(), 
                eventDefinition.Name,
                eventDefinition.EventType.AsReferenceSpec(),
                false,
                Array.Empty<TypeReferenceSpec>());

            return ConfiguredUpdates
                .Where(c => !c.Source.IsMethod)
                .SingleOrDefault(c => c.Source.Matches(eventSpec));
        }

        /// <summary>
        /// The target definition is resolved eagerly so a failure is reported without queuing
        /// anything. The queued closure captures inst and reassigns it when the call instruction is
        /// replaced, so the stack fix and the conversions are anchored on the instruction that is
        /// actually in the body.
        /// </summary>
        protected virtual void ApplyReplacement(MethodReference originalReference, MemberReferenceReplacementConfig configuredReplacement, Context context,
            MethodReference replacement, Instruction inst)
        {
            var resolved = replacement.Resolve();

            if (resolved == null)
            {
                updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}",
                    configuredReplacement.Target, context.AsMethodBody().Method.FullName, context.AsMethodBody().Method.DebugInformation, Environment.NewLine);
                return;
            }

            PostProcessors.Add(() =>
            {
                var methodBody = context.AsMethodBody();
                var il = methodBody.GetILProcessor();
                

                // An instance call redirected to a static method loses its receiver, so the loads
                // of the receiver are popped and the instruction is rewritten as a plain call.
                if (originalReference.HasThis && resolved.IsStatic)
                {
                    PopTargetOfReferenceIfNecessary(originalReference, resolved, inst, methodBody);
                    inst = ReplaceInstanceMemberWithStatic(inst, il, originalReference.IsGenericInstance ? MakeGenericInstanceMethod(originalReference, replacement) : replacement);
                }
                else
                {
                    MethodReference copy = updateContext.Assembly.MainModule.ImportReference(replacement);
                    if (originalReference.IsGenericInstance)
                    {
                        // If the original method was generic, then we need to preserve this when replacing
                        // the member reference.
                        copy = MakeGenericInstanceMethod(originalReference, copy);
                    }
                    
                    // HasThis is set on the element method so that the call signature's calling
                    // convention agrees with the resolved definition; otherwise an instance flag
                    // could stay on a static target, or the reverse.
                    if (copy.HasThis != resolved.HasThis)
                        copy.GetElementMethod().HasThis = resolved.HasThis;
                    
                    inst.Operand = copy;                    
                }
                
                // Runs after the operand swap so the pop and the conversions are inserted after
                // the final call instruction.
                RebalanceStackIfNeeded(originalReference, replacement, il, inst);
                InjectNumericConversions(originalReference, configuredReplacement, methodBody, inst);

                updateContext.Listener.Log(LogLevel.Debug, "Member '{0}' replaced with '{1}' in method '{2}'.",
                    originalReference.FullName, replacement.FullName, methodBody.Method.FullName);
            });
        }

        /// <summary>
        /// Does nothing for extension-method targets (the receiver becomes their first argument),
        /// for static originals, and for opcodes other than call, callvirt and calli. For example,
        /// ldloc.0; ldarg.1; callvirt Foo(int32) becomes ldloc.0; pop; ldarg.1; call Foo(int32).
        /// </summary>
        private static void PopTargetOfReferenceIfNecessary(MethodReference original, MethodDefinition replacement, Instruction inst, MethodBody bodyToBeAnalyzed)
        {
            if (replacement.IsExtensionMethod() || !original.HasThis || (inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Calli))
                return;
            
            // Materialized before the body is modified, since pops are inserted into the same
            // instruction list afterwards.
            var loaders = StackAnalyzer.FindInstructionsLoadingTargetOfTheCall(bodyToBeAnalyzed, candidate => candidate == inst).ToArray();
            var il = bodyToBeAnalyzed.GetILProcessor();
            foreach (var loader in loaders)
            {
                var popInstruction = il.Create(OpCodes.Pop);
                // Branches that targeted the instruction after a loader are pointed at the new pop
                // instead, so control flow joining there also discards the receiver.
                foreach (var instruction in bodyToBeAnalyzed.Instructions)
                {
                    if (instruction.IsBranchingTo(loader.Next))
                        instruction.Operand = popInstruction;
                }
                il.InsertAfter(loader, popInstruction);
            }
        }

        /// <summary>
        /// The cast assumes a generic instance; both callers check IsGenericInstance first. The
        /// type arguments are copied across in order, so positions keep lining up.
        /// </summary>
        private static MethodReference MakeGenericInstanceMethod(MethodReference originalMethod, MethodReference replacement)
        {
            var genericMethod = (GenericInstanceMethod) originalMethod;                    
            var genericReplacement = new GenericInstanceMethod(replacement);
            foreach (var arg in genericMethod.GenericArguments)
                genericReplacement.GenericArguments.Add(arg);
            return genericReplacement;
        }

        /// <summary>
        /// Windows Runtime scopes are not resolved at all and yield null. Only
        /// AssemblyResolutionException is caught and logged; any other exception propagates. The
        /// element type is resolved, so arrays, by-refs and generic instances resolve to their
        /// underlying definition.
        /// </summary>
        private TypeDefinition ResolveIgnoringAssemblyResolutionFailures(TypeReference typeReference)
        {
            var scope = typeReference.Scope as AssemblyNameReference;
            if (scope != null && scope.IsWindowsRuntime)
                return null;

            try
            {
                return typeReference.GetElementType().Resolve();
            }
            catch (AssemblyResolutionException)
            {
                updateContext.Listener.Log(LogLevel.Info, $"Failed to resolve assembly {scope.FullName} when resolving type {typeReference.FullName}.");
            }

            return null;
        }

        /// <summary>
        /// Compares by FullName against the module's void type: if a void call becomes a call
        /// returning a value, that value is popped right after the call to keep the stack height
        /// the same.
        /// </summary>
        private void RebalanceStackIfNeeded(MethodReference originalMethod, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
        {
            var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
            if (originalMethod.ReturnType.FullName == voidType.FullName && resolvedReplacement.ReturnType.FullName != voidType.FullName)
            {
                var popInstruction = Instruction.Create(OpCodes.Pop);
                il.InsertAfter(insertPoint, popInstruction);
            }
        }

        /// <summary>
        /// For ldftn the receiver was pushed for a delegate constructor; it is replaced by null, so
        /// the stack becomes null followed by the static function pointer. Any other opcode is
        /// swapped for a new call instruction, which is returned so callers keep a handle on the
        /// live instruction.
        /// </summary>
        private Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget)
        {
            if (inst.OpCode == OpCodes.Ldftn)
            {
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
                ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
                inst.Operand = updateContext.Assembly.MainModule.ImportReference(resolvedTarget);
            }
            else
            {
                var replacementInstruction = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.ImportReference(resolvedTarget));
                ilProcessor.Replace(inst, replacementInstruction);
                inst = replacementInstruction;
            }

            return inst;
        }

        private void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
        {
            // We do not support rewiring implicit conversions when the return type was a wildcard.

            if (replacement.Target.ElementType.IsWildcard())
                return;

            // The target's fully qualified return type name tells the conversion updater what type
            // the call now produces.
            ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference, replacement.Target.ElementType.FullyQualifiedName);
        }

        /// <summary>
        /// Simple renames keep the source type, taken through UpdatedSourceTypeReference so that
        /// type mappings apply; other rules use the configured target declaring type. Both are
        /// bound in a scope derived from the target and the original scope, then resolved to a
        /// definition.
        /// </summary>
        private TypeReference ResolvedTargetType(MemberReferenceReplacementConfig replacement, MemberReference originalMember)
        {
            var resolvingScope = ResolveResolvingScope(replacement.Target.DeclaringType, originalMember.DeclaringType.Scope);
            var typeReference = (replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeReference(updateContext.Configuration) : replacement.Target.DeclaringType)
                .AsTypeReference(originalMember.Module, resolvingScope);
            var resolvedResultType = ResolveTypeDefinition(typeReference.GetElementType());

            // If the member being replaced was a generic instance, then we want to maintain that generic instance
            // for the replaced reference.
            if (resolvedResultType != null && originalMember.DeclaringType.IsGenericInstance)
            {
                var genericDeclaringType = (GenericInstanceType) originalMember.DeclaringType;
                return updateContext.Assembly.MainModule.ImportReference(resolvedResultType.MakeGenericInstanceType(genericDeclaringType.GenericArguments.ToArray()));
            }

            return resolvedResultType;
        }

        /// <summary>
        /// Resolves and imports into the main module; on failure it logs a warning, sets Cancel so
        /// the whole update is flagged, and returns null.
        /// </summary>
        private TypeReference ResolveTypeDefinition(TypeReference typeReference)
        {
            var resolvedType = typeReference.Resolve();
            if (resolvedType != null)
                return updateContext.Assembly.MainModule.ImportReference(resolvedType);
            updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type '{0}'", typeReference.FullName);
            updateContext.Cancel = true;
            return null;
        }

        /// <summary>
        /// Tries a matching property, then an event, then builds a method reference. For
        /// properties, a void original selects the setter and anything else the getter; for events,
        /// an add accessor selects AddMethod and anything else RemoveMethod.
        /// </summary>
        private MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeReference targetType, MethodReference originalMethod)
        {
            var type = targetType?.Resolve();
            if (type == null)
                return null;

            var propertyDefinition = type.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (propertyDefinition != null)
            {
                return originalMethod.ReturnType == TypeSystem.Void ? propertyDefinition.SetMethod : propertyDefinition.GetMethod;
            }

            var eventDefinition = type.Events.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
            if (eventDefinition != null)
            {
                return originalMethod.IsEventAddMethod() ? eventDefinition.AddMethod : eventDefinition.RemoveMethod;
            }

            // Method resolution compares HasThis, so the reference takes it from the target's
            // definition.
            var methodReplacement = new MethodReference(replacement.Target.MemberName, originalMethod.ReturnType, targetType)
            {
                HasThis = type.Methods.Any(m => m.Name == replacement.Target.MemberName && m.HasThis)
            };

            if (replacement.Target.HasGenericArguments)
                return ResolveGenericMethod(replacement, methodReplacement, originalMethod);

            // The original's return type placed on the reference above is overwritten by
            // SetReturnType once the parameters have been built.
            AddParametersToMethodReference(methodReplacement, originalMethod, replacement, targetType);
            SetReturnType(methodReplacement, replacement, originalMethod);
            return updateContext.Assembly.MainModule.ImportReference(methodReplacement);
        }

        /// <summary>
        /// Maps a type through TypesToReplace by its element type, taking the first matching rule.
        /// A target without a defining assembly inherits the original's assembly; a wildcard
        /// assembly is rejected with an exception. Type modifiers of the original are reapplied to
        /// the mapped type.
        /// </summary>
        private TypeReference ResolvePossibleMappedType(TypeReference typeReference)
        {
            var spec = typeReference.GetElementType().AsReferenceSpec();
            var update = updateContext.Configuration.TypesToReplace.FirstOrDefault(c => c.Source.Matches(spec));
            if (update == null)
                return typeReference;

            var target = update.Target;
            if (!target.HasDefiningAssembly)
            {
                target = new TypeReferenceSpec(target)
                {
                    DefiningAssembly = typeReference.Scope.SimpleAssemblyName()
                };
            }
            else if (target.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DefiningAssembly))
            {
                throw new Exception($"Unexpected wildcard in updater config: {update}");
            }

            return TypeReferenceFor(target).WithSameTypeModifiersAs(typeReference);
        }

        /// <summary>
        /// Generic parameters are added first, because both SetReturnType and the parameter
        /// building index into replacementMethod.GenericParameters.
        /// </summary>
        private MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig update, MethodReference replacementMethod, MethodReference originalMethod)
        {
            AddGenericParametersTo(replacementMethod, update.Target.GenericArguments);
            SetReturnType(replacementMethod, update, originalMethod);
            AddParametersToMethodReference(replacementMethod, originalMethod, update, replacementMethod.DeclaringType);
            return replacementMethod;
        }

        /// <summary>
        /// A non-generic return type comes from the target spec (or the original one, when the spec
        /// is a wildcard) and is then mapped. A generic parameter return is remapped onto the
        /// replacement's own generic parameters.
        /// </summary>
        private void SetReturnType(MethodReference methodReplacement, MemberReferenceReplacementConfig update, IMethodSignature originalMethod)
        {
            var originalReturnType = originalMethod.ReturnType.GetElementType() ?? originalMethod.ReturnType;
            if (!originalReturnType.IsGenericParameter)
            {
                methodReplacement.ReturnType = ResolvePossibleMappedType(
                    TypeReferenceFor(update.Target.ElementType, originalMethod.ReturnType, methodReplacement.DeclaringType.Scope));
            }
            else
            {
                var genericParameterReturnType = (GenericParameter) originalReturnType;

                var genericParametersBeingUsed = genericParameterReturnType.Type == GenericParameterType.Method
                    ? update.Target.GenericArguments
                    : update.Target.DeclaringType.GenericArguments;

                // A wildcard keeps the original position; otherwise the position is looked up by
                // name. For example, target generic arguments [TKey, TValue] with return type
                // TValue give index 1, the second generic parameter.
                var index = update.Target.ElementType.IsWildcard()
                        ? genericParameterReturnType.Position
                        : genericParametersBeingUsed.IndexOf(update.Target.ElementType.EntityName);

                var genericReplacementParameter = genericParameterReturnType.Type == GenericParameterType.Method
                    ? methodReplacement.GenericParameters[index]
                    : methodReplacement.DeclaringType.GetElementType().GenericParameters[index];

                methodReplacement.ReturnType = genericReplacementParameter.WithSameTypeModifiersAs(originalMethod.ReturnType);
            }
        }

        /// <summary>
        /// Method-level and type-level generic parameters map by position onto the replacement's
        /// parameters; all other types are resolved to a definition and then mapped.
        /// </summary>
        private TypeReference ResolveCecilTypeReference(TypeReference typeReference, MethodReference replacement)
        {
            if ((typeReference.GetElementType() ?? typeReference) is GenericParameter gp)
            {
                return gp.Type == GenericParameterType.Method
                    ? replacement.GenericParameters[gp.Position]
                    : replacement.DeclaringType.GetElementType().GenericParameters[gp.Position];
            }
            return ResolvePossibleMappedType(ResolveTypeDefinition(typeReference));
        }

        /// <summary>
        /// The parameters are created in the given order and owned by the reference, so their
        /// positions match the indices used by SetReturnType and the parameter building.
        /// </summary>
        private static void AddGenericParametersTo(MethodReference reference, IEnumerable<string> genericParameters)
        {
            foreach (var gp in genericParameters.Select(name => new GenericParameter(name, reference)))
                reference.GenericParameters.Add(gp);
        }

        /// <summary>
        /// For example, an instance Foo.Bar(int) replaced by a static Ext.Bar(Foo, int) gives
        /// paramTypes [Foo, int] and originalParams [int]. The receiver parameter is added first,
        /// paramTypes shrinks to [int], and the loop pairs it with the original int. In the reverse
        /// case the original's first parameter is dropped, so the indices stay aligned.
        /// </summary>
        private void AddParametersToMethodReference(MethodReference newMethod, MethodReference originalMethod, MemberReferenceReplacementConfig replacement, TypeReference targetType)
        {
            if (replacement.Target.HasSameParameterListAsOriginal())
            {
                CopyParameters(originalMethod, newMethod);
                return;
            }
            
            var paramTypes = replacement.Target.ParameterTypes.ToList();
            var originalParams = originalMethod.Parameters.ToList();

            if (IsInstanceMethodBeingReplacedWithExtensionMethod(originalMethod, paramTypes, originalParams))
            {
                newMethod.Parameters.Add(ParameterDefinitionFor(newMethod, paramTypes[0], originalMethod.DeclaringType));
                paramTypes.RemoveAt(0);
            }

            if (IsExtensionMethodBeingReplacedWithInstanceMethod(originalMethod, paramTypes, originalParams, targetType))
                originalParams.RemoveAt(0);

            for (var i = 0; i < paramTypes.Count; i++)
            {
                ParameterDefinition newParameter = null;

                // Loops over the target parameter count and indexes the original list in step, so
                // both lists must have the same length after the adjustments above.
                var p = originalParams[i].ParameterType;
                if (p.IsGenericParameter)
                {
                    var genericParameter = (GenericParameter) p;
                    newParameter = new ParameterDefinition(genericParameter.Type == GenericParameterType.Method
                        ? newMethod.GenericParameters[genericParameter.Position]
                        : newMethod.DeclaringType.GetElementType().GenericParameters[genericParameter.Position]);
                }
                else
                {
                    newParameter = ParameterDefinitionFor(newMethod, paramTypes[i], p);
                }

                newMethod.Parameters.Add(newParameter);
            }
        }

        /// <summary>
        /// True when the target lists one more parameter than the original and its first parameter
        /// spec matches the original declaring type.
        /// </summary>
        private static bool IsInstanceMethodBeingReplacedWithExtensionMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes, List<ParameterDefinition> originalParams)
        {
            return originalMethod.HasThis && (paramTypes.Count == originalParams.Count + 1) && paramTypes[0].Matches(originalMethod.DeclaringType.AsReferenceSpec());
        }

        /// <summary>
        /// True for a static original with one parameter more than the target, whose first
        /// parameter type has the same FullName as the target declaring type.
        /// </summary>
        private static bool IsExtensionMethodBeingReplacedWithInstanceMethod(MethodReference originalMethod, List<TypeReferenceSpec> paramTypes,
            List<ParameterDefinition> originalParams, TypeReference targetType)
        {
            return !originalMethod.HasThis
                && paramTypes.Count + 1 == originalParams.Count
                && originalMethod.Parameters[0].ParameterType.FullName == targetType.FullName;
        }

        /// <summary>
        /// Parameter names are not copied; each parameter keeps only its resolved or mapped type
        /// with the original modifiers.
        /// </summary>
        private void CopyParameters(MethodReference from, MethodReference to)
        {
            foreach (var parameter in from.Parameters)
            {
                var typeReference = ResolveCecilTypeReference(parameter.ParameterType, to)
                    .WithSameTypeModifiersAs(parameter.ParameterType);

                to.Parameters.Add(new ParameterDefinition(typeReference));
            }
        }

        /// <summary>
        /// A generic instance parameter is rebuilt around the target element type. Method-level
        /// generic arguments (MVar) are swapped for the new method's parameter at the same
        /// position; type-level arguments and concrete types are kept as they are.
        /// </summary>
        private ParameterDefinition ParameterDefinitionFor(MethodReference methodOwner, TypeReferenceSpec paramType, TypeReference originalParamType)
        {
            var p = TypeReferenceFor(paramType, originalParamType, methodOwner.DeclaringType.Scope).GetElementType();
            if (!originalParamType.IsGenericInstance)
            {
                p = p.WithSameTypeModifiersAs(originalParamType);
                return new ParameterDefinition(p);
            }
            var parameterSpecifier = (GenericInstanceType) originalParamType;
            var resultParamReference = new GenericInstanceType(p);
            
            foreach (var parameter in parameterSpecifier.GenericArguments.ToArray())
            {
                var genericParameter = parameter as GenericParameter;
                var resolvedArg = genericParameter != null && genericParameter.MetadataType == MetadataType.MVar ?
                    methodOwner.GenericParameters[genericParameter.Position] : parameter;
                resultParamReference.GenericArguments.Add(resolvedArg);
            }

            return new ParameterDefinition(resultParamReference);
        }

        /// <summary>
        /// Wildcard specs fall back to the original type. A missing assembly is taken from the
        /// given scope, and a wildcard assembly from the original type's scope.
        /// </summary>
        private TypeReference TypeReferenceFor(TypeReferenceSpec toBeResolved, TypeReference originalTypeReference, IMetadataScope scopeToBeUsedForWildcardAssemblies)
        {
            if (toBeResolved.IsWildcard())
                return originalTypeReference;

            if (!toBeResolved.HasDefiningAssembly)
            {
                toBeResolved = new TypeReferenceSpec(toBeResolved)
                {
                    DefiningAssembly = scopeToBeUsedForWildcardAssemblies.SimpleAssemblyName(),
                };
            }

            if (toBeResolved.IsWildcard(TypeReferenceSpec.TypeSubcomponent.DefiningAssembly))
            {
                toBeResolved = new TypeReferenceSpec(toBeResolved)
                {
                    DefiningAssembly = originalTypeReference.Scope.SimpleAssemblyName(),
                };
            }
            
            return TypeReferenceFor(toBeResolved).WithSameTypeModifiersAs(originalTypeReference);
        }

        /// <summary>
        /// Builds an assembly name with an empty version from the simple name and resolves it
        /// through the main module's resolver. The resolved name is used as the scope when there is
        /// one, and the type is then resolved to a definition, which sets Cancel if it fails.
        /// </summary>
        private TypeReference TypeReferenceFor(TypeReferenceSpec typeSpec)
        {
            var scopeToBeUsed = new AssemblyNameReference(typeSpec.DefiningAssembly, new Version());
            var resolvedScope =
                updateContext.Assembly.MainModule.AssemblyResolver.Resolve(scopeToBeUsed).Name as IMetadataScope;
            if (resolvedScope == null)
                resolvedScope = scopeToBeUsed;
            return ResolveTypeDefinition(typeSpec.AsTypeReference(updateContext.Assembly.MainModule, resolvedScope));
        }

    }
}
