/*
 * Moves type references named in the move-to-namespace configuration to their new namespace. A
 * move within the same assembly renames the reference's namespace at once, during the visit. A
 * move into another assembly is queued instead. The queued action builds a new reference scoped to
 * that assembly, adding the assembly reference if needed, then tries a chain of handlers, one per
 * kind of referencing site in the visit context. Type arguments of custom attributes are rebuilt
 * into a replacement attribute, and a stack of generic parameter hashes keeps constraint walks
 * from looping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using Unity.Cecil.Visitor;
using static APIUpdater.Framework.Util.CecilExtensions;
using static APIUpdater.Framework.Util.ContextExtensions;
using Log = APIUpdater.Framework.Log;

namespace AssemblyUpdater.Steps
{
	public class MoveToNamespace : PostProcessAssemblyUpdaterStepBase
	{
		/// <summary>
		/// Hashes of generic parameters on the current visit path, pushed on entry and popped on
		/// exit. A parameter reached again through its own constraints, as in T :
		/// IComparable&lt;T&gt;, is skipped.
		/// </summary>
		Stack<long> visitedGenericParameterHashes = new Stack<long>();

		protected override void Visit(TypeReference typeReference, Context context)
		{
			base.Visit(typeReference, context);

			// Definitions belong to this module and are not moved; only references are rewritten.
			if (typeReference.IsDefinition)
				return;

			TypeReferenceSpec candidate = typeReference.AsReferenceSpec();
			// When several entries match, the first in configuration order is used.
			MoveToNamespaceConfig config = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(candidate));
			if (config == null)
				return;

			if (config.IsInDifferentAssembly)
			{
				PostProcessors.Add(() =>
				{
					// Built inside the queued action, so any new assembly reference is added only
					// when post-processing runs.
					TypeReference moveTargetReference = UpdatedTypeReferenceFor(typeReference, config);

					AssemblyNameReference moveTargetAssembly;
					// Scopes that are neither an assembly name nor a module throw here, before any
					// referencing site is changed.
					switch (moveTargetReference.Scope.MetadataScopeType)
					{
						case MetadataScopeType.AssemblyNameReference:
							moveTargetAssembly = (AssemblyNameReference)moveTargetReference.Scope;
							break;
						case MetadataScopeType.ModuleDefinition:
							moveTargetAssembly = ((ModuleDefinition)moveTargetReference.Scope).Assembly.Name;
							break;
						default:
							throw new NotSupportedException($"Unsupported scope type `{moveTargetReference.Scope.MetadataScopeType}` when moving type `{typeReference.FullName}` to `{moveTargetReference.FullName}`. Update skipped.");
					}

					HandleUpdateThatRequiresTypeReferenceFromDifferentAssembly(typeReference, context, moveTargetReference);
				});
				return;
			}

			var oldName = typeReference.FullName;
			// Same-assembly moves edit the reference object itself, so every site holding this
			// same object sees the new namespace.
			typeReference.Namespace = config.Target;
			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in '{2}'", oldName, typeReference.FullName, context.ReferenceSiteDetails());
			ReportUpdateApplied();
		}

		void HandleUpdateThatRequiresTypeReferenceFromDifferentAssembly(
			TypeReference typeReference,
			Context context,
			TypeReference updatedTypeReference
		)
		{
			// The update is reported before the handlers run, so it counts even if no handler
			// matches the site.
			ReportUpdateApplied();

			// Handlers are tried in order, and the first to return true ends the chain; which one
			// applies depends on the type of context.Data. Several return true whenever the data
			// has their type, even with no token match, which stops the later handlers.
			if (HandleReferenceInInstruction(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInGenericParameterConstraint(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInTypeDefinition(typeReference, updatedTypeReference, context))
				return;

			// This handler returns false in every case, so after fixing a return type the chain
			// goes on to the later handlers.
			if (HandleReferenceInMethodReturnType(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInMethodReference(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInParameter(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInFieldReference(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInLocalVariableDeclaration(typeReference, updatedTypeReference, context))
				return;

			if (HandleReferenceInGenericInstance(typeReference, updatedTypeReference, context.Data))
				return;

			// Last in the chain; its result is ignored.
			HandleReferenceInPropertyReference(typeReference, updatedTypeReference, context);
		}

		private bool HandleReferenceInInstruction(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			Instruction inst = context.Data as Instruction;
			if (inst == null)
				return false;
			var operand = inst.Operand as TypeReference;
			// References are matched by metadata token rather than by name.
			if (operand == null || operand.MetadataToken != originalTypeReference.MetadataToken)
				return false;
			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in '{2}'.",
				originalTypeReference.FullName, updatedTypeReference.FullName, context.ReferenceSiteDetails());

			inst.Operand = updatedTypeReference;
			return true;
		}

		private TypeReference UpdatedTypeReferenceFor(
			TypeReference typeReference,
			MoveToNamespaceConfig config
		)
		{
			// A cross-assembly move points the new reference at the named assembly; otherwise the
			// original scope is kept.
			var scope = config.IsInDifferentAssembly ? AddReferenceIfRequired(AssemblyNameReference.Parse(config.NewAssemblyName)) : typeReference.Scope;
			var updatedTypeReference = new TypeReference(
				config.Target,
				typeReference.Name,
				typeReference.Module,
				scope
			);

			// For a generic instance, one generic parameter is added per parameter of the element
			// type, so the new reference has the same count.
			if (typeReference.IsGenericInstance)
			{
				var elementType = typeReference.GetElementType();
				foreach (var param in elementType.GenericParameters)
				{
					updatedTypeReference.GenericParameters.Add(new GenericParameter(param.GetElementType()));
				}
			}

			// The result is imported into the main module before it is returned.
			return updateContext.Assembly.MainModule.ImportReference(updatedTypeReference).WithSameTypeModifiersAs(typeReference);
		}

		private bool HandleReferenceInGenericParameterConstraint(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			GenericParameter genericParameterReference = context.Data as GenericParameter;

			if (genericParameterReference == null)
				return false;

			// Every matching constraint is replaced. The method returns true for any generic
			// parameter, even when no constraint matched.
			for (var i = 0; i < genericParameterReference.Constraints.Count; ++i)
			{
				if (genericParameterReference.Constraints[i].ConstraintType.MetadataToken != originalTypeReference.MetadataToken)
					continue;

				updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in generic constraint '{2}' of '{3}'.",
					originalTypeReference.FullName,
					updatedTypeReference.FullName,
					genericParameterReference.FullName,
					genericParameterReference.Owner);
				genericParameterReference.Constraints[i].ConstraintType = updatedTypeReference;
			}

			return true;
		}

		private bool HandleReferenceInPropertyReference(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
		{
			PropertyReference propertyReference = context.Data as PropertyReference;
			if (propertyReference == null)
				return false;

			// The log line is written whenever the data is a property reference. The property type
			// and the declaring type are each replaced only if their token matches.
			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in '{2}' (property).",
				typeReference.FullName, updatedTypeReference.FullName, propertyReference.FullName);
			if (propertyReference.PropertyType.MetadataToken == typeReference.MetadataToken)
				propertyReference.PropertyType = updatedTypeReference;
			if (propertyReference.DeclaringType.MetadataToken == typeReference.MetadataToken)
				propertyReference.DeclaringType = updatedTypeReference;

			return true;
		}

		private bool HandleReferenceInTypeDefinition(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			TypeDefinition typeDefinition = context.Data as TypeDefinition;
			if (typeDefinition == null)
				return false;

			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in '{2}' (base type or interface).",
				originalTypeReference.FullName, updatedTypeReference.FullName, typeDefinition.FullName);
			// The base type can be null, as for interfaces, hence the null-conditional compare.
			if (typeDefinition.BaseType?.MetadataToken == originalTypeReference.MetadataToken)
				typeDefinition.BaseType = updatedTypeReference;
			// Every implemented interface with the matching token is replaced.
			foreach (var implementation in typeDefinition.Interfaces.Where(i => i.InterfaceType.MetadataToken == originalTypeReference.MetadataToken))
				implementation.InterfaceType = updatedTypeReference;
			return true;
		}

		private bool HandleReferenceInGenericInstance(TypeReference typeReference, TypeReference updatedTypeReference, object referencer)
		{
			// Covers generic instance types and methods, whose type arguments may name the moved
			// type. Only arguments with a matching token are swapped, and the result is true for
			// any generic instance.
			IGenericInstance genericReference = referencer as IGenericInstance;
			if (genericReference == null)
				return false;

			Collection<TypeReference> typeReferences = genericReference.GenericArguments;
			for (int i = 0; i < typeReferences.Count; ++i)
				if (typeReferences[i].MetadataToken == typeReference.MetadataToken)
				{
					updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in '{2}'.",
						typeReference.FullName, updatedTypeReference.FullName, genericReference);
					typeReferences[i] = updatedTypeReference;
				}

			return true;
		}

		private bool HandleReferenceInParameter(TypeReference typeReference, TypeReference updatedTypeReference, Context context)
		{
			ParameterReference paramReference = context.Data as ParameterReference;
			// Returns false on a token mismatch, so a parameter of another type lets the chain
			// continue.
			if (paramReference == null || paramReference.ParameterType.MetadataToken != typeReference.MetadataToken)
				return false;

			// Index is zero-based, so one is added for the message.
			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in parameter '{2}' ({3}) of {4}.",
				typeReference.FullName, updatedTypeReference.FullName, paramReference.Name, paramReference.Index + 1, context.ReferenceSiteDetails());
			paramReference.ParameterType = updatedTypeReference;

			return true;
		}

		private bool HandleReferenceInLocalVariableDeclaration(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			var localVariable = context.Data as VariableReference;
			if (localVariable == null)
				return false;

			if (localVariable.VariableType.MetadataToken == originalTypeReference.MetadataToken)
			{
				updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in local variable '{2}' of {3}.",
					originalTypeReference.FullName, updatedTypeReference.FullName, localVariable, context.ReferenceSiteDetails());
				localVariable.VariableType = updatedTypeReference;
			}
			// The variable's type, updated or not, is also checked as a generic instance, which
			// covers a local such as List<Moved>.
			HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, localVariable.VariableType);
			return true;
		}

		private bool HandleReferenceInMethodReturnType(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			MethodReturnType methodReturnType = context.Data as MethodReturnType;
			if (methodReturnType == null)
				return false;

			if (methodReturnType.ReturnType.MetadataToken == originalTypeReference.MetadataToken)
			{
				updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in return type of '{2}'.",
					originalTypeReference.FullName, updatedTypeReference.FullName, methodReturnType.Method);
				methodReturnType.ReturnType = updatedTypeReference;
			}
			return false;
		}

		private bool HandleReferenceInFieldReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			FieldReference fieldReference = context.Data as FieldReference;
			if (fieldReference == null)
				return false;

			// At most one role is updated per call: when the declaring type matches, the field
			// type is not checked.
			if (fieldReference.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
			{
				updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' as the declaring type of field '{2}'.",
					originalTypeReference.FullName, updatedTypeReference.FullName, fieldReference.FullName);
				fieldReference.DeclaringType = updatedTypeReference;
				return true;
			}

			if (fieldReference.FieldType.MetadataToken == originalTypeReference.MetadataToken)
			{
				updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' as the field type of '{2}'.",
					originalTypeReference.FullName, updatedTypeReference.FullName, fieldReference.FullName);
				fieldReference.FieldType = updatedTypeReference;
				return true;
			}

			return false;
		}

		private bool HandleReferenceInMethodReference(TypeReference originalTypeReference, TypeReference updatedTypeReference, Context context)
		{
			MethodReference methodReference = context.Data as MethodReference;
			if (methodReference == null)
				return false;

			if (methodReference.DeclaringType.MetadataToken == originalTypeReference.MetadataToken)
			{
				updateContext.Listener.Log(
					Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' as the declaring type of method '{2}'.",
					originalTypeReference.FullName, updatedTypeReference.FullName, methodReference.FullName);

				methodReference.DeclaringType = updatedTypeReference;
			}

			// After the declaring type, the type arguments of a generic method instance are
			// checked as well.
			HandleReferenceInGenericInstance(originalTypeReference, updatedTypeReference, methodReference);

			return true;
		}

		private IMetadataScope AddReferenceIfRequired(AssemblyNameReference assemblyReference)
		{
			// Assembly references are matched by full name, so the same assembly is not added
			// twice; an existing entry is returned instead.
			var existingReference = updateContext.Assembly.MainModule.AssemblyReferences.FirstOrDefault(ar => ar.FullName == assemblyReference.FullName);
			if (existingReference != null)
				return existingReference;

			updateContext.Assembly.MainModule.AssemblyReferences.Add(assemblyReference);

			return assemblyReference;
		}

		protected override void Visit(CustomAttribute customAttribute, Context context)
		{
			// context.Data must be the attribute's owner; the cast throws otherwise.
			var owner = (ICustomAttributeProvider)context.Data;
			// The attribute's own type is handled through the normal type-reference path, as the
			// declaring type of its constructor.
			Visit(customAttribute.Constructor.DeclaringType, context.Nested(customAttribute.Constructor, Role.DeclaringType));
			bool hasUpdate = false;

			// A copy with the same constructor is always built, but it replaces the original only
			// when some argument changed.
			var newCustomAttr = new CustomAttribute(customAttribute.Constructor);

			for (int i = 0; i < customAttribute.ConstructorArguments.Count; i++)
			{
				// HandleCustomAttribute returns null for arguments it leaves alone, so the
				// original argument is copied unchanged.
				var updatedArg = HandleCustomAttribute(customAttribute.ConstructorArguments[i], customAttribute, owner);
				if (updatedArg == null)
				{
					newCustomAttr.ConstructorArguments.Add(customAttribute.ConstructorArguments[i]);
				}
				else
				{
					hasUpdate = true;
					newCustomAttr.ConstructorArguments.Add(updatedArg.Value);
				}
			}

			// Named properties and fields are copied the same way, and |= keeps any earlier
			// change.
			hasUpdate |= NeedsUpdate(customAttribute, customAttribute.Properties, newCustomAttr.Properties, owner);
			hasUpdate |= NeedsUpdate(customAttribute, customAttribute.Fields, newCustomAttr.Fields, owner);

			if (!hasUpdate)
				return;

			PostProcessors.Add(() =>
			{
				// The original attribute is removed and the rebuilt one is appended, so it ends up
				// last in the owner's attribute list.
				owner.CustomAttributes.Remove(customAttribute);
				owner.CustomAttributes.Add(newCustomAttr);
				ReportUpdateApplied();
			});
		}

		private bool NeedsUpdate(CustomAttribute customAttribute, Collection<CustomAttributeNamedArgument> namedArguments,
			Collection<CustomAttributeNamedArgument> newNamedArguments, ICustomAttributeProvider owner)
		{
			var needsUpdate = false;
			// Every named argument is copied into the new collection, updated or not, so the new
			// attribute keeps all of them in their original order.
			for (int i = 0; i < namedArguments.Count; i++)
			{
				CustomAttributeNamedArgument arg = namedArguments[i];
				var updatedArg = HandleCustomAttribute(arg.Argument, customAttribute, owner);
				if (updatedArg != null)
				{
					arg = new CustomAttributeNamedArgument(arg.Name, updatedArg.Value);
					needsUpdate = true;
				}
				newNamedArguments.Add(arg);
			}

			return needsUpdate;
		}

		private CustomAttributeArgument? HandleCustomAttribute(CustomAttributeArgument argument, CustomAttribute customAttribute,
			ICustomAttributeProvider appliedTo)
		{
			// Only arguments whose value is a TypeReference, as from typeof(...), can name a moved
			// type. For example, typeof(Old.Ns.Foo) becomes a reference to Foo in the target
			// namespace.
			TypeReference typeArgument = argument.Value as TypeReference;
			if (typeArgument == null)
				return null;

			TypeReferenceSpec candidate = typeArgument.AsReferenceSpec();
			MoveToNamespaceConfig moveConfig = updateContext.Configuration.MoveToNamespace.FirstOrDefault(cfg => cfg.Source.Matches(candidate));
			if (moveConfig == null)
				return null;

			// Unlike the same-assembly path in Visit, this always builds a new reference. For a
			// same-assembly move, that new reference keeps the original scope.
			TypeReference updatedTypeArgument = UpdatedTypeReferenceFor(typeArgument, moveConfig);
			CustomAttributeArgument attributeArgument = new CustomAttributeArgument(argument.Type, updatedTypeArgument);

			updateContext.Listener.Log(Log.LogLevel.Diagnostics, "Type reference '{0}' replaced with '{1}' in custom attribute '{2}' applied to '{3}'.",
				typeArgument.FullName, updatedTypeArgument.FullName, customAttribute.AttributeType.FullName, appliedTo);

			return attributeArgument;
		}

		protected override void Visit(GenericParameter genericParameter, Context context)
		{
			if (visitedGenericParameterHashes.Contains(genericParameter.GetHashCode()))
			{
				return;
			}

			// The hash is popped once the constraints are walked. The guard therefore covers only
			// the current path, and the same parameter is visited again from other sites.
			visitedGenericParameterHashes.Push(genericParameter.GetHashCode());

			base.Visit(genericParameter, context);

			foreach (var constraint in genericParameter.Constraints)
			{
				// Each constraint type is visited with a context built for this parameter, so
				// moved constraint types are found too.
				VisitTypeReference(constraint.ConstraintType, context.GenericParameter(genericParameter));
			}

			visitedGenericParameterHashes.Pop();
		}
	}
}
