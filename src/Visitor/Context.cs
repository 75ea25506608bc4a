namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// One step of a walk: what is being visited (Data), where it sits (Role) and the context it
    /// was reached from (Parent).
    /// </summary>
    public class Context
    {
        public Context(object data, Context parent, Role role)
        {
            Data = data;
            Parent = parent;
            Role = role;
        }

        public object Data { get; }

        public Context Parent { get; }

        public Role Role { get; }

        public Context Nested(object data, Role role)
        {
            return new Context(data, this, role);
        }

        public Context Attribute(object owner)
        {
            return Nested(owner, Role.Attribute);
        }

        public Context ReturnType(object owner)
        {
            return Nested(owner, Role.ReturnType);
        }

        public Context GenericParameter(Mono.Cecil.GenericParameter genericParameter)
        {
            return Nested(genericParameter, Role.GenericParameter);
        }
    }
}
