/*
 * Rewrites type references throughout an assembly according to the configured type replacements,
 * as one visitor step. Each Visit override inspects one kind of site: base types, field, return,
 * property, parameter and local types, generic arguments and constraints, instruction operands and
 * modifiers. It asks MatchingConfigurationFor for a configuration, builds the new reference with
 * ApplyTypeReferenceUpdating, assigns it, logs the change and calls ReportUpdateApplied with the
 * configuration's ForceUpdateRound. When a configuration matches only an enclosing type of a
 * nested reference, MatchingConfigurationFor builds a per-site configuration through Concat, so
 * the inner nesting levels survive under the new outer type.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Extensions;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class TypeReferenceUpdater : AssemblyUpdaterStepBase
    {
        protected override void Visit(TypeDefinition typeDefinition, Context context)
        {
            // The base type is matched as is; a null base type yields no configuration.
            var typeReferenceUpdateConfig = MatchingConfigurationFor(typeDefinition.BaseType);
            if (typeReferenceUpdateConfig != null)
            {
                var originalTypeName = typeDefinition.BaseType.FullName;
                typeDefinition.BaseType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, typeDefinition.BaseType);
                updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{originalTypeName}' replaced with '{typeDefinition.BaseType.FullName}' as base type of '{typeDefinition.FullName}'.");
                ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
            }

            // Base visiting runs after the rewrite so members and nested sites are still walked.
            base.Visit(typeDefinition, context);
        }

        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var type = fieldReference.DeclaringType;
            // The declaring type and the field type are checked independently, so one field
            // reference can have both rewritten.
            var typeReferenceUpdateConfig = MatchingConfigurationFor(type);
            if (typeReferenceUpdateConfig != null)
            {
                var originalTypeName = fieldReference.DeclaringType.FullName;
                fieldReference.DeclaringType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, type);
                updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{originalTypeName}' replaced with '{fieldReference.DeclaringType.FullName}' in '{context.ReferenceSiteDetails()}'.");
                ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
            }

            var fieldType = fieldReference.FieldType;
            typeReferenceUpdateConfig = MatchingConfigurationFor(fieldType);
            if (typeReferenceUpdateConfig != null)
            {
                var originalTypeName = fieldType.FullName;
                fieldReference.FieldType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, fieldType);
                updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{originalTypeName}' replaced with '{fieldReference.FieldType.FullName}' in '{context.ReferenceSiteDetails()}'.");
                ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
            }

            base.Visit(fieldReference, context);
        }

        protected override void Visit(FieldDefinition fieldDefinition, Context context)
        {
            var fieldType = fieldDefinition.FieldType;
            // Matching uses the element type, so a field of Foo[] is found through Foo, while the
            // full type is passed on so its array or by-ref form can be carried over. After a
            // rewrite, base visiting is not done for this field.
            var typeReferenceUpdateConfig = MatchingConfigurationFor(fieldType.GetElementType());
            if (typeReferenceUpdateConfig == null)
            {
                base.Visit(fieldDefinition, context);
                return;
            }

            var originalTypeName = fieldDefinition.FieldType.FullName;
            fieldDefinition.FieldType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, fieldType);
            updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{originalTypeName}' replaced with '{fieldDefinition.FieldType.FullName}' as the field type of '{fieldDefinition}'.");
            ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
        }

        protected override void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            // Matched arguments are replaced in place by index. An unmatched argument that is
            // itself a generic instance is recursed into, so Old is reached inside
            // List<Dictionary<string, Old>>. Base visiting is not called here.
            for (var i = 0; i < genericInstanceType.GenericArguments.Count; ++i)
            {
                var typeReferenceUpdateConfig = MatchingConfigurationFor(genericInstanceType.GenericArguments[i]);
                if (typeReferenceUpdateConfig != null)
                {
                    var originalArgumentTypeName = genericInstanceType.GenericArguments[i].FullName;
                    var originalTypeName = genericInstanceType.ToString();
                    genericInstanceType.GenericArguments[i] = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, genericInstanceType.GenericArguments[i]);
                    updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{originalArgumentTypeName}' replaced with '{genericInstanceType.GenericArguments[i].FullName}' as a generic parameter type in '{originalTypeName}'.");
                    ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
                }
                else if (genericInstanceType.GenericArguments[i] is GenericInstanceType nestedGenericInstanceType)
                {
                    Visit(nestedGenericInstanceType, context);
                }
            }
        }

        protected override void Visit(MethodDefinition methodDefinition, Context context)
        {
            base.Visit(methodDefinition, context); // Needs to be before update of ReturnType, otherwise both would get updated (without config)

            // then return type
            var typeReferenceChange = MatchingConfigurationFor(methodDefinition.ReturnType.GetElementType());
            // The element type is matched, so Old[] as a return type is rewritten through Old.
            if (typeReferenceChange == null)
                return;

            var newReturnType =
                ApplyTypeReferenceUpdating(typeReferenceChange, methodDefinition.ReturnType);
            // The log line is written before the assignment so it still shows the old return type
            // name.
            updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{methodDefinition.ReturnType.FullName}' replaced with '{newReturnType.FullName}' as the return type of '{methodDefinition.FullName}'.");
            methodDefinition.ReturnType = newReturnType;
            ReportUpdateApplied(typeReferenceChange.ForceUpdateRound);
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Generic instance method references that are not definitions skip the return-type and
            // declaring-type rewrite and only go to base visiting.
            if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
            {
                base.Visit(methodReference, context);
                return;
            }

            UpdateTypeReferencesInMethodReferences(methodReference, context);
            base.Visit(methodReference, context);
        }

        protected override void Visit(FunctionPointerType functionPointerType, Context context)
        {
            // Function pointer signatures get the same return-type and declaring-type handling as
            // method references.
            UpdateTypeReferencesInMethodReferences(functionPointerType, context);
            base.Visit(functionPointerType, context);
        }

        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            // Base visiting runs first, then the property type itself is checked via its element
            // type.
            base.Visit(propertyDefinition, context);

            // then Property Type
            var typeReferenceChange = MatchingConfigurationFor(propertyDefinition.PropertyType.GetElementType());
            if (typeReferenceChange == null)
                return;

            var newPropertyType = ApplyTypeReferenceUpdating(typeReferenceChange, propertyDefinition.PropertyType);
            updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{propertyDefinition.PropertyType.FullName}' replaced with '{newPropertyType.FullName}' as the property type of '{propertyDefinition}'.");
            propertyDefinition.PropertyType = newPropertyType;
            ReportUpdateApplied(typeReferenceChange.ForceUpdateRound);
        }

        protected override void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            var typeReferenceChange =
                MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());
            // When the parameter type needs no change, visiting continues into it; after a
            // rewrite, base visiting is skipped.
            if (typeReferenceChange == null)
            {
                base.Visit(parameterDefinition, context);
                return;
            }

            var parameterType = parameterDefinition.ParameterType;
            var newParameterType = ApplyTypeReferenceUpdating(typeReferenceChange, parameterType);
            updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{parameterType.FullName}' replaced with '{newParameterType.FullName}' in '{parameterDefinition.Name}' parameter type of {parameterDefinition.Method}.");
            parameterDefinition.ParameterType = newParameterType;
            ReportUpdateApplied(typeReferenceChange.ForceUpdateRound);
        }

        protected override void Visit(VariableDefinition variableDefinition, Context context)
        {
            var typeReferenceUpdateConfig = MatchingConfigurationFor(variableDefinition.VariableType.GetElementType());
            // As with parameters, base visiting continues only when the local's type was left
            // alone.
            if (typeReferenceUpdateConfig == null)
            {
                base.Visit(variableDefinition, context);
                return;
            }

            var newVariableType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, variableDefinition.VariableType);
            updateContext.Listener.Log(LogLevel.NoisyInfo,
                $"Type reference '{variableDefinition.VariableType.FullName}' replaced with '{newVariableType.FullName}' as type of local variable in '{context.ReferenceSiteDetails()}'.");
            variableDefinition.VariableType = newVariableType;
            ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            for (var i = 0; i < genericParameter.Constraints.Count; ++i)
            {
                // Constraint types are matched directly, not through an element type, and are
                // replaced in place by index.
                var typeReferenceUpdateConfig = MatchingConfigurationFor(genericParameter.Constraints[i].ConstraintType);
                if (typeReferenceUpdateConfig != null)
                {
                    var newType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, genericParameter.Constraints[i].ConstraintType);
                    updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{genericParameter.Constraints[i].ConstraintType.FullName}' replaced with '{newType.FullName}' in generic constraint of '{genericParameter.Owner.HumanReadableName()}'.");
                    genericParameter.Constraints[i].ConstraintType = newType;
                    ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
                }
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // This visit only rewrites sites whose role is an instruction operand, a modifier or a
            // generic argument; other roles return without logging or reporting.
            var typeReferenceUpdateConfig = MatchingConfigurationFor(typeReference);
            if (typeReferenceUpdateConfig == null)
                return; //early out

            // The replacement is built before the role is known, so for roles that take the
            // default branch it is discarded.
            var newType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, typeReference);

            switch (context.Role)
            {
                // The instruction's operand is swapped outright.
                case Role.Instruction:
                    ((Instruction)context.Data).Operand = newType;
                    break;
                case Role.ModifierType: // This covers both required and optional modifiers
                    // The modifier wrapper is expected to be either required or optional; any
                    // other data throws.
                    var requiredModifierType = context.Data as RequiredModifierType;
                    if (requiredModifierType != null)
                    {
                        requiredModifierType.ModifierType = newType;
                    }
                    else
                    {
                        var optionalModifierType = context.Data as OptionalModifierType;
                        if (optionalModifierType != null)
                            optionalModifierType.ModifierType = newType;
                        else
                            throw new ArgumentException("Expected either RequiredModifierType or OptionalModifierType");
                    }
                    break;
                case Role.GenericArgument:
                    var genericArguments = ((IGenericInstance)context.Data).GenericArguments;
                    // The first position in the argument list that holds this reference gets the
                    // new type.
                    genericArguments[genericArguments.IndexOf(typeReference)] = newType;
                    break;
                default:
                    return;
            }

            updateContext.Listener.Log(LogLevel.NoisyInfo,
                $"Type reference '{typeReference.FullName}' replaced with '{newType.FullName}' in '{context.ReferenceSiteDetails()}'.");
            ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
        }

        private TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeRef)
        {
            // The scope used for resolving comes from the configured target and the original
            // reference's scope.
            var resolvingScope = ResolveResolvingScope(config.Target, typeRef.Scope);

            // The target spec becomes a reference in the original's module and is resolved. If
            // resolution fails, a warning is logged and the original reference is returned.
            var typeResolved = config.Target.AsTypeReference(typeRef.Module, resolvingScope).Resolve();
            if (typeResolved == null)
            {
                updateContext.Listener.Log(LogLevel.Warning,
                    $"Failed to resolve type '{typeRef}' referenced in configuration: {config}");
                return typeRef;
            }

            // The resolved type is imported into the main module being updated, then
            // WithSameTypeModifiersAs is applied from the original reference.
            return updateContext.Assembly.MainModule.ImportReference(typeResolved).WithSameTypeModifiersAs(typeRef);
        }

        /// <summary>
        /// The return type is handled first, then the declaring type; each is matched directly,
        /// without taking an element type.
        /// </summary>
        private void UpdateTypeReferencesInMethodReferences<T>(T methodReference, Context context) where T : MemberReference, IMethodSignature
        {
            var type = methodReference.ReturnType;
            var typeReferenceUpdateConfig = MatchingConfigurationFor(type);
            if (typeReferenceUpdateConfig != null)
            {
                var newType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, type);
                updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{type.FullName}' replaced with '{newType.FullName}' as return type of '{methodReference}' in '{context.ReferenceSiteDetails()}'.");
                methodReference.ReturnType = newType;
                ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
            }

            type = methodReference.DeclaringType;
            typeReferenceUpdateConfig = MatchingConfigurationFor(type);
            if (typeReferenceUpdateConfig != null)
            {
                var newType = ApplyTypeReferenceUpdating(typeReferenceUpdateConfig, type);
                updateContext.Listener.Log(LogLevel.NoisyInfo, $"Type reference '{type.FullName}' replaced with '{newType.FullName}' as the declaring type of '{methodReference}' in '{context.ReferenceSiteDetails()}'.");
                methodReference.DeclaringType = newType;
                ReportUpdateApplied(typeReferenceUpdateConfig.ForceUpdateRound);
            }
        }

        private TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
        {
            // The potential type we will replace, we go from the top level and work our way
            // toward the outer most class. This allows us to keep the declaring type information.
            if (type == null)
                return null;

            // The walk starts at the innermost type and moves outward through DeclaringType. For
            // Outer/Mid/Inner with a configuration for Outer, Inner and Mid find nothing, and
            // Outer matches while groupingSpec is Mid's spec. Cutting Mid's DeclaringType leaves
            // rootSpec as Inner→Mid, and the returned configuration maps Inner→Mid→Outer to
            // Inner→Mid→Target.
            var referenceSpec = type.AsReferenceSpec();
            var groupingSpec = referenceSpec;
            var rootSpec = referenceSpec;
            var root = type;
            while (type != null)
            {
                // SingleOrDefault throws if more than one configured source matches the same spec.
                var config = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Source.Matches(referenceSpec));
                if (config != null)
                {
                    // The nested chain is cut at the match so the outer part can be swapped for
                    // the target's; every level inside the match is kept.
                    groupingSpec.DeclaringType = null;
                    // A match at the starting level returns the configured entry itself, with no
                    // new configuration built.
                    if (root != type)
                        return new TypeReferenceUpdateConfig(Concat(config.Source, rootSpec), Concat(config.Target, rootSpec));

                    return config;
                }

                type = type.DeclaringType;
                groupingSpec = referenceSpec;
                referenceSpec = referenceSpec.DeclaringType;
            }

            return null;
        }

        // Concat makes a copy of the remainder and then recurses it's DeclaringType until it hits a root,
        // it updates the root to have a declaring type of the root we pass in, and then returns the copied remainder.
        // This is used to gut the remainder of the DeclaringType information and to tack on the most outer enclosing
        // class information that we matched on with a type configuration.
        private TypeReferenceSpec Concat(TypeReferenceSpec root, TypeReferenceSpec remainder)
        {
            // For example, with remainder Inner→Mid and root Outer, the copy is walked to Mid and
            // given Outer as its declaring type, which yields Inner→Mid→Outer.
            var copy = new TypeReferenceSpec(remainder);
            var c = copy;
            while (c.HasDeclaringType)
                c = c.DeclaringType;
            c.DeclaringType = new TypeReferenceSpec(root);
            return copy;
        }
    }
}
