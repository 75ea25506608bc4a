namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Declared locally so the compiler can use these attributes without needing them from the
	/// referenced framework.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute
	{
	}
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// These declarations stay internal and sealed, so they are seen only within this assembly.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class |
        AttributeTargets.Property |
        AttributeTargets.Field |
        AttributeTargets.Event |
        AttributeTargets.Parameter |
        AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
	internal sealed class NullableAttribute : Attribute
    {
        // Stores the byte information
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableAttribute"/> class
        /// with a single byte.
        /// Stores a single value that applies to all occurrences of the type.
        /// </summary>
        /// <param name="a">
        /// The flag value, which should apply to all occurrences of the type.
        /// Valid values are:
        /// * 0 - oblivious
        /// * 1 - not annotated
        /// * 2 - annotated
        /// </param>
        public NullableAttribute(byte a)
        {
            // A single flag applies to the type and every type nested in it.
            NullableFlags = new byte[] { a };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NullableAttribute"/> class
        /// with a byte array.
        /// Stores the full nullability representation of the type.
        /// </summary>
        /// <param name="a">
        /// The flag values to be stored in the attribute, corresponding to
        /// the logic documented in the C# spec:
        /// https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md#semantics
        /// </param>
        public NullableAttribute(byte[] a)
        {
            // The array is stored as passed, not copied; one flag per type position, outermost
            // first.
            NullableFlags = a;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Only one instance is allowed, on the module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// The ref safety rules version the module was compiled under.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) => this.Version = version;
    }

}
