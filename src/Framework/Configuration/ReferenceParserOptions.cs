using System;

namespace APIUpdater.Framework.Configuration
{
    [Flags]
    public enum ReferenceParserOptions
    {
        None = 0,
        /// <summary>
        /// The spec is built without the assembly that defines the type.
        /// </summary>
        NoDefiningAssembly = 1,
    }
}
