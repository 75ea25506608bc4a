/*
 * Walks a Cecil assembly depth first, giving every node a Context that links it to its parent, so
 * an override can tell where a reference sits and what encloses it. Start builds the root context
 * and enters the assembly, and each overload visits the type references and attributes it owns and
 * then descends into its children. Inside this class, type references always go through
 * VisitTypeReference, which routes generic instances and function pointers to their own visits,
 * while the plain type reference visit reduces specifications to their element types. Within a
 * method, the signature and attributes come first and the body last, through the operands of its
 * instructions.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// Walks an assembly: modules, types, members, signatures and method bodies, reaching every type
    /// reference that they use. Each Visit can be overridden; calling the base visit walks on into
    /// the children.
    /// </summary>
    public class Visitor
    {
        internal void Start(AssemblyDefinition assembly)
        {
            // The root context has no Parent, which ends any walk up the chain, as in
            // ReferenceSiteDetails.
            Visit(assembly, new Context(assembly, null, Role.Assembly));
        }

        /// <summary>
        /// Visits the modules; the assembly's own attributes are left to the steps.
        /// </summary>
        protected virtual void Visit(AssemblyDefinition assemblyDefinition, Context context)
        {
            foreach (var module in assemblyDefinition.Modules)
                Visit(module, context.Nested(module, Role.Module));
        }

        protected virtual void Visit(ModuleDefinition moduleDefinition, Context context)
        {
            foreach (var attribute in moduleDefinition.CustomAttributes)
                Visit(attribute, context.Attribute(moduleDefinition));

            foreach (var type in moduleDefinition.Types)
                Visit(type, context.Nested(type, Role.Type));
        }

        protected virtual void Visit(TypeDefinition typeDefinition, Context context)
        {
            // The base type is null for interfaces and System.Object, and those are skipped.
            if (typeDefinition.BaseType != null)
                VisitTypeReference(typeDefinition.BaseType, context.Nested(typeDefinition, Role.BaseType));

            foreach (var implementation in typeDefinition.Interfaces)
            {
                VisitTypeReference(implementation.InterfaceType, context.Nested(typeDefinition, Role.Interface));
                // Attributes on an interface implementation get the implementation as their
                // context data, nested in the type's context.
                VisitAttributes(implementation, context);
            }

            foreach (var genericParameter in typeDefinition.GenericParameters)
                Visit(genericParameter, context.GenericParameter(genericParameter));

            VisitAttributes(typeDefinition, context);

            foreach (var field in typeDefinition.Fields)
                Visit(field, context.Nested(field, Role.Field));

            foreach (var property in typeDefinition.Properties)
                Visit(property, context.Nested(property, Role.Property));

            foreach (var @event in typeDefinition.Events)
                Visit(@event, context.Nested(@event, Role.Event));

            foreach (var method in typeDefinition.Methods)
                Visit(method, context.Nested(method, Role.Method));

            foreach (var nestedType in typeDefinition.NestedTypes)
                Visit(nestedType, context.Nested(nestedType, Role.Type));
        }

        protected virtual void Visit(FieldDefinition fieldDefinition, Context context)
        {
            // The context data is the field, with Role.FieldType.
            VisitTypeReference(fieldDefinition.FieldType, context.Nested(fieldDefinition, Role.FieldType));
            VisitAttributes(fieldDefinition, context);
        }

        /// <summary>
        /// The accessors are not visited here: they are visited once, as methods of their type.
        /// </summary>
        protected virtual void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitTypeReference(propertyDefinition.PropertyType, context.ReturnType(propertyDefinition));
            VisitAttributes(propertyDefinition, context);
        }

        protected virtual void Visit(EventDefinition eventDefinition, Context context)
        {
            VisitTypeReference(eventDefinition.EventType, context.ReturnType(eventDefinition));
            VisitAttributes(eventDefinition, context);
        }

        protected virtual void Visit(MethodDefinition methodDefinition, Context context)
        {
            // The return type's context data is the MethodReturnType, not the method, and the
            // attributes on the return value follow.
            VisitTypeReference(methodDefinition.ReturnType, context.ReturnType(methodDefinition.MethodReturnType));
            VisitAttributes(methodDefinition.MethodReturnType, context);

            foreach (var parameter in methodDefinition.Parameters)
                Visit(parameter, context.Nested(parameter, Role.Parameter));

            foreach (var genericParameter in methodDefinition.GenericParameters)
                Visit(genericParameter, context.GenericParameter(genericParameter));

            VisitAttributes(methodDefinition, context);

            // Methods without a body, such as abstract or extern ones, end after their signature
            // and attributes.
            if (!methodDefinition.HasBody)
                return;

            var body = methodDefinition.Body;
            foreach (var variable in body.Variables)
                Visit(variable, context.Nested(variable, Role.Variable));

            foreach (var handler in body.ExceptionHandlers)
            {
                // Only typed catch clauses have a CatchType; finally, fault and filter handlers
                // leave it null.
                if (handler.CatchType != null)
                    VisitTypeReference(handler.CatchType, context.Nested(handler, Role.ExceptionHandler));
            }

            // A copy, so a step that edits the body while visiting does not break the walk.
            foreach (var instruction in body.Instructions.ToArray())
                VisitOperand(instruction, context);
        }

        private void VisitOperand(Instruction instruction, Context methodContext)
        {
            // Operands of any other kind, such as constants, branch targets, variables and
            // parameters, hold no member or type reference and are ignored.
            switch (instruction.Operand)
            {
                case MethodReference methodReference:
                    // The context data is the instruction itself, which lets a step rewrite the
                    // instruction's operand in place.
                    Visit(methodReference, methodContext.Nested(instruction, Role.MethodReferenceInCode));
                    break;
                case FieldReference fieldReference:
                    Visit(fieldReference, methodContext.Nested(instruction, Role.FieldReferenceInCode));
                    break;
                case TypeReference typeReference:
                    // This covers type operands such as those of box, newarr, castclass or
                    // ldtoken; definitions used here go through VisitTypeReference like any
                    // reference.
                    VisitTypeReference(typeReference, methodContext.Nested(instruction, Role.Instruction));
                    break;
                case CallSite callSite:
                    var callSiteContext = methodContext.Nested(instruction, Role.Instruction);
                    // A calli CallSite has no declaring type, so only its return type and
                    // parameter types are visited.
                    VisitTypeReference(callSite.ReturnType, callSiteContext.ReturnType(callSite.MethodReturnType));
                    foreach (var parameter in callSite.Parameters)
                        VisitTypeReference(parameter.ParameterType, callSiteContext.Nested(parameter, Role.Parameter));
                    break;
            }
        }

        protected virtual void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            // The context is passed on as given, so its data stays the parameter.
            VisitTypeReference(parameterDefinition.ParameterType, context);
            VisitAttributes(parameterDefinition, context);
        }

        protected virtual void Visit(VariableDefinition variableDefinition, Context context)
        {
            // The context is passed on as given, so its data stays the variable.
            VisitTypeReference(variableDefinition.VariableType, context);
        }

        /// <summary>
        /// Visits the attribute's constructor and the types of its arguments, including typeof
        /// values. The context's data is the attribute's owner.
        /// </summary>
        protected virtual void Visit(CustomAttribute customAttribute, Context context)
        {
            // Everything below has the attribute as context data, nested under the owner's
            // context.
            var attributeContext = context.Nested(customAttribute, Role.AttributeArgument);
            // The constructor is walked as a method reference, so its declaring type (the
            // attribute class) and its parameter types are visited too.
            Visit(customAttribute.Constructor, attributeContext);

            foreach (var argument in customAttribute.ConstructorArguments)
                VisitAttributeArgument(argument, attributeContext);
            foreach (var namedArgument in customAttribute.Fields)
                VisitAttributeArgument(namedArgument.Argument, attributeContext);
            foreach (var namedArgument in customAttribute.Properties)
                VisitAttributeArgument(namedArgument.Argument, attributeContext);
        }

        private void VisitAttributeArgument(CustomAttributeArgument argument, Context context)
        {
            // The declared type of the argument is visited first, then its value.
            VisitTypeReference(argument.Type, context);
            switch (argument.Value)
            {
                // A typeof value is stored as a TypeReference.
                case TypeReference typeReference:
                    VisitTypeReference(typeReference, context);
                    break;
                // An argument declared as object holds a boxed argument, which is visited in turn
                // with its own type.
                case CustomAttributeArgument boxed:
                    VisitAttributeArgument(boxed, context);
                    break;
                case CustomAttributeArgument[] elements:
                    // In an array argument, each element is visited as its own argument.
                    foreach (var element in elements)
                        VisitAttributeArgument(element, context);
                    break;
            }
        }

        /// <summary>
        /// Visits the attributes only; the constraints are left to the steps.
        /// </summary>
        protected virtual void Visit(GenericParameter genericParameter, Context context)
        {
            VisitAttributes(genericParameter, context);
        }

        protected virtual void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            // The element type is the open generic type, and the arguments follow; both have the
            // instance as context data.
            VisitTypeReference(genericInstanceType.ElementType, context.Nested(genericInstanceType, Role.ElementType));
            foreach (var argument in genericInstanceType.GenericArguments)
                VisitTypeReference(argument, context.Nested(genericInstanceType, Role.GenericArgument));
        }

        protected virtual void Visit(FunctionPointerType functionPointerType, Context context)
        {
            // A function pointer carries only a return type and parameter types, which are visited
            // with the same roles as in a method signature.
            VisitTypeReference(functionPointerType.ReturnType, context.ReturnType(functionPointerType.MethodReturnType));
            foreach (var parameter in functionPointerType.Parameters)
                VisitTypeReference(parameter.ParameterType, context.Nested(parameter, Role.Parameter));
        }

        /// <summary>
        /// Walks on into the element type of arrays, pointers, by-ref and modifier types.
        /// </summary>
        protected virtual void Visit(TypeReference typeReference, Context context)
        {
            // Order matters, because generic instances, function pointers and modifier types all
            // derive from TypeSpecification and must match before the last case. A generic
            // instance reaches this switch only when this visit is called directly, since
            // VisitTypeReference routes it first, and definitions or plain references match no
            // case, so the walk stops there.
            switch (typeReference)
            {
                case GenericInstanceType genericInstanceType:
                    Visit(genericInstanceType, context);
                    break;
                case FunctionPointerType functionPointerType:
                    Visit(functionPointerType, context);
                    break;
                case IModifierType modifierType:
                    // Both the modifier type and the type it modifies are visited.
                    VisitTypeReference(modifierType.ModifierType, context.Nested(modifierType, Role.ModifierType));
                    VisitTypeReference(modifierType.ElementType, context.Nested(modifierType, Role.ElementType));
                    break;
                case TypeSpecification typeSpecification:
                    // Arrays, pointers, by-ref, pinned and other specifications are reduced to
                    // their element type.
                    VisitTypeReference(typeSpecification.ElementType, context.Nested(typeSpecification, Role.ElementType));
                    break;
            }
        }

        protected virtual void Visit(MethodReference methodReference, Context context)
        {
            // The declaring type and the return type are walked as parts of the reference.
            VisitTypeReference(methodReference.DeclaringType, context.Nested(methodReference, Role.DeclaringType));
            VisitTypeReference(methodReference.ReturnType, context.ReturnType(methodReference.MethodReturnType));

            foreach (var parameter in methodReference.Parameters)
                Visit(parameter, context.Nested(parameter, Role.Parameter));

            if (methodReference is GenericInstanceMethod genericInstanceMethod)
            {
                // Only an instantiated generic method carries arguments, and their context data is
                // the instance.
                foreach (var argument in genericInstanceMethod.GenericArguments)
                    VisitTypeReference(argument, context.Nested(genericInstanceMethod, Role.GenericArgument));
            }
        }

        protected virtual void Visit(FieldReference fieldReference, Context context)
        {
            VisitTypeReference(fieldReference.DeclaringType, context.Nested(fieldReference, Role.DeclaringType));
            // The field type has the field reference as context data, with Role.FieldType.
            VisitTypeReference(fieldReference.FieldType, context.Nested(fieldReference, Role.FieldType));
        }

        /// <summary>
        /// Sends a type reference to the most specific visit: generic instances and function
        /// pointers to their own; definitions and generic parameters used as references to the
        /// plain type reference visit, so a reference never walks a definition again.
        /// </summary>
        protected void VisitTypeReference(TypeReference typeReference, Context context)
        {
            switch (typeReference)
            {
                // A null type, such as a missing base or catch type, ends here.
                case null:
                    return;
                case GenericInstanceType genericInstanceType:
                    Visit(genericInstanceType, context);
                    return;
                case FunctionPointerType functionPointerType:
                    Visit(functionPointerType, context);
                    return;
                default:
                    Visit(typeReference, context);
                    return;
            }
        }

        private void VisitAttributes(ICustomAttributeProvider provider, Context context)
        {
            // Providers without attributes return at once, before any collection is read.
            if (!provider.HasCustomAttributes)
                return;

            foreach (var attribute in provider.CustomAttributes)
                Visit(attribute, context.Attribute(provider));
        }
    }
}
