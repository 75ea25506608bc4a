namespace Unity.Cecil.Visitor
{
    /// <summary>
    /// Where the data of a context sits in the assembly being walked.
    /// </summary>
    public enum Role
    {
        Assembly,
        Module,
        Type,
        BaseType,
        Interface,
        Field,
        Property,
        Event,
        Method,
        ReturnType,
        Parameter,
        Variable,
        ExceptionHandler,
        Instruction,
        MethodReferenceInCode,
        FieldReferenceInCode,
        DeclaringType,
        FieldType,
        ElementType,
        GenericArgument,
        GenericParameter,
        ModifierType,
        Attribute,
        AttributeArgument,
    }
}
