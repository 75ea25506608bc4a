using System.Collections.Generic;
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A member named in text: "[ReturnType] [Assembly] Namespace.Type.Member", then "&lt;T, ...&gt;"
    /// for a generic method and "(ParamType, ...)" for a method. "(*)" stands for the parameters of
    /// the original member; a missing return type for any type. A bare name ("NewName") has no
    /// declaring type: a rename within the source's type.
    /// </summary>
    public class MemberReferenceSpec
    {
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType)
            : this(declaringType, memberName, elementType, false, null)
        {
        }

        /// <summary>
        /// Null parameter types stand for the same parameters as the original member ("(*)").
        /// </summary>
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec elementType, bool isMethod, IEnumerable<TypeReferenceSpec> parameterTypes)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ElementType = elementType ?? TypeReferenceSpec.Wildcard;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes?.ToList();
            GenericArguments = new List<string>();
        }

        public TypeReferenceSpec DeclaringType { get; set; }

        public string MemberName { get; }

        /// <summary>
        /// The member's type: a method's return type, a field's, property's or event's type.
        /// </summary>
        public TypeReferenceSpec ElementType { get; }

        public bool IsMethod { get; }

        public IList<string> GenericArguments { get; set; }

        public bool HasGenericArguments => GenericArguments.Count > 0;

        public IList<TypeReferenceSpec> ParameterTypes { get; }

        public bool HasSameParameterListAsOriginal()
        {
            return ParameterTypes == null;
        }

        /// <summary>
        /// True when this spec, as configured, covers the other one (read from a reference): the
        /// names agree, and the declaring type, member type, generic arguments and parameters agree
        /// wherever this side states them and is not "*".
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            if (other == null || MemberName != other.MemberName)
                return false;
            if (DeclaringType != null && !DeclaringType.Matches(other.DeclaringType))
                return false;
            if (!ElementType.Matches(other.ElementType))
                return false;
            if (HasGenericArguments && GenericArguments.Count != other.GenericArguments.Count)
                return false;
            if (!IsMethod || HasSameParameterListAsOriginal() || !other.IsMethod || other.HasSameParameterListAsOriginal())
                return true;

            return ParameterTypes.Count == other.ParameterTypes.Count
                && ParameterTypes.Zip(other.ParameterTypes, (mine, theirs) => mine.Matches(theirs)).All(match => match);
        }

        public static MemberReferenceSpec Parse(string text)
        {
            text = text.Trim();
            var isMethod = text.EndsWith(")");
            List<TypeReferenceSpec> parameterTypes = null;
            if (isMethod)
            {
                var open = SpecText.IndexOfTopLevel(text, '(');
                var parameters = text.Substring(open + 1, text.Length - open - 2).Trim();
                if (parameters != TypeReferenceSpec.WildcardText)
                    parameterTypes = SpecText.SplitTopLevel(parameters, ',').Select(TypeReferenceSpec.Parse).ToList();
                text = text.Substring(0, open).Trim();
            }

            // The last word names the member; an "[Assembly]" before it belongs to its declaring
            // type, and whatever comes before that is the return type.
            var words = SpecText.SplitTopLevel(text, ' ').Where(word => word.Length > 0).ToList();
            var qualifiedName = SpecText.SplitGenericArguments(words.Last(), out var genericArguments);
            words.RemoveAt(words.Count - 1);
            string assembly = null;
            if (words.Count > 0 && words.Last().StartsWith("[") && (words.Count == 1 || !words[words.Count - 2].StartsWith("[")))
            {
                assembly = words.Last();
                words.RemoveAt(words.Count - 1);
            }

            var elementType = words.Count > 0 ? TypeReferenceSpec.Parse(string.Join(" ", words)) : TypeReferenceSpec.Wildcard;

            var dot = SpecText.IndexOfTopLevel(qualifiedName, '.', last: true);
            // A constructor's name starts with a dot: "Namespace.Type..ctor".
            if (dot > 0 && qualifiedName[dot - 1] == '.')
                dot--;
            var declaringType = dot < 0 ? null : TypeReferenceSpec.Parse((assembly ?? string.Empty) + " " + qualifiedName.Substring(0, dot));
            var memberName = qualifiedName.Substring(dot + 1);

            return new MemberReferenceSpec(declaringType, memberName, elementType, isMethod, parameterTypes) { GenericArguments = genericArguments };
        }

        public override string ToString()
        {
            var text = ElementType.IsWildcard() ? string.Empty : ElementType + " ";
            text += DeclaringType == null ? MemberName : DeclaringType + "." + MemberName;
            if (HasGenericArguments)
                text += "<" + string.Join(", ", GenericArguments) + ">";
            if (IsMethod)
                text += "(" + (HasSameParameterListAsOriginal() ? TypeReferenceSpec.WildcardText : string.Join(", ", ParameterTypes)) + ")";
            return text;
        }
    }
}
